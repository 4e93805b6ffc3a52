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
    private static readonly Regex ColorPattern = new(
        "^#[0-9A-Fa-f]{6}$",
        RegexOptions.CultureInvariant);

    public async Task<WorkspaceAction> CancelAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long requestId,
        CancellationToken ct)
    {
        var user = await UserAsync(principal, ct);
        if (user is null) return new("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var access = await AccessAsync(db, tenant, user.Value, ct);
        if (!access.Cancel) return new("Forbidden");

        List<ExecutionRequest> requests = await db.ExecutionRequest
            .FromSqlInterpolated(db.Provider switch
            {
                IxvotixDatabaseProvider.PostgreSql =>
                    $"SELECT * FROM \"ExecutionRequest\" WHERE \"ID\" = {requestId} AND \"ID_Tenant\" = {tenant} FOR UPDATE",
                IxvotixDatabaseProvider.MsSql =>
                    $"SELECT * FROM [ExecutionRequest] WITH (UPDLOCK, ROWLOCK) WHERE [ID] = {requestId} AND [ID_Tenant] = {tenant}",
                _ =>
                    $"SELECT * FROM ExecutionRequest WHERE ID = {requestId} AND ID_Tenant = {tenant} FOR UPDATE"
            })
            .ToListAsync(ct);

        var request = requests.SingleOrDefault();
        if (request is null) return new("Forbidden");
        if (request.Status is "CancelRequested" or "Cancelled") return new("Saved", request.Id);

        switch (request.Status)
        {
            case "NEU" or "RestartRequested":
                request.Status = "Cancelled";
                break;
            case "STARTED" when await db.Execution.AnyAsync(
                x => x.Id == request.IdExecution && x.IdTenant == tenant &&
                    x.EndTime == null && x.RecoveryState == "Processing", ct):
                request.Status = "CancelRequested";
                break;
            default:
                return new("Invalid");
        }

        request.IsDisabled = true;
        await db.SaveChangesAsync(ct); //save
        await transaction.CommitAsync(ct);
        return new("Saved", request.Id);
    }

    public async Task<TenantSettingsPage> SettingsAsync(
        ClaimsPrincipal? principal,
        long tenant,
        CancellationToken ct)
    {
        var user = await UserAsync(principal, ct);
        if (user is null) return new("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user.Value, ct);
        if (!access.Read) return new("Forbidden");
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

    private static string? StoragePath(string config)
    {
        using var json = JsonDocument.Parse(config);
        return json.RootElement.ValueKind == JsonValueKind.Object &&
            json.RootElement.TryGetProperty("RootPath", out var root) &&
            root.ValueKind == JsonValueKind.String
                ? root.GetString()
                : null;
    }

    internal static bool? ValidateLength(string? value) =>
        value is not null && value.Length > 100 ? false : null;

    internal static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;

    internal static int? ParseSecondsToMilliseconds(string? text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds <= 86400
            ? seconds * 1000
            : null;

    internal bool InlineThumbnails { get; set; }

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
            if (map.ContainsKey(picture.IdMedia)
                || data.Length == 0
                || rotations.TryGetValue(picture.IdMedia, out var turn) && MediaArchive.pmr(data, turn) is { })
                continue;
            map[picture.IdMedia] = PreviewState.Still?.ifa(picture.IdMedia)
                ?? ResultViewModel.pmp(tenant, picture.IdMedia,
                    new DateTimeOffset(picture.Created).ToUnixTimeSeconds());
        }
        return map;
    }

    internal static string ThumbnailAddress(long tenant, long picture, DateTime created) =>
        FormattableString.Invariant($"media/thumbnail/{tenant}/{picture}?v={created.Ticks:x}");

    // Canonical problem codes, keyed by their legacy and current spellings.
    internal static readonly IReadOnlyDictionary<string, string> ProblemCodes = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["hell"] = "Overexposed",
        ["ueberbelichtet"] = "Overexposed",
        ["dunkel"] = "Underexposed",
        ["unterbelichtet"] = "Underexposed",
        ["kontrast"] = "LowContrast",
        ["unscharf"] = "Blurry",
        ["farbstich"] = "ColorCast",
        ["einfarbig"] = "Uniform",
        ["aufloesung"] = "LowResolution",
        ["augen"] = "EyesClosed",
        ["angeschnitten"] = "FaceCropped",
        ["gesicht_unscharf"] = "FaceBlurry",
        ["gesicht_dunkel"] = "FaceDark",
        ["gesicht_hell"] = "FaceBright",
        ["overexposed"] = "Overexposed",
        ["underexposed"] = "Underexposed",
        ["lowcontrast"] = "LowContrast",
        ["blurry"] = "Blurry",
        ["colorcast"] = "ColorCast",
        ["uniform"] = "Uniform",
        ["lowresolution"] = "LowResolution",
        ["eyesclosed"] = "EyesClosed",
        ["facecropped"] = "FaceCropped",
        ["faceblurry"] = "FaceBlurry",
        ["facedark"] = "FaceDark",
        ["facebright"] = "FaceBright",
        ["ablage_fehlt"] = "MissingCopy",
        ["fehlt"] = "MissingCopy",
        ["missingcopy"] = "MissingCopy",
        ["missing"] = "MissingCopy",
        ["duplikat"] = "PossibleDuplicate",
        ["duplicate"] = "PossibleDuplicate",
        ["possibleduplicate"] = "PossibleDuplicate"
    };

    internal sealed record CapturedMediaItem(
        long Id,
        string Name,
        DateTime Local,
        DateTime? Utc,
        int Correction,
        string? Source,
        string? Make,
        string? Model,
        string? Serial,
        long? EventId,
        DateTime? GpsUtc,
        DateTime? ClockUtc,
        long? Hash)
    {
        public DateTime? CameraUtc => Utc?.AddSeconds(-Correction);
    }

    private sealed record TenantAccess(
        bool Read,
        bool Create,
        bool Cancel,
        bool Admin,
        bool IxvotixAdmin = false);
}
