/*
 * Serves a tenant's media bytes over HTTP: paged video, thumbnails, originals, shared pictures and
 * zip archives. Access is checked first, through a time-limited protected stream token, a share
 * token resolved by AdminService, or the signed-in session plus the account's roles for the
 * tenant. Video pages and originals come from the engine connection, which returns null data with
 * a code on failure that most handlers turn into 403, 404 or 503. Thumbnails and names are read
 * from the database through a fresh context per request. StreamAddress issues the token that
 * StreamUser later reads, so both depend on the same purpose string.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Ixvotix.Data;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Serves the tenant's media files: video streams, thumbnails, originals and zip downloads.</summary>
internal sealed class MediaItemFiles
{
    private readonly IDbContextFactory<IxvotixDbContext> contexts;
    private readonly IxvotixQueries sessions;
    private readonly EngineConnection engine;
    private readonly AdminService admin;
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection;
    private readonly Microsoft.Extensions.Logging.ILogger<MediaItemFiles> logger;
    /// <summary>
    /// Purpose shared by StreamAddress and StreamUser; a token protected under one purpose cannot
    /// be unprotected under another, so changing it invalidates every issued stream address.
    /// </summary>
    private const string StreamPurpose = "Ixvotix.Video.Stream";
    /// <summary>
    /// Default page for a request starting at a position with no end; MaxPart caps every page and
    /// is the size of each follow-up read when a whole file is sent.
    /// </summary>
    private const int FirstPart = 1024 * 1024;
    private const int MaxPart = 8 * 1024 * 1024;

    public MediaItemFiles(IDbContextFactory<IxvotixDbContext> contexts, IxvotixQueries sessions, EngineConnection engine, AdminService admin, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection, Microsoft.Extensions.Logging.ILogger<MediaItemFiles> logger)
    {
        this.contexts = contexts;
        this.sessions = sessions;
        this.engine = engine;
        this.admin = admin;
        this.protection = protection;
        this.logger = logger;
    }

    /// <summary>
    /// Protects "user|tenant|item" for four hours and puts it, escaped, in a relative address; user
    /// 7, tenant 3, item 42 gives media/stream/3/42?token=...
    /// </summary>
    public static string StreamAddress(Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection, long user, long tenant, long item)
    {
        string token = protection.CreateProtector(StreamPurpose).ToTimeLimitedDataProtector().Protect(FormattableString.Invariant($"{user}|{tenant}|{item}"), TimeSpan.FromHours(4));
        return FormattableString.Invariant($"media/stream/{tenant}/{item}?token={Uri.EscapeDataString(token)}");
    }

    /// <summary>
    /// Returns the user named in the token only if it unprotects within its lifetime and its tenant
    /// and item match the route text exactly, so a token for item 42 used on item 43 yields null;
    /// empty or over-2048-character tokens are refused before decryption.
    /// </summary>
    private long? StreamUser(string token, long tenant, long item)
    {
        if (string.IsNullOrEmpty(token) || token.Length > 2048) return null;
        try
        {
            string[] parts = protection.CreateProtector(StreamPurpose).ToTimeLimitedDataProtector().Unprotect(token).Split('|');
            return parts.Length == 3 && long.TryParse(parts[0], out long user) && parts[1] == tenant.ToString(System.Globalization.CultureInfo.InvariantCulture) && parts[2] == item.ToString(System.Globalization.CultureInfo.InvariantCulture) ? user : null;
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>Pages a video file through the player, 1 MiB on the first request so the head opens fast, then 8 MiB pages the rest.</summary>
    public async Task StreamAsync(HttpContext context, long tenant, long item, string? token)
    {
        // A signed token names the requester; otherwise the signed-in account must be allowed the tenant.
        long? user = StreamUser(token, tenant, item) ?? await UserAsync(context, tenant);
        // A request with neither a valid token nor an allowed session is refused before any range
        // is parsed.
        if (user is null) { context.Response.StatusCode = 403; return; }
        long start = 0;
        long? requestedEnd = null;
        string range = context.Request.Headers.Range.ToString();
        // Only a single "bytes=" range counts; a multi-range header with a comma is treated as no
        // range and gets the whole file with status 200.
        bool ranged = range.StartsWith("bytes=", StringComparison.Ordinal) && !range.Contains(',');
        if (ranged)
        {
            // "bytes=500-" splits into "500" and an empty end, so start is 500 and no end is set;
            // the suffix form "bytes=-500" has an empty first bound, fails parsing and gets 416.
            string[] bounds = range[6..].Split('-');
            if (!long.TryParse(bounds[0], out start) || start < 0) { context.Response.StatusCode = 416; return; }
            if (bounds.Length > 1 && long.TryParse(bounds[1], out long end)) requestedEnd = end;
        }
        // "bytes=0-99" asks for 100 bytes; "bytes=0-" and unranged requests ask for 1 MiB;
        // "bytes=0-99999999" is cut to 8 MiB; an end before the start still asks for 1 byte.
        int length = (int)Math.Min(MaxPart, requestedEnd is long requested ? Math.Max(1, requested - start + 1) : FirstPart);
        (byte[]? data, string? type, long total, long offset, string code) = await engine.RangeAsync(tenant, item, user.Value, start, length, context.RequestAborted);
        // The engine's failure code picks the status; any code other than Forbidden or NotFound
        // becomes 503.
        if (data is null || type is null) { context.Response.StatusCode = code == "Forbidden" ? 403 : code == "NotFound" ? 404 : 503; return; }
        context.Response.Headers.AcceptRanges = "bytes";
        context.Response.Headers.CacheControl = "private, max-age=600";
        context.Response.ContentType = type;
        if (!ranged)
        {
            // A request without a range gets the whole file, sent page by page.
            context.Response.ContentLength = total;
            await context.Response.Body.WriteAsync(data, context.RequestAborted);
            long position = offset + data.Length;
            while (position < total)
            {
                (byte[]? next, _, _, _, _) = await engine.RangeAsync(tenant, item, user.Value, position, MaxPart, context.RequestAborted);
                if (next is null || next.Length == 0) break;
                await context.Response.Body.WriteAsync(next, context.RequestAborted);
                position += next.Length;
            }
            return;
        }
        if (start >= total && total > 0) { context.Response.StatusCode = 416; context.Response.Headers.ContentRange = FormattableString.Invariant($"bytes */{total}"); return; }
        context.Response.StatusCode = 206;
        // With offset 0, 100 bytes read and a total of 5000, this gives "bytes 0-99/5000".
        context.Response.Headers.ContentRange = FormattableString.Invariant($"bytes {offset}-{offset + data.Length - 1}/{total}");
        context.Response.ContentLength = data.Length;
        await context.Response.Body.WriteAsync(data, context.RequestAborted);
    }

    /// <summary>The thumbnail of a picture in a share, found through the share's token.</summary>
    public async Task<IResult> SharedThumbnailAsync(HttpContext context, string token, long picture)
    {
        // The share token must resolve to a tenant holding this picture; otherwise 404, so a bad
        // token and a missing picture look the same.
        long? tenant = await admin.SharedMediaItemTenantAsync(token, picture, context.RequestAborted);
        if (tenant is not long t) return Results.NotFound();
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(context.RequestAborted);
        byte[]? data = await db.MediaItemThumbnail.AsNoTracking().Where(x => x.IdTenant == t && x.IdMediaItem == picture).Select(x => x.Image).SingleOrDefaultAsync(context.RequestAborted);
        if (data is null) return Results.NotFound();
        context.Response.Headers.CacheControl = "private, max-age=3600";
        return Results.File(data, "image/jpeg");
    }

    /// <summary>The original file of a picture in a share, read on behalf of the share's owner.</summary>
    public async Task<IResult> SharedOriginalAsync(HttpContext context, string token, long picture)
    {
        // Both lookups must succeed; the owner's id, not the visitor's, is passed to the engine so
        // the read runs with the owner's access.
        if (await admin.SharedMediaItemTenantAsync(token, picture, context.RequestAborted) is not long tenant ||
            await admin.ShareOwnerAsync(token, context.RequestAborted) is not long owner) return Results.NotFound();
        (byte[]? original, string? type, _) = await engine.OriginalAsync(tenant, picture, owner, context.RequestAborted);
        // Every engine failure gives 503 here, whatever its code.
        if (original is null || type is null) return Results.StatusCode(503);
        context.Response.Headers.CacheControl = "private, max-age=600";
        return Results.File(original, type, $"Ixvotix-{picture}{Extension(type)}");
    }

    /// <summary>
    /// Maps a content type to the extension used in download names; any other type, image/jpeg
    /// included, falls back to ".jpg".
    /// </summary>
    private static string Extension(string type) => type switch
    {
        "image/png" => ".png",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        "image/bmp" => ".bmp",
        "video/mp4" => ".mp4",
        _ => ".jpg",
    };

    /// <summary>
    /// Resolves the signed-in account for a tenant: the session must be valid, the name identifier
    /// must parse as a number, and the account's roles must allow the tenant, else null;
    /// StreamAsync uses it as the fallback when no token matches.
    /// </summary>
    private async Task<long?> UserAsync(HttpContext context, long tenant)
    {
        System.Security.Claims.ClaimsPrincipal principal = context.User;
        if (!await sessions.IsSessionValidAsync(principal, context.RequestAborted) ||
            !long.TryParse(principal.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out long user)) return null;
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(context.RequestAborted);
        AccountRoles roles = await AccountRoles.LoadAsync(db, user, context.RequestAborted);
        return !roles.CanUse(tenant) ? null : user;
    }

    public async Task<IResult> ThumbnailAsync(HttpContext context, long tenant, long picture)
    {
        try
        {
            long? user = await UserAsync(context, tenant);
            if (user is null) return Results.StatusCode(403);
            // Thumbnails are served only where the tenant has them switched on.
            await using IxvotixDbContext db = await contexts.CreateDbContextAsync(context.RequestAborted);
            // The Config subquery folds the tenant's thumbnail switch into the same query, so a
            // switched-off tenant finds no row and gets 404 just as a missing thumbnail does.
            byte[]? data = await db.MediaItemThumbnail.AsNoTracking().Where(x => x.IdTenant == tenant && x.IdMediaItem == picture && db.Config.Any(c => c.Id == tenant && c.Thumbnails)).Select(x => x.Image).SingleOrDefaultAsync(context.RequestAborted);
            if (data is null || data.Length == 0) return Results.NotFound();
            context.Response.Headers.CacheControl = "private, max-age=86400";
            return Results.File(data, "image/jpeg");
        }
        catch (System.Data.Common.DbException exception)
        {
            // Only database errors are caught and become 503; other exceptions propagate.
            logger.LogWarning(exception, "Ixvotix preview could not be read.");
            return Results.StatusCode(503);
        }
    }

    /// <summary>Zips the chosen files of the tenant under their recorded names.</summary>
    public async Task ZipAsync(HttpContext context, long tenant, string? ids)
    {
        long? user = await UserAsync(context, tenant);
        if (user is null) { context.Response.StatusCode = 403; return; }
        // "5,x,,7,-2" gives 5 and 7: text that fails to parse becomes 0 and is dropped with other
        // non-positive ids; duplicates stay, and empty or null ids give an empty archive.
        long[] pictures = (ids ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(value => long.TryParse(value, out long id) ? id : 0L).Where(id => id > 0).ToArray();
        context.Response.Headers.CacheControl = "no-store";
        context.Response.ContentType = "application/zip";
        // Headers are set before the first body write; the file name uses the current UTC time.
        context.Response.Headers.ContentDisposition = FormattableString.Invariant($"attachment; filename=\"ixvotix-{DateTime.Now.ToUniversalTime():yyyyMMdd-HHmmss}.zip\"");
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(context.RequestAborted);
        // Loads recorded names only for ids of this tenant, using the id's text where no name is
        // recorded; ids of other tenants are then skipped in the loop.
        Dictionary<long, string> paths = await db.MediaItem.AsNoTracking().Where(x => x.IdTenant == tenant && pictures.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Name ?? x.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), context.RequestAborted);
        // ZipArchive writes its entries' headers and the central directory synchronously
        context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>()!.AllowSynchronousIO = true;
        // With leaveOpen false, disposing the archive when the method ends writes the central
        // directory and disposes the response body stream.
        using var archive = new System.IO.Compression.ZipArchive(context.Response.Body, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: false);
        // Names collide case-insensitively, so "A.jpg" and "a.jpg" count as the same entry.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (long id in pictures)
        {
            if (!paths.TryGetValue(id, out string? path)) continue;
            (byte[]? data, _, _) = await engine.OriginalAsync(tenant, id, user.Value, context.RequestAborted);
            // A picture whose original the engine cannot supply is left out without any error.
            if (data is null) continue;
            string name = path, stem = System.IO.Path.GetFileNameWithoutExtension(path), extension = System.IO.Path.GetExtension(path);
            // A second "IMG.jpg" becomes "IMG (1).jpg" and a third "IMG (2).jpg", counting up
            // until the name is unused.
            for (int n = 1; !used.Add(name); ++n) name = $"{stem} ({n}){extension}";
            using System.IO.Stream entry = archive.CreateEntry(name, System.IO.Compression.CompressionLevel.NoCompression).Open();
            await entry.WriteAsync(data, context.RequestAborted);
        }
    }

    public async Task<IResult> OriginalAsync(HttpContext context, long tenant, long picture)
    {
        try
        {
            long? user = await UserAsync(context, tenant);
            if (user is null) return Results.StatusCode(403);
            (byte[]? data, string? type, string? code) = await engine.OriginalAsync(tenant, picture, user.Value, context.RequestAborted, context.Request.Query.ContainsKey("display"));
            // Logs the engine's code and maps NotFound to 404, Forbidden to 403 and anything else
            // to 503.
            if (data is null || type is null) { logger.LogInformation("Original of picture {MediaItem} not available: {Code}.", picture, code); return code == "NotFound" ? Results.NotFound() : code == "Forbidden" ? Results.StatusCode(403) : Results.StatusCode(503); }
            context.Response.Headers.CacheControl = "private, max-age=600";
            // A download is named after the picture, with the extension of its type.
            return context.Request.Query.ContainsKey("download")
                ? Results.File(data, type, $"Ixvotix-{picture}{Extension(type)}")
                : Results.File(data, type);
        }
        catch (System.Data.Common.DbException exception)
        {
            logger.LogWarning(exception, "Ixvotix original could not be read.");
            return Results.StatusCode(503);
        }
    }

}
