using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// The tenant's AI findings with their trends and the first-check progress, or null when there
    /// is no session or the user may not read the tenant.
    /// </summary>
    public async Task<AiFindingsPage?> AiFindingsAsync(ClaimsPrincipal principal, long tenant, CancellationToken ct = default)
    {
        var user = await UserAsync(principal, ct);
        if (user is not { } u) return null;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, u, ct);
        if (!access.Read) return null;

        await AiFindingTrends.EnsureStartersAsync(db, tenant, ct);

        var findings = await db.AiFinding.AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .ToListAsync(ct);

        // Per finding: how many answers said yes, and how many answers there are at all.
        var tallies = await db.AiFindingMediaItem
            .Where(x => x.IdTenant == tenant)
            .GroupBy(x => x.IdAiFinding)
            .Select(x => new { x.Key, Yes = x.Count(answer => answer.Answer), All = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => (x.Yes, x.All), ct);

        var trends = Trends(findings, tallies, DateTime.UtcNow);
        var progress = await FirstCheckProgressAsync(db, tenant, ct);
        return new AiFindingsPage(trends, progress, access.Admin);
    }
}
