using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Reads member-scoped workspace data from the shared Ixvotix contract.</summary>
sealed partial class TenantWorkspaceService
{
    /// <summary>Estimates how a capture time correction would affect the media of an execution.</summary>
    public async Task<TimeCorrectionPreview?> PreviewTimeCorrectionAsync(
        ClaimsPrincipal principal, long tenant, long execution, TimeCorrectionInput input, CancellationToken ct)
    {
        long? user = await UserAsync(principal, ct);
        if (!user.HasValue || Math.Abs((long)input.Correction) > 316224000L)
            return null;
        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);
        TenantAccess access = await AccessAsync(db, tenant, user.Value, ct);
        if (!access.Read)
            return null;

        List<CapturedMediaItem> media = (await ExecutionMediaItemsAsync(db, tenant, execution, ct))
            .Where(x => x.TypeId == input.MediaTypeId && x.MimeType == input.MimeType
                && x.Local >= (input.WindowStart ?? DateTime.MinValue)
                && x.Local <= (input.WindowEnd ?? DateTime.MaxValue)).ToList();
        var events = await db.Event.AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .Select(x => new { x.Id, x.DisplayName, x.StartTime, x.EndTime })
            .ToListAsync(ct);

        List<(CapturedMediaItem Item, DateTime Shifted, long? EventId)> rows = media.Select(item =>
        {
            DateTime shifted = item.Local.AddSeconds(input.Correction);
            long? target = events.Where(x => shifted.Date >= x.StartTime.Date && shifted.Date <= x.EndTime.Date)
                .OrderBy(x => Math.Abs((x.StartTime.Date - shifted.Date).Ticks))
                .ThenBy(x => x.EndTime.Date - shifted.Date).Select(x => (long?)x.Id).FirstOrDefault();
            return (item, shifted, target);
        }).ToList();
        return new TimeCorrectionPreview(rows.Count, rows.Count(x => x.EventId != x.Item.EventId), rows.Count(x => x.Shifted.Date != x.Item.Local.Date),
            rows.OrderBy(x => x.Item.Local).Take(5).Select(x => new TimeCorrectionSample(x.Item.Local, x.Shifted, events.FirstOrDefault(e => e.Id == x.Item.EventId)?.DisplayName, events.FirstOrDefault(e => e.Id == x.EventId)?.DisplayName)).ToArray());
    }
}
