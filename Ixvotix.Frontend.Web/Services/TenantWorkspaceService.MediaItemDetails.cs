/*
 * Builds the detail view of one media item for a signed-in user within one tenant. The user is
 * resolved first and then their read access to the tenant is checked. Several queries then run on
 * one short-lived database context: the item with its event, tags, people and storage locations,
 * its image features, its thumbnail, its faces, its problems, its capture time and, for videos,
 * video data. The method returns null when the user is unknown, lacks read access or the item is
 * not in the tenant.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Security.Claims;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    public async Task<MediaItemDetails?> MediaItemDetailsAsync(ClaimsPrincipal principal, long tenant, long picture, CancellationToken ct)
    {
        // A principal that maps to no user gets null rather than an exception.
        long? idUser = await UserAsync(principal, ct);
        if (!idUser.HasValue)
            return null;

        // Every query below shares this context, and it is disposed when the method returns.
        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);

        TenantAccess access = await AccessAsync(db, tenant, idUser.Value, ct);
        if (!access.Read)
            return null;

        // A tenant without a matching config row counts as having GPS extraction off, so latitude
        // and longitude are returned as null.
        bool extractGps = await db.Config.AnyAsync(x => x.Id == tenant && x.ExtractGps, ct);

        // A location's text is the output folder name plus its own relative path, or the item's
        // path when it has none. For example, "Archive: 2020/a.jpg". Missing is true only when
        // Present is explicitly false, so a null Present is not reported as missing.
        var media = await db.MediaItem
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.Id == picture)
            .Select(x => new {
                x.Id,
                x.Name,
                x.CreationDate,
                x.Latitude,
                x.Longitude,
                x.MediaType,
                Event = x.IdEventNavigation == null ? null : x.IdEventNavigation.DisplayName,
                Tags = x.MediaItemTag
                    .OrderBy(t => t.Tag.Name)
                    .Select(t => t.Tag.Name)
                    .ToList(),
                People = x.PersonMediaItem
                    .Select(p => p.Person.DisplayName ?? p.Person.Name ?? "")
                    .ToList(),
                Locations = x.MediaItemBaseOutputFolder
                    .OrderBy(l => l.IdBaseOutputFolder)
                    .Select(l => new { Text = l.BaseOutputFolder.Name + ": " + (l.RelativeLocation ?? x.RelativeLocation), Missing = l.Present == false })
                    .ToList() })
            .SingleOrDefaultAsync(ct);

        // An id that exists only under another tenant also ends here, because the query filters on
        // both tenant and id.
        if (media == null)
            return null;

        // Feature data is optional, and when no row exists the result's feature info is null.
        var feature = await db.MediaItemFeature
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdMediaItem == picture)
            .Select(x => new {
                x.Width,
                x.Height,
                x.Orientation,
                x.Brightness,
                x.Overexposed,
                x.Underexposed,
                x.Contrast,
                x.Sharpness,
                x.ColorCast,
                x.ColorCastChannel,
                x.Uniform,
                x.Grayscale,
                x.FaceCount,
                x.FaceDetectionSkipped })
            .SingleOrDefaultAsync(ct);

        // The batch thumbnail lookup is reused with a one-element array, and an absent entry
        // becomes a null thumbnail.
        IReadOnlyDictionary<long, string> thumbnails = await ThumbnailsAsync(db, tenant, new[] { picture }, ct);
        string? thumbnail = thumbnails.GetValueOrDefault(picture);

        // The person name comes from a correlated subquery, so a face with no assigned person gets
        // a null name.
        var faces = await db.MediaItemFace
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdMediaItem == picture)
            .OrderBy(x => x.FaceIndex)
            .Select(x => new {
                Face = x,
                Person = db.Person
                    .Where(p => (long?)p.Id == x.IdPerson)
                    .Select(p => p.DisplayName ?? p.Name)
                    .FirstOrDefault() })
            .ToListAsync(ct);

        // Problems are sorted by their raw code, before those codes are translated below.
        List<MediaItemProblemInfo> problems = await db.MediaItemProblem
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdMediaItem == picture)
            .OrderBy(x => x.Code)
            .Select(x => new MediaItemProblemInfo(x.Code, x.Value, x.Acknowledged))
            .ToListAsync(ct);

        // Empty people names produced by the "" fallback are dropped before sorting. Unknown
        // problem codes are kept as they are. Video data is queried only when the media type is
        // exactly "Video".
        return new MediaItemDetails(
            media.Id,
            media.Name ?? "",
            media.CreationDate,
            media.Event,
            media.Tags,
            media.People.Where(x => x.Length > 0).Order().ToArray(),
            media.Locations.Select(l => l.Text).ToArray(),
            extractGps ? media.Latitude : null,
            extractGps ? media.Longitude : null,
            feature == null ? null : new MediaItemFeatureInfo(feature.Width, feature.Height, feature.Orientation, feature.Brightness, feature.Overexposed, feature.Underexposed, feature.Contrast, feature.Sharpness, feature.ColorCast, feature.ColorCastChannel, feature.Uniform, feature.Grayscale, feature.FaceCount, feature.FaceDetectionSkipped),
            faces.Select(x => new MediaItemFaceInfo(x.Face.FaceIndex, x.Person, x.Face.DetectionScore, x.Face.EyeBlink, x.Face.EyesClosed, x.Face.Smile, x.Face.Smiling, x.Face.MouthOpen, x.Face.Yaw, x.Face.Pitch, x.Face.Roll, x.Face.LookingAway, x.Face.Cropped, x.Face.Sharpness, x.Face.Brightness, x.Face.Id, x.Face.BoxLeft, x.Face.BoxTop, x.Face.BoxWidth, x.Face.BoxHeight, x.Face.IdPerson, x.Face.Position)).ToArray(),
            problems.Select(x => x with { Code = ProblemCodes.GetValueOrDefault(x.Code, x.Code) }).ToList(),
            thumbnail,
            media.Locations.Where(l => l.Missing).Select(l => l.Text).ToArray(),
            media.MediaType,
            await CaptureTimeAsync(db, tenant, picture, ct),
            media.MediaType == "Video" ? await VideoAsync(db, tenant, picture, idUser.Value, ct) : null);
    }
}
