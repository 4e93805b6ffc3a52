using System;

namespace Ixvotix.Data.Models;

// Cached 256x256 JPEG of a media item's final image, created after save/move.
// 1:1, cascades with the media item.
public partial class MediaItemThumbnail
{
    public long IdMediaItem { get; set; }

    // Every per-tenant media table carries IdTenant; mirrors the item's tenant.
    public long IdTenant { get; set; }

    public byte[] Image { get; set; } = null!;

    /// <summary>
    /// Time the cached image was made, not when the media item was.
    /// </summary>
    public DateTime CreationDate { get; set; }

    public virtual MediaItem MediaItem { get; set; } = null!;
}
