using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// Reads the stored capture-time details of one tenant photo. Yields <c>null</c> when the photo
    /// does not exist in that tenant or has no UTC capture time recorded.
    /// </summary>
    private static async Task<MediaItemCaptureTime> LoadCaptureTimeAsync(long tenant, long picture, IxvotixDbContext db, CancellationToken ct) =>
        await db.MediaItem
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.Id == picture && x.CaptureTimeUtc != null)
            .Select(x => new MediaItemCaptureTime(
                x.CaptureTimeUtc,
                x.UtcOffset,
                x.TimeZoneName,
                x.TimeSource,
                x.TimeCorrection,
                (x.DeviceMake ?? "") + " " + (x.DeviceModel ?? "")))
            .SingleOrDefaultAsync(ct);
}
