using System;

namespace Ixvotix.Data.Models;

// One transcribed speech segment. Position/Duration are millisecond offsets
// into the media item.
public partial class MediaItemTranscript
{
    public long Id { get; set; }

    public long IdMediaItem { get; set; }

    public long IdTenant { get; set; }

    /// <summary>
    /// Example: Position 1500 with Duration 2000 covers 1.5 s to 3.5 s of the item.
    /// </summary>
    public int Position { get; set; }

    public int Duration { get; set; }

    public string Text { get; set; } = null!;

    public string Language { get; set; } = null!;

    public string Model { get; set; } = null!;

    public DateTime CreationDate { get; set; }

    public virtual MediaItem? MediaItem { get; set; }
}
