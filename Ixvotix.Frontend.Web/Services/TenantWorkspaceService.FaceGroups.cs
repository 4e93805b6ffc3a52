/*
 * Lists a tenant's unnamed face clusters: after an access check it loads clustered faces with no
 * person, keeps the 30 largest clusters and fetches thumbnails only for the media behind each
 * cluster's six largest faces.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
namespace Ixvotix.Frontend.Web.Services;
internal sealed partial class TenantWorkspaceService
{
    public async Task<IReadOnlyList<FaceGroup>?> FaceGroupsAsync(ClaimsPrincipal principal, long tenant, CancellationToken ct = default)
    {
        var mapper = new FaceGroupMapper();
        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);
        (long user, TenantAccess role)? access = await AccessForAsync(db, principal, tenant, ct);
        // Null signals no access to the tenant, unlike the empty list returned when no clusters
        // exist.
        if (!access.HasValue) return null;
        var rows = await db.MediaItemFace.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.Cluster != null && x.IdPerson == null)
            .Select(x => new ClusterFaceRow(x.Id, x.Cluster!.Value, x.IdMediaItem, x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight)).ToListAsync(ct);
        // Equal-sized clusters are ordered by key, so the cut at 30 stays stable between calls.
        var groups = rows.GroupBy(x => x.Cluster).OrderByDescending(group => group.Count()).ThenBy(group => group.Key).Take(30).ToList();
        // Box area ranks faces: a 0.2 by 0.3 box (0.06) beats a 0.1 by 0.5 box (0.05).
        var picked = groups.SelectMany(group => group.OrderByDescending(x => x.BoxWidth * x.BoxHeight).Take(6)).ToList();
        IReadOnlyDictionary<long, string> previews = await ThumbnailsAsync(db, tenant, picked.Select(x => x.IdMediaItem).Distinct().ToArray(), ct);
        mapper.previews = previews;
        return groups.Select(mapper.CreateFaceGroup).ToList();
    }

    private sealed record ClusterFaceRow(long Id, int Cluster, long IdMediaItem, double BoxLeft, double BoxTop, double BoxWidth, double BoxHeight);
}
