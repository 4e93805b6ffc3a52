/*
 * Returns one page of a tenant's media items linked to an event, tag or person, or null if the
 * caller lacks tenant access. Each call opens its own context, filters by link kind and an
 * optional name search, counts the matches, then takes a page newest first and adds thumbnails for
 * that page's ids.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<CatalogPage<MediaItemThumb>?> LinkedMediaItemsAsync(ClaimsPrincipal principal, long tenant, string kind, long id, ListQuery query, CancellationToken ct = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessForAsync(db, principal, tenant, ct);
        // A null access result means the tenant is not visible, so null comes back rather than an
        // empty page.
        if (access is null)
        {
            return null;
        }

        var (skip, take, search) = Paging(query);
        var items = db.MediaItem.AsNoTracking().Where(x => x.IdTenant == tenant);
        // Any kind other than these three strings matches nothing, giving an empty page with total
        // 0.
        items = kind switch
        {
            "events" => items.Where(x => x.IdEvent == id),
            "tags" => items.Where(x => x.MediaItemTag.Any(t => t.IdTag == id)),
            "persons" => items.Where(x => x.PersonMediaItem.Any(p => p.IdPerson == id)),
            _ => items.Where(_ => false)
        };

        if (search is not null)
        {
            items = items.WhereIgnoreCase(db.Provider, x => x.Name != null && x.Name.Contains(search));
        }

        // Counted before Skip/Take, so total covers every match rather than just this page.
        var total = await items.CountAsync(ct);
        // Id breaks ties between equal creation dates so that consecutive pages neither overlap
        // nor drop rows.
        var rows = await items.OrderByDescending(x => x.CreationDate).ThenByDescending(x => x.Id).Skip(skip).Take(take)
            .Select(x => new { x.Id, x.Name, x.CreationDate, Event = x.IdEventNavigation == null ? null : x.IdEventNavigation.DisplayName }).ToListAsync(ct);
        var thumbs = await ThumbnailsAsync(db, tenant, rows.Select(x => x.Id).ToArray(), ct);

        // Items with no thumbnail entry get the default value.
        return new(access.Value.Item2.Create, TenantWorkspaceService.CanDelete(access.Value.Item2), total, rows.Select(x => new MediaItemThumb(x.Id, x.Name, x.CreationDate, x.Event, thumbs.GetValueOrDefault(x.Id))).ToArray(), 0);
    }
}
