/*
 * Serves a tenant's AI findings, AI search jobs and capture-device listings to signed-in users.
 * Each public entry point follows the same sequence: it resolves the user id from the principal,
 * opens its own short-lived database context, and checks the tenant access flags before reading or
 * writing anything. Reads return null when access is denied. The setter instead returns a named
 * outcome. Finding lists come from AiFindingTrends ranking, with hidden findings appended
 * afterwards. A search status merges the queued job's progress with the user's own answers before
 * match details are loaded.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
(
    IDbContextFactory<IxvotixDbContext> dbContextFactory,
    IxvotixQueries queries,
    SemanticText semanticText,
    SemanticIndex semanticIndex,
    AiServerPool aiServerPool,
    AiSearchService aiSearchService,
    AiSearchQueue aiSearchJobQueue,
    EngineConnection? engineConnection = null,
    Microsoft.AspNetCore.DataProtection.IDataProtectionProvider? dataProtection = null,
    ClapText? clapText = null
) {
    /// <summary>
    /// The tenant's AI findings with their trends and the first-check progress, or null when there
    /// is no session or the user may not read the tenant.
    /// </summary>
    public async Task<AiFindingsPage?> AiFindingsAsync(ClaimsPrincipal principal, long tenant, CancellationToken ct = default)
    {
        // A principal with no user and a user without read access both yield null, so callers
        // cannot tell the two apart.
        var user = await UserAsync(principal, ct);
        if (user is not { } userId) return null;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, userId, ct);
        if (!access.Read) return null;

        // Runs before the findings query, so anything it writes for the tenant appears in the list
        // below.
        await AiFindingTrends.EnsureStartersAsync(db, tenant, ct);

        // Hidden findings are loaded too, and Trends appends them after the ranked ones.
        var findings = await db.AiFinding.AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .ToListAsync(ct);

        // Per finding: how many answers said yes, and how many answers there are at all.
        var tallies = await db.AiFindingMediaItem
            .Where(x => x.IdTenant == tenant)
            .GroupBy(x => x.IdAiFinding)
            .Select(x => new { x.Key, Yes = x.Count(answer => answer.Answer), All = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => (x.Yes, x.All), ct);

        // A finding with no stored answers gets the default tuple, so it reports Yes 0 of All 0.
        var trends = Trends(findings, tallies, DateTime.UtcNow);
        var progress = await FirstCheckProgressAsync(db, tenant, ct);
        // The admin flag is passed through as is; only admins may change pin or hide state through
        // SetAiFindingAsync.
        return new AiFindingsPage(trends, progress, access.Admin);
    }

    /// <summary>
    /// Evaluates to 316,224,000, which is ten 366-day years in seconds and still fits in an int.
    /// </summary>
    public const int MaxCorrection = 10 * 366 * 24 * 60 * 60;
    public const int PairHashDistance = 4;
    public const float PairSimilarity = .95f;
    public const int PairMinimum = 3;
    public const int PairSpread = 120;
    public const int PairWindowDays = 2;
    const int EmbeddingLength = 512;
    const float SoundMinimum = .2f;
    const int ProblemPageSize = 60;
    const int MaxSelection = 500;

    public async Task<WorkspaceAction> SetAiFindingAsync
    (ClaimsPrincipal principal, long tenant, long finding, AiFindingFlags flags, CancellationToken ct) {
        // A missing user and a non-admin both give "Forbidden" rather than null.
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        if (!access.Admin)
            return new("Forbidden");
        // Pinned and hidden together is rejected before any lookup, so such a request never
        // touches the row.
        if (flags.Pinned && flags.Hidden)
            return new("Invalid");
        // Filtering on tenant as well as id makes another tenant's finding report "NotFound"
        // instead of being changed.
        var item = await db
            .AiFinding
            .SingleOrDefaultAsync(x => x.Id == finding && x.IdTenant == tenant, ct);
        if (item is null)
            return new("NotFound");
        // Both flags are overwritten, so sending both false unpins and unhides in one call.
        item.Pinned = flags.Pinned;
        item.Hidden = flags.Hidden;
        await db.SaveChangesAsync(ct);
        return new("Saved");
    }

    internal static async Task<AiTrendSummary> AiTrendSummaryAsync
    (IxvotixDbContext db, long tenant, CancellationToken ct) {
        // Only visible findings that have been searched at least once feed the summary. This
        // leaves the hidden tail that Trends appends empty here.
        var findings = await db
            .AiFinding
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.Searches > 0 && !x.Hidden)
            .ToListAsync(ct);
        return await TrendSummaryAsync(db, tenant, findings, ct);
    }

    static async Task<AiTrendSummary> TrendSummaryAsync
    (IxvotixDbContext db, long tenant, List<AiFinding> findings, CancellationToken ct) {
        // An empty counts map gives every trend 0 of 0 answers. The five highest scores are kept,
        // and ties go to the lower id.
        var trends = Trends(findings, new Dictionary<long, (int Yes, int All)>(), DateTime.UtcNow)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Id)
            .Take(5)
            .ToList();
        var onboarding = await FirstCheckProgressAsync(db, tenant, ct);
        return new(trends, onboarding);
    }

    internal static async Task<AiFirstCheckProgress> FirstCheckProgressAsync
    (IxvotixDbContext db, long tenant, CancellationToken ct) {
        // The count expressions stay as queries rather than lists, so the return statement below
        // issues four separate database queries.
        var images = db.MediaItem.Where(x => x.IdTenant == tenant && x.MediaType == "Image");
        // A description counts only if its media item is an image of the same tenant.
        var checks = db.MediaItemDescription.Where(x => x.IdTenant == tenant && images.Any(m => m.Id == x.IdMediaItem));
        // The result holds the image total, the descriptions without an OverviewState, the
        // descriptions with one, and whether the tenant's Config row has AiBackground set.
        return new(await images.CountAsync(ct), await checks.CountAsync(x => x.OverviewState == null, ct),
            await checks.CountAsync(x => x.OverviewState != null, ct),
            await db.Config.AsNoTracking().AnyAsync(x => x.Id == tenant && x.AiBackground, ct));
    }

    internal static List<AiFindingTrend> Trends
    (IReadOnlyList<AiFinding> findings, IReadOnlyDictionary<long, (int Yes, int All)> counts, DateTime now) {
        // Position in the ranked order becomes the rank as index + 1, so the first ranked finding
        // is rank 1.
        var ranked = AiFindingTrends.Ranked(findings, now);
        var result = ranked
            .Select
            ((finding, index) => Trend
                (
                    finding,
                    counts.GetValueOrDefault(finding.Id),
                    index + 1,
                    AiFindingTrends.Recent(finding.Id, now),
                    now))
            .ToList();
        // Hidden findings follow with rank 0 and recent false. They are ordered by Position, with
        // a null Position sorting last as int.MaxValue, and then by id.
        result.AddRange
        (findings
                .Where(x => x.Hidden)
                .OrderBy(x => x.Position ?? int.MaxValue)
                .ThenBy(x => x.Id)
                .Select(finding => Trend(finding, counts.GetValueOrDefault(finding.Id), 0, false, now)));
        return result;
    }

    /// <summary>
    /// Top status needs a rank from 1 to TopCount, so rank-0 hidden entries never count as top.
    /// LastUsed is shown only if the finding is recent or has been searched.
    /// </summary>
    static AiFindingTrend Trend(AiFinding finding, (int Yes, int All) counts, int rank, bool recent, DateTime now) =>
        new(finding.Id, AiFindingTrends.Name(finding, "de"), AiFindingTrends.Name(finding, "en"), finding.Question, rank,
            AiFindingTrends.TierName(finding, now), AiFindingTrends.Current(finding, now), finding.Searches,
            recent || finding.Searches > 0 ? finding.LastUsed : null, finding.Pinned, finding.Hidden,
            rank is > 0 and <= AiFindingTrends.TopCount, counts.Yes, counts.All);

    public async Task<AiSearchStatus?> StartAiSearchAsync
    (ClaimsPrincipal principal, long tenant, AiSearchRequest request, CancellationToken ct) {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        if (!access.Read)
            return null;
        // A null query becomes empty after trimming. An empty query or one over 1000 characters
        // returns a Failed status with code "Invalid" and an empty id, and no job is queued.
        var query = request.Query?.Trim() ?? "";
        if (query.Length > 1000 || query.Length == 0)
            return new("", "Failed", "Invalid", 0, 0, [], false);
        // Availability is checked first, so no job is queued while the tenant has no usable AI
        // server.
        var available = await aiServerPool.UsableAsync(db, tenant, ct);
        if (available.Count == 0)
            return new("", "Failed", "AiServerUnavailable", 0, 0, [], false);
        var job = await aiSearchJobQueue.StartAsync(user, tenant, query, request.Language, request.Recheck, ct);
        return await StatusAsync(job, ct);
    }

    public async Task<AiSearchStatus?> AiSearchAsync
    (ClaimsPrincipal principal, long tenant, string id, CancellationToken ct) {
        var job = await SearchForUserAsync(principal, tenant, id, ct);
        return job is null ? null : await StatusAsync(job, ct);
    }

    public async Task<AiSearchStatus?> CancelAiSearchAsync
    (ClaimsPrincipal principal, long tenant, string id, CancellationToken ct) {
        // Ownership is confirmed before stopping. The status is then re-read through
        // AiSearchAsync, which repeats the checks and reloads the job so the result reflects the
        // stop.
        var job = await SearchForUserAsync(principal, tenant, id, ct);
        if (job is null)
            return null;
        await aiSearchJobQueue.StopAsync(job.Id, ct);
        return await AiSearchAsync(principal, tenant, id, ct);
    }

    async Task<AiSearchJob?> SearchForUserAsync
    (ClaimsPrincipal principal, long tenant, string id, CancellationToken ct) {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        // The job must match the user as well as the tenant, so another user's job id yields null
        // just like an unknown id.
        return access.Read
                ? await db
                    .Set<AiSearchJob>()
                    .AsNoTracking()
                    .SingleOrDefaultAsync(job => job.Id == id && job.UserId == user && job.TenantId == tenant, ct)
                : null;
    }

    async Task<AiSearchStatus> StatusAsync(AiSearchJob job, CancellationToken ct) {
        // Hits are keyed by media item id; ToDictionary throws if Matches lists the same id twice.
        var progress = AiSearchQueue.Read(job);
        var hits = progress.Matches.ToDictionary(hit => hit.Id);
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // User answers are merged only when the search is tied to a finding and has produced hits.
        if (progress.FindingId is { } finding && hits.Count > 0) {
            var ids = hits.Keys.ToList();
            var reviewed = await db
                .AiFindingMediaItem
                .AsNoTracking()
                .Where
                (answer => answer.IdAiFinding == finding &&
                    answer.IdTenant == job.TenantId &&
                    answer.Source == "User" &&
                    ids.Contains(answer.IdMediaItem))
                .ToListAsync(ct);
            // A user "yes" replaces the hit with rank -1 and source "User", and a user "no" drops
            // it. For example, with hits 7 and 9, a no on 9 and a yes on 7 leaves only 7, now
            // user-sourced.
            foreach (var answer in reviewed)
                if (answer.Answer)
                    hits[answer.IdMediaItem] = new(-1, answer.IdMediaItem, answer.Reason ?? "", "User", answer.CheckedAt);
                else
                    hits.Remove(answer.IdMediaItem);
        }
        // Rank -1 sorts as int.MaxValue, so user-confirmed items come after ranked hits, newest
        // CheckedAt first. For example, ranks 2, -1, 1 become 1, 2, then the confirmed one.
        var sorted = hits
            .Values
            .OrderBy(x => x.Rank < 0 ? int.MaxValue : x.Rank)
            .ThenByDescending(x => x.CheckedAt)
            .ToList();
        // The ids are passed in sorted order, together with per-id reasons and per-id source and
        // check time, so the match list keeps this ordering.
        var matches = await MatchesAsync
        (db,
            job.TenantId,
            sorted.Select(x => x.Id).ToList(),
            progress.Gps,
            ct,
            sorted.ToDictionary(x => x.Id, x => x.Reason),
            null,
            sorted.ToDictionary(x => x.Id, x => (x.Source, x.CheckedAt)));
        return new(job.Id, progress.State, progress.Code, progress.Checked, progress.Candidates, matches,
                        progress.Gps, progress.Description, progress.FindingId, progress.Known, progress.Derived,
                        progress.Looked, job.CreatedAt);
    }

    public async Task<CaptureDevicesPage?> CaptureDevicesAsync
    (ClaimsPrincipal principal, long tenant, long execution, CancellationToken ct) {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var access = await AccessAsync(db, tenant, user, ct);
        // The execution must belong to this tenant and have type "Work"; otherwise the result is
        // null, the same as having no access.
        if (!access.Read || !await db
                .Execution
                .AnyAsync
                    (x => x.Id == execution && x.IdTenant == tenant && x.ExecutionType == "Work",
                        ct))
            return null;
        var pictures = await ExecutionMediaItemsAsync(db, tenant, execution, ct);
        var apps = await AppMediaItemsAsync
                (db,
                    tenant,
                    pictures,
                    ct);
        var vectors = await semanticIndex
            .GetAsync
                (tenant,
                    ct);
        // Only pictures with at least one of make, model or serial are grouped. Nulls become empty
        // strings in the key, so (null, "X", null) and ("", "X", "") fall into the same device.
        // Devices are then ordered by IxvotixApp and by descending media item count.
        var mediaDevices = pictures
            .Where(x => x is { Make: not null } || x is { Model: not null } || x is { Serial: not null })
            .GroupBy(x => (Make: x.Make ?? "", Model: x.Model ?? "", Serial: x.Serial ?? ""))
            .Select(new CaptureDeviceMapper { apps = apps, vectors = vectors }.CreateCaptureDevice)
            .OrderBy(x => x.IxvotixApp)
            .ThenByDescending(x => x.MediaItems);
        // The last value counts the pictures with no make, model or serial, which the device list
        // leaves out.
        return new(execution,
            access.Create,
            mediaDevices.ToList(),
            pictures.Count(x => x is { Make: null, Model: null, Serial: null }));
    }
}
