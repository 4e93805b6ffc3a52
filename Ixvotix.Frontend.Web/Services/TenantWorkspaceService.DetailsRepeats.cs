/*
 * Builds the per-user views of a tenant workspace: which tenants a signed-in user may pick, the
 * detail record for one media item, a tenant's hardware performance summary and the live state of
 * one activity run. The public methods first resolve the user from the claims principal, then open
 * their own short-lived database context. They pass that context to the private helpers, so every
 * read for one call shares a single no-tracking context. Tenant access is checked through
 * AccessAsync before any tenant data is read, and unreadable or unmanaged tenants yield empty or
 * null results rather than exceptions.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;

using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// Only stores the injected services; no work happens here, so every dependency must already be
    /// usable when a method is called.
    /// </summary>
    public TenantWorkspaceService(IDbContextFactory<IxvotixDbContext> contexts, IxvotixQueries sessions,
        SemanticText semantic, SemanticIndex index, AiServerPool servers, AiSearchService searches,
        AiSearchQueue searchQueue, EngineConnection engine, IDataProtectionProvider protection, ClapText clap)
    {
        this.dbContextFactory = contexts;
        this.queries = sessions;
        this.semanticText = semantic;
        this.semanticIndex = index;
        this.aiServerPool = servers;
        this.aiSearchEngine = searches;
        this.aiSearchJobQueue = searchQueue;
        this.engineConnection = engine;
        this.dataProtection = protection;
        this.clapText = clap;
    }

    /// <summary>
    /// Returns an empty selection when the session is invalid or the NameIdentifier claim is not a
    /// number. Otherwise it returns the readable tenants plus the resolved current tenant and its
    /// access flags.
    /// </summary>
    public async Task<WorkspaceSelection> SelectionAsync(ClaimsPrincipal principal, long? selected, CancellationToken ct = default)
    {
        if (!await queries.IsSessionValidAsync(principal, ct) || !long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out long user))
        {
            return new WorkspaceSelection();
        }

        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);

        List<TenantOption> tenants = await ReadableTenants(db, await AccountRoles.LoadAsync(db, user, ct), ct);

        long? current = selected;
        if (current.HasValue)
        {
            // A requested tenant the user cannot see is treated as if nothing was requested,
            // instead of leaking its existence through an error.
            TenantAccess access = await AccessAsync(db, current.Value, user, ct);
            if (!access.Tenant)
            {
                current = null;
            }
        }

        // Falls back to the first readable tenant, for example selected 7 without access and
        // tenants [3, 5] gives current 3; with no readable tenants current stays null.
        current ??= tenants.FirstOrDefault()?.Tenant;
        // With no current tenant the default TenantAccess is used, so every access flag in the
        // result is false.
        TenantAccess selectedAccess = current.HasValue ? await AccessAsync(db, current.Value, user, ct) : default;
        return new WorkspaceSelection(tenants, current, selectedAccess.Tenant, selectedAccess.Use, selectedAccess.Manage, selectedAccess.IxvotixAdmin);
    }

    /// <summary>
    /// Requires Manage access on the tenant, not just read access, and returns null for unknown
    /// users, items outside the tenant, deleted items or files lacking an aspect ratio or path.
    /// </summary>
    public async Task<MediaItemDetails?> MediaItemDetailsAsync(ClaimsPrincipal principal, long tenant, long picture, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not long user)
        {
            return null;
        }

        await using IxvotixDbContext db = await dbContextFactory.CreateDbContextAsync(ct);
        if (!(await AccessAsync(db, tenant, user, ct)).Manage)
        {
            return null;
        }

        // Tenant ownership is checked through the item's execution, so an item whose execution
        // belongs to another tenant is not found.
        MediaItem? item = await db.MediaItem.AsNoTracking()
            .Where(x => x.Id == picture && x.Status != MediaItem.Status.Deleted
                && x.Execution!.Tenant!.Id == tenant)
            .Include(x => x.File)
                .ThenInclude(x => x!.AspectRatio)
                    .ThenInclude(x => x!.AspectRatioFormat)
                    .ThenInclude(x => x!.MediaTypeList)
            .Include(x => x.MediaContentTagList)
                .ThenInclude(x => x.TagList)
            .Include(x => x.Execution)
                .ThenInclude(x => x!.Request)
            .Include(x => x.Validation)
            .FirstOrDefaultAsync(ct);
        if (item is null)
        {
            return null;
        }

        using JsonDocument? parameters = item.Execution?.Request?.ExecutionParameters is { } value
            ? JsonDocument.Parse(value)
            : null;
        // LabelFilter is read from the request's ExecutionParameters JSON, keeping only string
        // entries; a missing document, missing property or non-array value gives an empty array,
        // and malformed JSON makes JsonDocument.Parse throw.
        string[]? tags = parameters?.RootElement.TryGetProperty("LabelFilter", out JsonElement labelFilter) == true
            && labelFilter.ValueKind == JsonValueKind.Array
                ? labelFilter.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()).ToArray()
                : [];

        // Checked after the JSON is parsed; the using declaration still disposes the document on
        // this early return.
        if (item.File is not { AspectRatio: not null, FilePath: not null })
        {
            return null;
        }

        // Duration is only reported for items whose MediaType is "Video" with a positive duration.
        // The parameter-level AnalyzeVideoOnly is true only when the JSON holds a real boolean
        // true, so a string "true" counts as false. Content tags are sorted before being returned.
        return new(await VideoAsync(db, tenant, item.Id, user, ct),
            await dbContextFactory.ReturnInstanceAsync(tenant, ct),
            item.File.Id, item.Id, item.File.AspectRatio.Width, item.File.AspectRatio.Height,
            item.File.AspectRatio.AspectRatioFormat?.MediaTypeList?.Code,
            item.File.AspectRatio.AspectRatioFormat?.Code,
            item.MediaContentTagList.Select(x => x.TagList!.Value!).Order().ToArray(),
            tags ?? [], item.Execution?.RequestId,
            item.MediaType == "Video" && item.File.Duration is > 0 ? item.File.Duration : null,
            item.AnalyzeVideoOnly,
            parameters?.RootElement.TryGetProperty("AnalyzeVideoOnly", out JsonElement analyzeVideoOnly) == true
                && analyzeVideoOnly.ValueKind is JsonValueKind.True or JsonValueKind.False && analyzeVideoOnly.GetBoolean(),
            item.File.FilePath,
            item.File.FileName, item.File.SizeInMB, item.Validation?.ValidationState, item.Validation?.UpdatedUtc,
            item.Validation?.Remark, item.CreatedUtc);
    }

    /// <summary>
    /// Reads the single SystemState row with Id 1 and reports "offline" when it is absent. It
    /// compares the current hardware with the hardware recorded in the parameters of the tenant's
    /// most recently finished top-level analyze request.
    /// </summary>
    private static async Task<PerformanceSummary> PerformanceAsync(IxvotixDbContext db, long tenant, CancellationToken ct)
    {
        SystemState? state = await db.SystemState.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        PerformanceHardware? hardware = Hardware(state?.Hardware);
        PerformanceSettingsInfo? settings = Settings(state?.Settings);
        // Only analyze requests with no IdExecutionType and at least one ended execution count,
        // ordered by the latest end time among their executions.
        PerformanceHardware? when = Hardware(await db.ExecutionRequest.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.ExecutionType == ExecutionTypes.Analyze && x.IdExecutionType == null
                && x.Execution.Any(run => run.EndTime != null))
            .OrderByDescending(x => x.Execution.Max(run => run.EndTime!.Value))
            .Select(x => x.ExecutionParameters)
            .FirstOrDefaultAsync(ct));
        // The changed flag is false unless both hardware snapshots could be read and Changed
        // reports a difference.
        return new(state?.Status ?? "offline", state?.Amount,
            state?.UpdatedUtc, hardware, settings, when, hardware is not null && when is not null && Changed(when, hardware));
    }

    /// <summary>
    /// Yields playback info only for a non-deleted video item that is not analyze-only, has a
    /// positive duration and an aspect ratio, and is not in the tenant's deleting set.
    /// </summary>
    private async Task<MediaItemVideoInfo?> VideoAsync(IxvotixDbContext db, long tenant, long item, long user, CancellationToken ct)
    {
        MediaItem? media = await db.MediaItem.AsNoTracking()
            .Where(x => x.Id == item && x.IdTenant == tenant)
            .Include(x => x.File)
                .ThenInclude(x => x!.AspectRatio)
                    .ThenInclude(x => x!.AspectRatioFormat)
                    .ThenInclude(x => x!.MediaTypeList)
            .FirstOrDefaultAsync(ct);
        HashSet<long> deleted = await DeletingAsync(db, tenant, ct);
        // The deleting-set lookup runs before this check, so it costs a query even when the item
        // is not a video.
        if (media is not { MediaType: "Video", AnalyzeVideoOnly: false, Status: not MediaItem.Status.Deleted,
                File: { Duration: > 0, AspectRatio: not null } } || deleted.Contains(media.Id))
        {
            return null;
        }
        if (media.File.AspectRatio!.AspectRatioFormat?.MediaTypeList?.Code is not string foundFormat)
        {
            return null;
        }
        // Maps format codes to their video labels, such as "4K" to "X4K" and "FullHD" to "1080p";
        // unknown codes pass through unchanged.
        string format = foundFormat switch
        {
            "FullHD" => "1080p",
            "1.8K" => "1800p",
            "4K" => "X4K",
            "5K" => "X5K",
            "6K" => "X6K",
            "7K" => "X7K",
            "8K" => "X8K",
            _ => foundFormat
        };

        // The file id is protected with a purpose-bound protector, so only a protector created
        // with the same purpose string can unprotect it. The duration is divided by 1000 before it
        // is returned.
        return new MediaItemVideoInfo(await clapText.ReadyAsync(tenant, item, ct), dataProtection.CreateProtector("Ixvotix.MediaItem.Video")
                .Protect(media.File.Id.ToString("D")),
            media.File.Duration / 1000, format);
    }

    /// <summary>
    /// Resolves a run by id within the tenant, first as an execution and, when a job id is given,
    /// falling back to an execution request with that id. Unfinished runs get live progress fields.
    /// </summary>
    private static async Task<ActivityRun?> RunAsync(IxvotixDbContext db, long tenant, long id,
        long? jobId, CancellationToken ct)
    {
        // In the request fallback, start and end times are null, counts are zero, and the run
        // counts as finished once the request is Completed, Failed or Deleted.
        ActivityRun? log = await db.Execution.AsNoTracking().Where(x => x.IdTenant == tenant && x.Id == id)
            .Select(x => new ActivityRun(x.Id, x.IdExecution ?? x.Id, x.Id,
                x.ExecutionType!, x.IdExecutionStatus, x.Title ?? x.ExecutionType, x.ExecutionType == ExecutionTypes.RunProcessor, null,
                x.Status!, x.Display, jobId, x.StartTime, x.EndTime,
                x.EndTime != null, x.CleanedUp,
                x.Skipped, x.Red, x.Yellow, x.Violation, x.Text)).FirstOrDefaultAsync(ct)
            ?? (jobId is not null ? await db.ExecutionRequest.AsNoTracking()
                .Where(x => x.IdTenant == tenant && x.Id == id)
                .Select(x => new ActivityRun(x.Id, x.IdExecution ?? x.Id,
                    x.Id, x.ExecutionType!, x.IdExecutionType, null,
                    x.ExecutionType == ExecutionTypes.RunProcessor, null, x.Status, x.Display, jobId, null, null,
                    x.Status == RequestStatus.Completed || x.Status == RequestStatus.Failed || x.Status == RequestStatus.Deleted, null, 0, 0, 0, 0, null))
                .FirstOrDefaultAsync(ct) : null);
        if (log is null)
        {
            return null;
        }
        // Finished runs are returned as stored, skipping all timing queries.
        if (log.Finished)
        {
            return log;
        }
        DateTime now = DateTime.UtcNow;
        DateTime? request = null;
        if (jobId is null)
        {
            request = await db.ExecutionRequest.AsNoTracking()
                .Where(x => x.Id == log.RequestId)
                .Select(x => (DateTime?)x.CreatedActivity ?? x.UpdatedActivity)
                .FirstOrDefaultAsync(ct);
        }
        DateTime? seen = jobId is null ? await db.ExecutionRequest.AsNoTracking()
            .Where(x => x.Id == log.RequestId)
            .SelectMany(x => x.Execution).Where(x => x.Id == log.Id)
            .Select(x => x.CreatedActivity ?? x.UpdatedActivity)
            .FirstOrDefaultAsync(ct) : null;
        // Sums up to 20 comparable past runs of the same execution type: finished standalone
        // executions by newest start, or non-deleted requests by latest end. RunProcessor runs use
        // 0.
        int average = log.ExecutionType is ExecutionTypes.RunProcessor ? 0
            : jobId is null ? await db.Execution.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdExecutionType == log.IdExecutionType
                && x.RequestId == null && x.EndTime != null && x.UpdatedActivity > 0)
            .OrderByDescending(x => x.StartTime).Take(20).SumAsync(x => x.UpdatedActivity, ct)
            : await db.ExecutionRequest.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdExecutionType == log.IdExecutionType
                && x.ExecutionType != ExecutionTypes.RunProcessor && x.Status != RequestStatus.Deleted
                && x.Execution.Any(run => run.EndTime != null))
            .OrderByDescending(x => x.Execution.Max(run => run.EndTime))
            .Take(20).SumAsync(x => x.Activity, ct);
        // For job runs a Paused request is measured as if Started, and a missing request status as
        // New.
        TimeSpan? active = jobId is null
            ? AiSearchQueue.Active(false, RequestStatus.Started, now,
                seen ?? log.StartTime, log.StartTime, null,
                log.Activity, average)
            : AiSearchQueue.Active(true,
                log.RequestStatus == RequestStatus.Paused ? RequestStatus.Started : log.RequestStatus ?? RequestStatus.New, now,
                seen, log.StartTime ?? request, null, log.Activity, average);
        // A run counts as slow when it is started, processing or paused and AiSearchQueue.Slow
        // agrees, or whenever it is started or processing while its request is Paused.
        bool paused = (log.State is ExecutionStatus.STARTED or "Processing"
                or RequestStatus.Paused && AiSearchQueue.Slow(active, log.Activity, average,
                now - log.StartTime, seen))
            || (log.State is ExecutionStatus.STARTED or "Processing" && log.RequestStatus == RequestStatus.Paused);
        // A run counts as cleaned when flagged so, or when it has ended and no media validation or
        // problem rows still reference it.
        bool cleaned = log.CleanedUp == true
            || log.EndTime is not null && !await db.MediaValidation.AsNoTracking()
            .AnyAsync(x => x.IdExecution == log.Id, ct)
            && !await db.Problem.AsNoTracking()
            .AnyAsync(x => x.IdExecution == log.Id, ct);
        // Only the derived State, Active and Slow values change; every other field stays as
        // loaded.
        return log with
        {
            State = RunState(log.State!, log.EndTime, paused,
                cleaned, log.Activity, log.Failed, log.Cancelled),
            Active = active,
            Slow = paused
        };
    }
}
