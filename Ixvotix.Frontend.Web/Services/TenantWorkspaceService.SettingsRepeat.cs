/*
 * Builds the tenant settings page and maps pictures to thumbnail addresses. The settings path
 * resolves the caller, requires read access, picks a storage root and totals the bytes in that
 * tenant's camera-sorter-marks folder. The thumbnail path takes the highest-Id thumbnail per
 * picture and the rotation of each picture's camera group. It then emits one address per picture.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{

    public async Task<TenantSettingsPage> SettingsAsync(
        ClaimsPrincipal? principal,
        long tenant,
        CancellationToken ct)
    {
        var user = await UserAsync(principal, ct);
        if (user is null) return new("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // Read access gates the page; the Admin flag only travels through to the result.
        var access = await AccessAsync(db, tenant, user.Value, ct);
        if (!access.Read) return new("Forbidden");
        // Ordering by IsFallback descending puts fallback rows first, then the lowest Id; with no
        // active row, storage stays null and media stays 0.
        var root = await db.TenantBlobStorage
            .Where(x => x.IdTenant == tenant && x.Active)
            .OrderByDescending(x => x.IsFallback)
            .ThenBy(x => x.Id)
            .Select(x => x.Configuration)
            .FirstOrDefaultAsync(ct);
        var storage = root is null
            ? null
            : StoragePath(root);
        var media = 0UL;
        if (storage is not null)
        {
            var marks = Path.Combine(storage, "tenants", tenant.ToString(), "camera-sorter-marks");
            if (Directory.Exists(marks))
                media = (ulong)new DirectoryInfo(marks).EnumerateFiles().Sum(x => x.Length);
        }
        return new(new(
            PreferenceCatalog.pmd(tenant, 50, 1000),
            storage is not null,
            media), access.Admin);
    }

    // The rendition shown per picture: the newest one, with its creation stamped into the
    // address so a replaced rendition is a new address and every cache stays correct.
    private async Task<IReadOnlyDictionary<long, string>> ThumbnailsAsync(
        IxvotixDbContext db,
        long tenant,
        IReadOnlyCollection<long> pictures,
        CancellationToken ct)
    {
        var map = new Dictionary<long, string>();
        if (pictures.Count == 0) return map;
        if (!InlineThumbnails && !EmbeddedMedia.Active(AppContext.BaseDirectory)) return map;
        // Taking the maximum Id per picture yields at most one thumbnail Id for each requested
        // picture.
        var latest = await db.MediaThumbnail
            .Where(x => x.IdTenant == tenant && pictures.Contains(x.IdMedia))
            .GroupBy(x => x.IdMedia)
            .Select(g => g.Max(x => x.Id))
            .ToListAsync(ct);
        var rotations = await db.MediaContent
            .Where(x => x.IdTenant == tenant && pictures.Contains(x.Id))
            .Select(x => new { x.Id, Rotation = db.CameraGroup
                .Where(g => g.Id == x.IdCameraGroup).Select(g => g.Rotation).FirstOrDefault() })
            .ToDictionaryAsync(x => x.Id, x => x.Rotation, ct);
        foreach (var picture in await db.MediaThumbnail
            .Where(x => latest.Contains(x.Id))
            .Select(x => new { x.IdMedia, x.Content, x.Created })
            .ToListAsync(ct))
        {
            var data = picture.Content;
            // A picture is skipped if it already has an address, has empty content, or has a
            // rotation for which MediaArchive.pmr returns non-null.
            if (map.ContainsKey(picture.IdMedia)
                || data.Length == 0
                || rotations.TryGetValue(picture.IdMedia, out var turn) && MediaArchive.pmr(data, turn) is { })
                continue;
            // PreviewState.Still's address wins when present; otherwise the creation time goes in
            // as Unix seconds, so a newer thumbnail gives a different address.
            map[picture.IdMedia] = PreviewState.Still?.ifa(picture.IdMedia)
                ?? ResultViewModel.pmp(tenant, picture.IdMedia,
                    new DateTimeOffset(picture.Created).ToUnixTimeSeconds());
        }
        return map;
    }
}
