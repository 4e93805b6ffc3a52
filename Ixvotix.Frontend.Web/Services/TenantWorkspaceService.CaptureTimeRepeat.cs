/*
 * Reads the capture-time fields of one media item within a tenant, returning null when no item
 * matches.
 */
using Microsoft.EntityFrameworkCore;
using System;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;
internal sealed partial class TenantWorkspaceService
{
    private async Task<MediaItemCaptureTime?> CaptureTimeAsync(long tenant, long picture, IxvotixDbContext db, CancellationToken ct)
    {
        // Both tenant and id must match, so an id owned by another tenant yields null; the
        // projection loads only the seven fields, untracked.
        return await db.MediaItem.AsNoTracking().Where(x => x.IdTenant == tenant && x.Id == picture)
            .Select(x => new MediaItemCaptureTime(x.CreationDate, x.CaptureTimeUtc, x.TimeCorrection, x.TimeSource, x.DeviceMake, x.DeviceModel, x.DeviceSerial))
            .FirstOrDefaultAsync(ct);
    }
}
