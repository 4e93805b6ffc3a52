/*
 * Serves the time-correction flow of a tenant workspace. It previews how shifting the capture
 * times of one camera's media in an execution would move them between days and events, and queues
 * that shift as a TimeCorrection execution request for the Engine. It also suggests an offset from
 * camera clock, GPS and pairing with app uploads. The preview and the request both select media
 * with Corrects. Small helpers for paging, access, time zones and person names sit alongside.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Shared;
using System.Numerics;
using System.Text.Json;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Reads member-scoped workspace data from the shared Ixvotix contract.</summary>
sealed partial class TenantWorkspaceService
{
    /// <summary>Estimates how a capture time correction would affect the media of an execution.</summary>
    public async Task<TimeCorrectionPreview?> TimeCorrectionPreviewAsync(
        ClaimsPrincipal principal, long tenant, long execution, TimeCorrectionInput input, CancellationToken ct = default)
    {
        // An unknown user, an out-of-range correction or a lack of read access all give null
        // rather than a partial preview.
        long? user = await UserAsync(principal, ct);
        if (!user.HasValue || Math.Abs((long)input.Correction) > MaxCorrection)
            return null;
        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);
        TenantAccess access = await AccessAsync(db, tenant, user.Value, ct);
        if (!access.Read)
            return null;

        List<CapturedMediaItem> media = (await ExecutionMediaItemsAsync(db, tenant, execution, ct))
            .Where(x => Corrects(x, input)).ToList();
        var events = await db.Event.AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .Select(x => new { x.Id, x.DisplayName, x.StartTime, x.EndTime })
            .ToListAsync(ct);

        // The target event is one whose date range contains the shifted date. Ties go to the event
        // starting closest to that date, then to the one ending soonest. With no match the target
        // is null.
        List<(CapturedMediaItem Item, DateTime Shifted, long? EventId)> rows = media.Select(item =>
        {
            DateTime shifted = item.Local.AddSeconds(input.Correction);
            long? target = events.Where(x => shifted.Date >= x.StartTime.Date && shifted.Date <= x.EndTime.Date)
                .OrderBy(x => Math.Abs((x.StartTime.Date - shifted.Date).Ticks))
                .ThenBy(x => x.EndTime.Date - shifted.Date).Select(x => (long?)x.Id).FirstOrDefault();
            return (item, shifted, target);
        }).ToList();
        // Counts all matching items, those whose event would change, and those whose calendar date
        // would change. For example, 23:30 shifted by 3600 seconds lands at 00:30 the next day.
        // Samples are the five earliest items by local time.
        return new TimeCorrectionPreview(rows.Count, rows.Count(x => x.EventId != x.Item.EventId), rows.Count(x => x.Shifted.Date != x.Item.Local.Date),
            rows.OrderBy(x => x.Item.Local).Take(5).Select(x => new TimeCorrectionSample(x.Item.Id, x.Item.Name, x.Item.Local, x.Shifted, events.FirstOrDefault(e => e.Id == x.Item.EventId)?.DisplayName, events.FirstOrDefault(e => e.Id == x.EventId)?.DisplayName)).ToArray());
    }

    // Tenant-scoped time correction: an ExecutionRequest carrying the camera's signature, handed to the Engine.
    public async Task<WorkspaceAction> StartTimeCorrectionAsync(
        ClaimsPrincipal principal, long tenant, long execution,
        TimeCorrectionInput input, string timeZone, CancellationToken ct = default)
    {
        if ((await UserAsync(principal, ct)) is not { } user)
            return new WorkspaceAction("Forbidden");
        if (Math.Abs((long)input.Correction) > MaxCorrection) // ±10 years bounds the applied offset
            return new WorkspaceAction("Invalid");
        // Field lengths are checked before the database is opened, so invalid input costs no
        // query.
        if (ValidateLength(input.Make) == false) return new WorkspaceAction("Invalid");
        if (ValidateLength(input.Model) == false) return new WorkspaceAction("Invalid");
        if (ValidateLength(input.Serial) == false) return new WorkspaceAction("Invalid");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        if (!access.Create) return new WorkspaceAction("Forbidden");
        // Only executions of type Work in this tenant can be corrected; anything else reads as
        // NotFound.
        if (!await db.Execution.AnyAsync(x => x.Id == execution && x.IdTenant == tenant && x.ExecutionType == "Work", ct))
            return new WorkspaceAction("NotFound");
        var rows = await ExecutionMediaItemsAsync(db, tenant, execution, ct);
        // Refuses to queue a request that would match no media, using the same filter as the
        // preview.
        if (!rows.Any(x => Corrects(x, input)))
            return new WorkspaceAction("NoMediaItems");
        var now = DateTime.UtcNow;
        var entity = new ExecutionRequest
        {
            IdTenant = tenant, IdUser = user, ExecutionType = "TimeCorrection",
            PlannedExecutionDate = now, CreationDate = now, Status = "NEU",
            TimeZone = ValidZone(timeZone),
            ExecutionParameters = JsonSerializer.Serialize(new { ScanId = execution, Make = NullIfEmpty(input.Make), Model = NullIfEmpty(input.Model), Serial = NullIfEmpty(input.Serial), input.Correction })
        };
        db.ExecutionRequest.Add(entity);
        // Saving first assigns entity.Id, which the Engine trigger and the returned action both
        // need.
        await db.SaveChangesAsync(ct);
        await engineConnection.TriggerAsync(tenant, entity.Id);
        return new WorkspaceAction("Saved", entity.Id);
    }

    /// <summary>
    /// Uploads from the IxvotixApp source are never corrected. Empty input fields become null, so
    /// they match only items that lack that field; other values must match exactly.
    /// </summary>
    internal static bool Corrects(CapturedMediaItem picture, TimeCorrectionInput input)
        => picture.Source != "IxvotixApp" && picture.Make == Null(input.Make) && picture.Model == Null(input.Model) && picture.Serial == Null(input.Serial);

    private static string? Null(string? value) => string.IsNullOrEmpty(value) ? null : value;

    internal static List<TimeSuggestion> Suggestions(IReadOnlyList<CapturedMediaItem> camera, IReadOnlyList<CapturedMediaItem> apps, SemanticIndex.Entry? vectors)
    {
        // Each suggestion is added only when it has evidence, so the list may be empty.
        var suggestions = new List<TimeSuggestion>();
        var clock = camera.Where(x => x.ClockUtc != null && x.Utc != null).Select(x => (x.ClockUtc!.Value - x.CameraUtc!.Value).TotalSeconds).ToList();
        if (clock.Count > 0) suggestions.Add(new TimeSuggestion("Clock", (int)Math.Round(Median(clock)), clock.Count));
        var gps = camera.Where(x => x.GpsUtc != null && x.Utc != null).Select(x => (x.GpsUtc!.Value - x.CameraUtc!.Value).TotalSeconds).ToList();
        if (gps.Count > 0) suggestions.Add(new TimeSuggestion("Gps", (int)Math.Round(Median(gps)), gps.Count));
        var pairs = Pairs(camera, apps, vectors);
        if (pairs is not null) suggestions.Add(pairs);
        return suggestions;
    }

    // Pairs each camera capture with its most similar unused app upload; the longest run of pairs
    // whose offsets lie within PairSpread of each other gives the suggested offset.
    internal static TimeSuggestion? Pairs(IReadOnlyList<CapturedMediaItem> camera, IReadOnlyList<CapturedMediaItem> apps, SemanticIndex.Entry? vectors)
    {
        // Without vectors the position map is empty, so only perceptual-hash matches can pair.
        if (apps.Count == 0) return null;
        var positions = vectors is null ? new Dictionary<long, int>()
            : vectors.Ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        var used = new HashSet<long>();
        var recorded = new List<SuggestionPair>();
        // Greedy matching in camera-time order: earlier captures pick first, and each app upload
        // is used by at most one capture.
        foreach (var picture in camera.Where(x => x.CameraUtc is not null && x.Utc is not null).OrderBy(x => x.CameraUtc))
        {
            var unusedApps = apps.Where(x => x.Utc is not null && !used.Contains(x.Id));
            var best = unusedApps.Select(x => (app: x, similarity: Similarity(picture, x, vectors, positions))).Where(x => x.similarity is not null)
                .OrderByDescending(x => x.similarity).FirstOrDefault();
            if (best.app is not null)
            {
                used.Add(best.app.Id);
                // The offset is app UTC minus camera UTC, rounded to whole seconds, so a positive
                // value means the camera clock runs behind.
                recorded.Add(new SuggestionPair(picture.Id, best.app.Id, (int)Math.Round((best.app.Utc!.Value - picture.CameraUtc!.Value).TotalSeconds)));
            }
        }
        if (recorded.Count < PairMinimum) return null;
        var byOffset = recorded.OrderBy(x => x.Seconds).ToList();
        var (start, length) = (0, 0);
        var first = 0;
        // Sliding window over the sorted offsets: first advances until the window spans at most
        // PairSpread. With a spread of 20, offsets -5, 100, 110, 118, 400 give the run 100, 110,
        // 118.
        for (var end = 0; end < byOffset.Count; end++)
        {
            while (byOffset[end].Seconds - byOffset[first].Seconds > PairSpread) first++;
            if (end - first + 1 > length) (start, length) = (first, end - first + 1);
        }
        if (length < PairMinimum) return null;
        var run = byOffset.Skip(start).Take(length).ToList();
        // The median of the longest run is the offset, its size is the weight, and up to five
        // pairs are kept as examples.
        return new TimeSuggestion("Pairs", (int)Math.Round(Median(run.Select(x => (double)x.Seconds).ToList())), run.Count, run.Take(5).ToArray());
    }

    private static float? Similarity(CapturedMediaItem a, CapturedMediaItem b, SemanticIndex.Entry? vectors, Dictionary<long, int> positions)
    {
        // A hash match within PairHashDistance differing bits returns 2, which outranks any
        // embedding score below 2.
        if (a.Hash is { } hashA && b.Hash is { } hashB && BitOperations.PopCount((ulong)(hashA ^ hashB)) <= PairHashDistance) return 2;
        if (vectors is null || !positions.TryGetValue(a.Id, out var indexA) || !positions.TryGetValue(b.Id, out var indexB)) return null;
        // Each id's vector is a slice of EmbeddingLength floats at its index in the flat Vectors
        // array.
        var similarity = SemanticText.Dot(vectors.Vectors.AsSpan(indexA * EmbeddingLength, EmbeddingLength), vectors.Vectors.AsSpan(indexB * EmbeddingLength, EmbeddingLength));
        return similarity >= PairSimilarity ? similarity : null;
    }

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.Order().ToList();
        // For an even count it averages the middle two, so 1, 2, 3, 10 gives 2.5. Callers pass
        // non-empty lists.
        return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }

    private static (int Skip, int Take, string? Search) Paging(ListQuery? query)
    {
        query ??= new ListQuery(0, Catalog.DefaultPageSize, null);
        var take = Math.Clamp(query.Take, 1, Catalog.MaximumPageSize);
        var search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim();
        // A negative skip becomes 0, take is clamped to 1..MaximumPageSize, and search is trimmed,
        // blank becomes null, and it is cut to 100 characters.
        return (Math.Max(0, query.Skip), take, search is { Length: > 100 } ? search[..100] : search);
    }

    private async Task<(long User, TenantAccess Access)?> AccessForAsync(IxvotixDbContext db, ClaimsPrincipal principal, long tenant, CancellationToken ct)
    {
        if ((await UserAsync(principal, ct)) is not { } user) return null;
        var access = await AccessAsync(db, tenant, user, ct);
        // Gives null both for an unknown user and for a user without read access.
        return access.Read ? (user, access) : null;
    }

    /// <summary>
    /// Deleting requires both create and cancel rights.
    /// </summary>
    private static bool CanDelete(TenantAccess access) => access.Create && access.Cancel;

    internal static string? ValidZone(string? name)
    {
        // The length limit applies before trimming, so padded names count their spaces.
        if (name is null || 64 < name.Length || string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(name.Trim());
            // Windows ids are converted to IANA; a zone with no IANA equivalent yields null.
            return zone.HasIanaId ? zone.Id
                : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    private static async Task<string?> LearnProblemAsync(IxvotixDbContext db, long tenant, string name, CancellationToken ct)
    {
        // Any tenant person without a usable name blocks learning before the duplicate-name check
        // runs.
        if (await db.Person.AnyAsync(x => x.IdTenant == tenant && (x.Name == null || x.Name.Trim() == ""), ct)) return "UnnamedPersons";
        // The duplicate check goes through WhereIgnoreCase with the database provider rather than
        // a plain equality filter.
        if (await Ixvotix.Data.IxvotixText.WhereIgnoreCase(db.Person, db.Provider, x => x.IdTenant == tenant && x.Name == name).AnyAsync(ct)) return "NameExists";
        return null;
    }
}
