using System;

namespace Ixvotix.Data.Models;

// AI description of a media item, cached per item.
public partial class MediaItemDescription
{
    /// <summary>
    /// One cached row per media item, linked through IdMediaItem.
    /// </summary>
    public long IdMediaItem { get; set; }

    public long IdTenant { get; set; }

    /// <summary>
    /// For "gave-up" items this holds the "not captioned" pseudo-description, not model output.
    /// </summary>
    public string Description { get; set; } = null!;

    // Which provider/model produced it; a different model (re-)describes.
    public string Model { get; set; } = null!;

    public DateTime CreationDate { get; set; }

    // Compact English finding list for embedding in other prompts - reusable by
    // event descriptions, stats questions, etc., cheaper than the full description.
    public string? Findings { get; set; }

    // Embedding of the finding list - drives top-K related media for event
    // descriptions, so only promising media gets sent to the model, and only
    // their findings (same encoder = comparable vectors).
    public byte[]? Vector { get; set; }

    // Two-phase pipeline state: null = only overview done; a failure marker
    // ("backend-failure", "media-load-failure", "bad-request") is the terminal
    // status; after the 3rd attempt ("gave-up") the item lives on as a
    // "not captioned - media quality or content unsuitable" pseudo-description,
    // so events keep a cover image and clustering keeps the face vector.
    public string? OverviewState { get; set; }

    /// <summary>
    /// Counts overview attempts; the third one ends in "gave-up" and the pseudo-description.
    /// </summary>
    public int Attempts { get; set; }

    public DateTime? OverviewAt { get; set; }
}
