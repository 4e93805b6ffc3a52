using Microsoft.EntityFrameworkCore;
using System;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;
internal sealed partial class TenantWorkspaceService
{
    private async Task<List<CapturedMediaItem>> CaptureDefinitionSimilarPicturesAsync(long tenant, List<CapturedMediaItem> pictures, IxvotixDbContext db, CancellationToken ct)
    {
        List<DateTime> captures = pictures
            .Where(x => x.CameraUtc.HasValue && x.Source != "IxvotixApp")
            .Select(x => x.CameraUtc!.Value)
            .ToList();
        if (captures.Count == 0) return [];
        DateTime from = captures.Min().AddDays(-2);
        DateTime to = captures.Max().AddDays(2);
        return await db.MediaItem.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.TimeSource == "IxvotixApp" && x.CaptureTimeUtc >= from && x.CaptureTimeUtc <= to)
            .Select(x => new CapturedMediaItem(x.Id, x.Name ?? "", x.CreationDate, x.CaptureTimeUtc, x.TimeCorrection, x.TimeSource, x.DeviceMake, x.DeviceModel, x.DeviceSerial, x.IdEvent, null, null, x.PerceptualHash))
            .ToListAsync(ct);
    }
    private async Task<IReadOnlyDictionary<long, PersonAvatar>> LivePersonFacesAsync(long tenant, IReadOnlyCollection<long> persons, IxvotixDbContext db, CancellationToken ct)
    {
        if (persons.Count == 0 || !await db.Config.AnyAsync(x => x.Id == tenant && x.Thumbnails, ct))
        {
            return new Dictionary<long, PersonAvatar>();
        }
        List<(long Person, long IdMediaItem, double BoxLeft, double BoxTop, double BoxWidth, double BoxHeight)> rows = await db.MediaItemFace.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdPerson != null && persons.Contains(x.IdPerson!.Value) && db.MediaItemThumbnail.Any(t => t.IdMediaItem == x.IdMediaItem))
            .Select(x => new ValueTuple<long, long, double, double, double, double>(x.IdPerson!.Value, x.IdMediaItem, x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight))
            .ToListAsync(ct);
        List<(long Person, long IdMediaItem, double BoxLeft, double BoxTop, double BoxWidth, double BoxHeight)> best = rows.GroupBy(x => x.Person)
            .Select(group => group.MaxBy(x => x.BoxWidth * x.BoxHeight)!)
            .ToList();
        IReadOnlyDictionary<long, string> previews = await ThumbnailsAsync(db, tenant, best.Select(x => x.IdMediaItem).Distinct().ToArray(), ct);
        return best.Where(x => previews.ContainsKey(x.IdMediaItem))
            .ToDictionary(x => x.Person, x => new PersonAvatar(previews[x.IdMediaItem], x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight));
    }
    private async Task<MediaItemCaptureTime?> CaptureTimeAsync(long tenant, long picture, IxvotixDbContext db, CancellationToken ct)
    {
        return await db.MediaItem.AsNoTracking().Where(x => x.IdTenant == tenant && x.Id == picture)
            .Select(x => new MediaItemCaptureTime(x.CreationDate, x.CaptureTimeUtc, x.TimeCorrection, x.TimeSource, x.DeviceMake, x.DeviceModel, x.DeviceSerial))
            .FirstOrDefaultAsync(ct);
    }
}
