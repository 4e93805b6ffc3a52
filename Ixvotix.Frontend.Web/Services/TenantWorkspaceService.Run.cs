/*
 * Builds a read-only snapshot of one execution run for a tenant. It loads the run first and
 * returns null if no row matches. Otherwise it builds several database queries from one tenant-
 * and run-scoped job query: per-status counts, the top jobs, the optional selected job and, for
 * shared runs, per-engine counts. Engine names are loaded once into a dictionary that the local
 * resolver reads in memory. The selected job must be resolved before its log is read, and the
 * status counts feed both RunState and the returned totals.
 */
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    // Builds the complete run snapshot in one pass.
    // The arguments stay explicit so the caller can reuse one shared
    // overview view and one selected-job detail address without special cases.
    public async Task<ActivityRun> RunAsync(IxvotixDbContext db, long tenant, long id, long? jobId, CancellationToken ct)
    {
        var run = await db.Execution.AsNoTracking().SingleOrDefaultAsync(x => x.IdTenant == tenant && x.Id == id, ct);
        // A run belonging to another tenant also yields null, because the query matches on both
        // tenant and id.
        if (run == null) return null;

        // Keep all overview order calculations in the database.
        // Live jobs (status 1 to 3) come first, then the most recently changed.
        var jobs = db.Job.AsNoTracking().Where(x => x.IdTenant == tenant && x.IdExecution == id);
        // One grouped query gives the per-status counts that every total below is summed from, so
        // jobs are not counted again per status.
        var groups = await jobs.GroupBy(x => x.Status).Select(group => new { Status = group.Key, Count = group.Count() }).ToListAsync(ct);
        var engines = await db.ExecutionEngine.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // A null engine id, or an id missing from the dictionary, resolves to a null name.
        string ResolveEngineName(long? engineId) => engineId == null ? null : engines.GetValueOrDefault(engineId.Value);

        // Descending on the boolean puts live jobs first: a status 2 job changed an hour ago ranks
        // above a status 4 job changed a minute ago, and Id breaks ties in LastChangeTime.
        var top = await jobs.OrderByDescending(x => x.Status > 0 && x.Status < 4).ThenByDescending(x => x.LastChangeTime).ThenByDescending(x => x.Id)
            .Take(80).Select(x => new { x.Id, x.SubjectLocation, x.Status, x.LastChangeTime, x.IdExecutionEngine }).ToListAsync(ct);

        var jobItems = top.Select(x => new ActivityJob(x.Id, x.SubjectLocation, x.Status, x.LastChangeTime,
            ResolveEngineName(x.IdExecutionEngine))).ToList();

        var messages = await db.ExecutionLog.Where(x => x.IdExecution == id)
            .OrderByDescending(x => x.Id).Take(100).Select(x => new ActivityMessage(x.Id, x.CreationDate, x.Message, x.MessageData)).ToListAsync(ct);

        // Selected job details are optional inspector content.
        // All lists are still page-size limited.
        ActivityJob selected = null;
        if (jobId is { } selectedId)
        {
            // Reusing the scoped jobs query means a jobId from another run or tenant leaves
            // selected null, and details stays empty.
            var row = await jobs.Where(x => x.Id == selectedId).Select(x => new { x.Id, x.SubjectLocation, x.Status, x.LastChangeTime, x.IdExecutionEngine }).SingleOrDefaultAsync(ct);
            if (row != null) selected = new ActivityJob(row.Id, row.SubjectLocation, row.Status, row.LastChangeTime, ResolveEngineName(row.IdExecutionEngine));
        }

        var details = selected == null ? new List<ActivityMessage>() : await db.JobLog.Where(x => x.IdJob == selected.Id)
            .OrderByDescending(x => x.Id).Take(100).Select(x => new ActivityMessage(x.Id, x.CreationDate, x.Message, x.MessageData)).ToListAsync(ct);

        var engineName = run.IdExecutionEngine is { } runEngineId ? engines.GetValueOrDefault(runEngineId) : null;

        // Shared runs also list their participants, the coordinator first,
        // together with the finished and failed job counts per engine.
        ActivityParticipant[] participants = null;
        if (run.Shared)
        {
            // Null engine ids are filtered out first, so the Value in the dictionary key never
            // reads a null key. Statuses 4 and 8 both count as done.
            var engineRows = await jobs.Where(x => x.IdExecutionEngine != null)
                .GroupBy(x => x.IdExecutionEngine)
                .Select(group => new
                {
                    Engine = group.Key,
                    Done = group.Count(x => x.Status == 4 || x.Status == 8),
                    Failed = group.Count(x => x.Status == 5)
                }).ToDictionaryAsync(x => x.Engine.Value, ct);

            var engineItems = await db.ExecutionParticipant.AsNoTracking()
                .Where(x => x.IdExecution == id && x.IdTenant == tenant)
                .OrderBy(x => x.Role != "Coordinator").ThenBy(x => x.Id)
                .ToListAsync(ct);

            participants = engineItems.Select(x =>
            {
                // When no aggregated row exists for the engine, counts stays null and the
                // participant's stored JobsDone and JobsFailed are used instead.
                engineRows.TryGetValue(x.IdExecutionEngine ?? 0, out var counts);
                return new ActivityParticipant(ResolveEngineName(x.IdExecutionEngine) ?? "–", x.Role, x.State, counts?.Done ?? x.JobsDone, counts?.Failed ?? x.JobsFailed);
            }).ToArray();
        }

        // Only the originating request decides cancellation, and only when its status is exactly
        // "Cancelled".
        var cancelled = await db.ExecutionRequest.AnyAsync(x => x.Id == run.IdExecutionRequest && x.Status == "Cancelled", ct);
        var state = RunState(run.RecoveryState, run.EndTime, run.IsPaused, run.CleanupComplete, groups.Sum(x => x.Count), groups.Where(x => x.Status == 5).Sum(x => x.Count), cancelled);
        // The arguments are the total count, statuses 1 to 3, status 4 and status 5, then the
        // status 8 count after the lists.
        return new ActivityRun(run.Id, state, run.StartTime, run.EndTime, groups.Sum(x => x.Count),
            groups.Where(x => x.Status is > 0 and < 4).Sum(x => x.Count), groups.Where(x => x.Status == 4).Sum(x => x.Count), groups.Where(x => x.Status == 5).Sum(x => x.Count), messages, jobItems, selected, details,
            groups.Where(x => x.Status == 8).Sum(x => x.Count), engineName, participants);
    }
}
