/*
 * Lists a tenant's events as a searchable, paged catalog and collects the media items that one
 * execution's jobs produced. EventsAsync opens its own context, checks the caller's access to the
 * tenant first, then counts and pages the matching events into a CatalogPage with permission
 * flags. Both queries skip change tracking and filter by tenant.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<CatalogPage<EventItem>?> EventsAsync(ClaimsPrincipal principal, long tenant, ListQuery query, CancellationToken ct = default)
    {
        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);
        (long AccountId, TenantAccess Access)? access = await AccessForAsync(db, principal, tenant, ct);
        // A caller without access to the tenant gets null, not an empty page.
        if (access == null)
        {
            return null;
        }
        (int offset, int limit, string? search) = Paging(query);
        IQueryable<Event> events = db.Event.AsNoTracking().Where(x => x.IdTenant == tenant);
        if (search != null)
        {
            events = events.WhereIgnoreCase(db.Provider, x => x.Name!.Contains(search) || x.DisplayName!.Contains(search));
        }
        // Counting the filtered query before Skip/Take makes the total cover every match, not just
        // this page.
        int total = await events.CountAsync(ct);
        // Ordering by Id after StartTime makes the order stable when start times tie, so pages
        // neither repeat nor skip rows.
        List<EventItem> items = await events.OrderByDescending(x => x.StartTime)
            .ThenBy(x => x.Id)
            .Skip(offset)
            .Take(limit)
            .Select(x => new EventItem(x.Id, x.Name, x.DisplayName, x.StartTime, x.EndTime, x.MediaItem.Count))
            .ToListAsync(ct);
        // Create comes straight from the access record, while delete permission is worked out by
        // CanDelete.
        return new CatalogPage<EventItem>(access.Value.Access.Create, CanDelete(access.Value.Access), total, items);
    }

    // Media items of the tenant that were produced by the jobs of one execution.
    private static async Task<List<CapturedMediaItem>> ExecutionMediaItemsAsync(
        IxvotixDbContext db,
        long tenant,
        long execution,
        CancellationToken ct)
    {
        // An item is kept only if a job of the same tenant and execution names its Id as
        // ResultingMediaItem; a null Name becomes an empty string.
        return await db.MediaItem.AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .Where(x => db.Job.Any(j =>
                j.IdTenant == tenant &&
                j.IdExecution == execution &&
                j.ResultingMediaItem == (long?)x.Id))
            .Select(x => new CapturedMediaItem(
                x.Id,
                x.Name ?? "",
                x.CreationDate,
                x.CaptureTimeUtc,
                x.TimeCorrection,
                x.TimeSource,
                x.DeviceMake,
                x.DeviceModel,
                x.DeviceSerial,
                x.IdEvent,
                x.GpsTimeUtc,
                x.ClockTimeUtc,
                x.PerceptualHash))
            .ToListAsync(ct);
    }
}
