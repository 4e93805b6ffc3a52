/*
 * Applies tenant settings and cancels execution requests, and holds the helpers, lookup tables and
 * records that tenant actions share. Each public action resolves the caller through UserAsync,
 * opens its own short-lived context from dbContextFactory and checks the TenantAccess flags from
 * AccessAsync before it reads or changes tenant rows. The outcome comes back as a WorkspaceAction
 * code ("Forbidden", "Invalid" or "Saved") rather than as an exception.
 */
using System.Linq.Expressions; using System.Security.Claims; using Microsoft.EntityFrameworkCore; using Ixvotix.Data; using Ixvotix.Data.Models; using Ixvotix.Frontend.Shared.Services;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace Ixvotix.Frontend.Web.Services;

// Tenant management actions. The signed-in caller must administer the requested tenant, re-checked per action.
internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// Returns Forbidden without a user or Admin access, and Invalid for a bad detection size, an
    /// inconsistent AI window, a missing config row or an unknown time zone; otherwise it stores
    /// every field and returns Saved.
    /// </summary>
    public async Task<WorkspaceAction> SaveSettingsAsync(ClaimsPrincipal principal, long tenant, TenantPreferences values, CancellationToken ct = default)
    {
        if (await UserAsync(principal, ct) is not { } user) return new WorkspaceAction("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        if ((await AccessAsync(db, tenant, user, ct)).Admin is not true) return new WorkspaceAction("Forbidden");
        if (InferenceSettings.ValidateDetection(values.DetectionWidth, values.DetectionHeight) is not null) return new WorkspaceAction("Invalid");
        // The AI window needs both ends or neither, and its ends must differ: 22:00 to null is
        // rejected, and so is 22:00 to 22:00.
        if (values.AiFrom.HasValue != values.AiTo.HasValue || (values.AiFrom is { } from && (TimeOnly?)from == values.AiTo)) return new WorkspaceAction("Invalid");

        var config = await db.Config.SingleOrDefaultAsync(x => x.Id == tenant, ct);
        if (config is null) return new WorkspaceAction("Invalid");
        config.DetectionWidth = values.DetectionWidth;
        config.DetectionHeight = values.DetectionHeight;
        config.DetectionUseOriginalSize = values.OriginalSize;
        config.ExtractGps = values.ExtractGps;
        config.NightlyMaintenance = values.NightlyMaintenance;
        config.AiBackground = values.AiBackground;
        config.AiBackgroundFrom = values.AiFrom;
        config.AiBackgroundTo = values.AiTo;
        // The check runs after the fields are assigned but before SaveChanges, so returning here
        // disposes the context and nothing is written; a blank value skips the check and whatever
        // ValidZone gives for it is stored.
        if (!string.IsNullOrWhiteSpace(values.TimeZone) && ValidZone(values.TimeZone) is null) return new WorkspaceAction("Invalid");
        config.TimeZone = ValidZone(values.TimeZone);
        config.SoundAnalysis = values.SoundAnalysis;
        config.Transcription = values.Transcription;
        // Captured before the overwrite so that only a change from on to off deletes stored
        // thumbnails.
        var turnedThumbnailsOff = config.Thumbnails && !values.Thumbnails;
        config.Thumbnails = values.Thumbnails;
        await db.SaveChangesAsync(ct);
        // ExecuteDeleteAsync goes straight to the database outside change tracking, and runs only
        // once the settings are saved.
        if (turnedThumbnailsOff) await db.MediaItemThumbnail.Where(x => x.IdTenant == tenant).ExecuteDeleteAsync(ct);
        return new WorkspaceAction("Saved");
    }

    /// <summary>
    /// Matches a hash and exactly six hex digits, such as "#1A2b3C"; "#FFF" does not match.
    /// </summary>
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
        // The row lock taken below lasts until commit; each early return disposes the transaction
        // without committing it, which releases the lock.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var access = await AccessAsync(db, tenant, user.Value, ct);
        if (!access.Cancel) return new("Forbidden");

        // The per-provider SQL locks the request row so concurrent cancels serialize, and the
        // tenant filter makes another tenant's id find no row and return Forbidden.
        List<ExecutionRequest> requests = await db.ExecutionRequest
            .FromSqlInterpolated(db.Provider switch
            {
                IxvotixDatabaseProvider.PostgreSql =>
                    $"SELECT * FROM \"ExecutionRequest\" WHERE \"ID\" = {requestId} AND \"ID_Tenant\" = {tenant} FOR UPDATE",
                IxvotixDatabaseProvider.SqlServer =>
                    $"SELECT * FROM [ExecutionRequest] WITH (UPDLOCK, ROWLOCK) WHERE [ID] = {requestId} AND [ID_Tenant] = {tenant}",
                _ =>
                    $"SELECT * FROM ExecutionRequest WHERE ID = {requestId} AND ID_Tenant = {tenant} FOR UPDATE"
            })
            .ToListAsync(ct);

        var request = requests.SingleOrDefault();
        if (request is null) return new("Forbidden");
        // Repeated cancels change nothing and still return Saved with the request id.
        if (request.Status is "CancelRequested" or "Cancelled") return new("Saved", request.Id);

        switch (request.Status)
        {
            // A request that has not started yet is cancelled at once.
            case "NEU" or "RestartRequested":
                request.Status = "Cancelled";
                break;
            // A started request is only flagged for cancellation while its execution is still
            // running, with no EndTime and RecoveryState "Processing"; otherwise it falls through
            // to Invalid.
            case "STARTED" when await db.Execution.AnyAsync(
                x => x.Id == request.IdExecution && x.IdTenant == tenant &&
                    x.EndTime == null && x.RecoveryState == "Processing", ct):
                request.Status = "CancelRequested";
                break;
            default:
                return new("Invalid");
        }

        // Set on both cancel paths; saving before the commit writes the change while the lock is
        // still held.
        request.IsDisabled = true;
        await db.SaveChangesAsync(ct); //save
        await transaction.CommitAsync(ct);
        return new("Saved", request.Id);
    }

    /// <summary>
    /// Gives the RootPath string from a JSON object and null for a non-object root, a missing
    /// property or a non-string value; malformed JSON makes Parse throw.
    /// </summary>
    private static string? StoragePath(string config)
    {
        using var json = JsonDocument.Parse(config);
        return json.RootElement.ValueKind == JsonValueKind.Object &&
            json.RootElement.TryGetProperty("RootPath", out var root) &&
            root.ValueKind == JsonValueKind.String
                ? root.GetString()
                : null;
    }

    /// <summary>
    /// Never returns true: 101 characters give false, while null or up to 100 characters give null.
    /// </summary>
    internal static bool? ValidateLength(string? value) =>
        value is not null && value.Length > 100 ? false : null;

    internal static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and decimals, so "90" gives 90000, "-5" and "86401"
    /// give null, and the 86400 cap keeps the product within int range.
    /// </summary>
    internal static int? ParseSecondsToMilliseconds(string? text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds <= 86400
            ? seconds * 1000
            : null;

    internal bool InlineThumbnails { get; set; }

    /// <summary>
    /// The creation time's ticks in lowercase hex change the URL whenever the time changes; 255
    /// ticks give "v=ff".
    /// </summary>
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
        /// <summary>
        /// Takes the correction off the stored UTC: 12:00:30 with Correction 30 gives 12:00:00, and
        /// a null Utc gives null.
        /// </summary>
        public DateTime? CameraUtc => Utc?.AddSeconds(-Correction);
    }

    /// <summary>
    /// Flags from AccessAsync; SaveSettingsAsync consults only Admin and CancelAsync only Cancel.
    /// </summary>
    private sealed record TenantAccess(
        bool Read,
        bool Create,
        bool Cancel,
        bool Admin,
        bool IxvotixAdmin = false);
}
