/*
 * Lists a tenant's tags one page at a time, attaches one tag to a set of media items without
 * duplicating existing links, and builds thumbnail addresses for pictures. Both public methods
 * open their own context from the factory and check the caller's access for the tenant before
 * reading or writing. ThumbnailsAsync instead works on a context the caller passes in.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<CatalogPage<TagItem>?> TagsAsync(ClaimsPrincipal principal, long tenant,
        ListQuery query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessForAsync(db, principal, tenant, ct);
        if (access == null) return null;

        var (offset, limit, search) = Paging(query);
        var items = db.Tag.AsNoTracking().Where(x => x.IdTenant == tenant);
        if (search != null)
            items = items.WhereIgnoreCase(db.Provider, x => x.Name.Contains(search) ||
                (x.Description != null && x.Description.Contains(search)));

        // The total counts every tag matching the filter before paging, so it reflects all results
        // rather than just this page.
        var total = await items.CountAsync(ct);
        // Ordering by Id after Name keeps paging stable when tags share a name, so Skip and Take
        // neither repeat nor drop rows between pages.
        var page = await items.OrderBy(x => x.Name).ThenBy(x => x.Id).Skip(offset).Take(limit)
            .Select(x => new TagItem(x.Id, x.Name, x.Description, x.Color, x.MediaItemTag.Count, x.RuleSetTag.Count))
            .ToListAsync(ct);
        return new CatalogPage<TagItem>(access.Value.Item2.Create, CanDelete(access.Value.Item2), total, page);
    }

    public async Task<WorkspaceAction> TagMediaItemsAsync(ClaimsPrincipal principal, long tenant,
        MediaItemTagging input, CancellationToken ct = default)
    {
        // Ids are deduplicated first so the count check below compares distinct ids; a null list
        // becomes empty and is rejected.
        var ids = input.MediaItemIds?.Distinct().ToArray() ?? [];
        if (ids.Length is 0 or > MaxSelection) return new WorkspaceAction("Invalid");

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // Access must be found and its second element must allow Create; otherwise the call is
        // refused.
        if (await AccessForAsync(db, principal, tenant, ct) is not (_, { Create: true }))
            return new WorkspaceAction("Forbidden");
        // The tag must belong to the tenant, and every id must be one of the tenant's media items:
        // 5 ids with only 4 matching rows gives Invalid.
        if (!await db.Tag.AnyAsync(x => x.IdTenant == tenant && x.Id == input.TagId, ct)
            || await db.MediaItem.CountAsync(x => x.IdTenant == tenant && ids.Contains(x.Id), ct) != ids.Length)
            return new WorkspaceAction("Invalid");

        // Finding items that already carry the tag means only the missing links are added: with 5
        // ids and 2 already tagged, 3 rows are added and 3 is reported.
        var pictures = await db.MediaItemTag.Where(x => x.IdTenant == tenant && x.IdTag == input.TagId && ids.Contains(x.IdMediaItem))
            .Select(x => x.IdMediaItem).ToListAsync(ct);
        db.MediaItemTag.AddRange(ids.Except(pictures)
            .Select(x => new MediaItemTag { IdTenant = tenant, IdMediaItem = x, IdTag = input.TagId }));
        await db.SaveChangesAsync(ct);
        return new WorkspaceAction("Tagged", ids.Length - pictures.Count);
    }

    /// <summary>
    /// Thumbnail address per picture — inline JPEG data when enabled, otherwise a link. Empty when
    /// there are no pictures or the tenant has thumbnails switched off.
    /// </summary>
    internal async Task<IReadOnlyDictionary<long, string>> ThumbnailsAsync(IxvotixDbContext db, long tenant,
        IReadOnlyCollection<long> pictures, CancellationToken ct)
    {
        if (pictures.Count == 0 || !await db.Config.AnyAsync(x => x.Id == tenant && x.Thumbnails, ct))
            return new Dictionary<long, string>();

        var thumbnails = db.MediaItemThumbnail.AsNoTracking()
            .Where(x => x.IdTenant == tenant && pictures.Contains(x.IdMediaItem));
        if (InlineThumbnails)
        {
            var images = await thumbnails.Select(x => new { x.IdMediaItem, x.Image }).ToListAsync(ct);
            // Pictures without a thumbnail row are simply absent from the result.
            return images.ToDictionary(x => x.IdMediaItem,
                x => "data:image/jpeg;base64," + Convert.ToBase64String(x.Image));
        }

        // Link mode loads only creation dates, not image bytes, and passes each date into
        // ThumbnailAddress.
        var dates = await thumbnails.Select(x => new { x.IdMediaItem, x.CreationDate }).ToListAsync(ct);
        return dates.ToDictionary(x => x.IdMediaItem,
            x => ThumbnailAddress(tenant, x.IdMediaItem, x.CreationDate));
    }
}
