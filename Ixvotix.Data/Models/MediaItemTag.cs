/*
 * Join row tying a media item to a tag within one tenant; IdMediaItem and IdTag back the MediaItem
 * and Tag navigations.
 */
namespace Ixvotix.Data.Models;

public partial class MediaItemTag
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdMediaItem { get; set; }

    public long IdTag { get; set; }

    public virtual MediaItem? MediaItem { get; set; }

    public virtual Tenant? IdTenantNavigation { get; set; } = null!;

    public virtual Tag Tag { get; set; } = null!;
}
