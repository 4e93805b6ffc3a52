/*
 * Reads capture-time data for one tenant's photos from the database, always without change
 * tracking and always filtered by tenant id. One helper loads a single photo's stored capture time
 * together with a device label. A second finds app-timed photos whose capture times fall near the
 * camera times of a given list. A third picks each person's largest detected face on a photo that
 * has a thumbnail and pairs it with that thumbnail's preview from ThumbnailsAsync.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// Reads the stored capture-time details of one tenant photo. Yields <c>null</c> when the photo
    /// does not exist in that tenant or has no UTC capture time recorded.
    /// </summary>
    private static async Task<MediaItemCaptureTime> CaptureTimeAsync(IxvotixDbContext db, long tenant, long picture, CancellationToken ct) =>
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

    private async Task<List<CapturedMediaItem>> AppMediaItemsAsync(IxvotixDbContext db, long tenant, List<CapturedMediaItem> pictures, CancellationToken ct)
    {
        // Only items with a camera time and a source other than IxvotixApp set the search range,
        // so app photos in the input never widen it.
        List<DateTime> captures = pictures
            .Where(x => x.CameraUtc.HasValue && x.Source != "IxvotixApp")
            .Select(x => x.CameraUtc!.Value)
            .ToList();
        // With no usable camera times there is no range to search, so an empty list is returned
        // and the database is not queried.
        if (captures.Count == 0) return [];
        // The range spans PairWindowDays on each side of the earliest and latest camera times. For
        // example, times on days 10 and 12 with a window of 2 search days 8 through 14.
        DateTime from = captures.Min().AddDays(-PairWindowDays);
        DateTime to = captures.Max().AddDays(PairWindowDays);
        return await db.MediaItem.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.TimeSource == "IxvotixApp" && x.CaptureTimeUtc >= from && x.CaptureTimeUtc <= to)
            .Select(x => new CapturedMediaItem(x.Id, x.Name ?? "", x.CreationDate, x.CaptureTimeUtc, x.TimeCorrection, x.TimeSource, x.DeviceMake, x.DeviceModel, x.DeviceSerial, x.IdEvent, null, null, x.PerceptualHash))
            .ToListAsync(ct);
    }
    private async Task<IReadOnlyDictionary<long, PersonAvatar>> AvatarsAsync(IxvotixDbContext db, long tenant, IReadOnlyCollection<long> persons, CancellationToken ct)
    {
        // An empty map is returned when no persons are requested or when the tenant's Config row
        // does not have Thumbnails set.
        if (persons.Count == 0 || !await db.Config.AnyAsync(x => x.Id == tenant && x.Thumbnails, ct))
        {
            return new Dictionary<long, PersonAvatar>();
        }
        List<(long Person, long IdMediaItem, double BoxLeft, double BoxTop, double BoxWidth, double BoxHeight)> rows = await db.MediaItemFace.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdPerson != null && persons.Contains(x.IdPerson!.Value) && db.MediaItemThumbnail.Any(t => t.IdMediaItem == x.IdMediaItem))
            .Select(x => new ValueTuple<long, long, double, double, double, double>(x.IdPerson!.Value, x.IdMediaItem, x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight))
            .ToListAsync(ct);
        // For each person, the face with the largest box area (width times height) is kept. For
        // example, boxes of 0.2x0.3 (0.06) and 0.25x0.2 (0.05) keep the first.
        List<(long Person, long IdMediaItem, double BoxLeft, double BoxTop, double BoxWidth, double BoxHeight)> best = rows.GroupBy(x => x.Person)
            .Select(group => group.MaxBy(x => x.BoxWidth * x.BoxHeight)!)
            .ToList();
        IReadOnlyDictionary<long, string> previews = await ThumbnailsAsync(db, tenant, best.Select(x => x.IdMediaItem).Distinct().ToArray(), ct);
        // A person whose chosen photo gets no preview from ThumbnailsAsync is dropped rather than
        // given another face.
        return best.Where(x => previews.ContainsKey(x.IdMediaItem))
            .ToDictionary(x => x.Person, x => new PersonAvatar(previews[x.IdMediaItem], x.BoxLeft, x.BoxTop, x.BoxWidth, x.BoxHeight));
    }
}
