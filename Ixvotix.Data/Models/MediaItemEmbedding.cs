using System;

namespace Ixvotix.Data.Models;

// One CLIP ViT-B-32 embedding: the whole media item (Position 0) or one
// keyframe of a sped-up video (Position 1..n). Videos dip into each other
// this way: a query scores an item as the best match over its vectors.
public partial class MediaItemEmbedding
{
    public long IdMediaItem { get; set; }

    public long IdTenant { get; set; }

    /// <summary>
    /// Only vectors with the same Model are comparable in a query.
    /// </summary>
    public string Model { get; set; } = null!;

    public int Position { get; set; }

    // 512 little-endian IEEE floats, L2-normalised.
    public byte[] Vector { get; set; } = null!;

    public DateTime CreationDate { get; set; }

    public virtual MediaItem? MediaItem { get; set; }
}
