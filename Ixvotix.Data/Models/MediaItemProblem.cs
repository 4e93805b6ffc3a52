using System;

namespace Ixvotix.Data.Models;

// A quality problem found on a media item's final image, with the measured
// value so the UI can show severity or rank thresholds. One row per
// (item, code) detected.
public partial class MediaItemProblem
{
    public long Id { get; set; }

    public long IdMediaItem { get; set; }

    public long IdTenant { get; set; }

    public string Code { get; set; } = null!;

    /// <summary>
    /// Null when the problem has no measured value to show or rank.
    /// </summary>
    public double? Value { get; set; }

    /// <summary>
    /// Defaults to false, so new problems start unacknowledged.
    /// </summary>
    public bool Acknowledged { get; set; }

    public long? AcknowledgedBy { get; set; }

    public DateTime? AcknowledgedAt { get; set; }
}
