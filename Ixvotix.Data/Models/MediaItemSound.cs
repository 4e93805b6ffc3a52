namespace Ixvotix.Data.Models;

// One detected sound segment, produced by the native sound analysis.
public partial class MediaItemSound
{
    public long Id { get; set; }

    public long IdMediaItem { get; set; }

    public long IdTenant { get; set; }

    /// <summary>
    /// Start of the segment in the item; Duration gives its length in the same units.
    /// </summary>
    public int Position { get; set; }

    public int Duration { get; set; }

    public string Class { get; set; } = null!;

    public double Score { get; set; }

    public virtual MediaItem? MediaItem { get; set; }
}
