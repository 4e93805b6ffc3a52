/*
 * Runs stored AI search jobs from a shared database queue as a hosted background loop.
 * ExecuteAsync wakes on a signal or every two seconds, collects finished tasks and calls
 * ScheduleAsync, which renews this instance's row for its configured slot. While slot 1 still
 * heartbeats, a slot 2 instance does nothing more; otherwise ScheduleAsync purges old finished
 * jobs and starts queued ones, at most four at a time. ProcessAsync takes a per-user named
 * database lock, then RunAsync leases the job row under a fresh attempt id, saves progress
 * snapshots every half second and writes the result through FinishAsync.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
namespace Ixvotix.Frontend.Web.Services;

/// <summary>Distributed executor for stored AI searches.</summary>
internal sealed class SearchCoordinator(IDbContextFactory<IxvotixDbContext> contexts,
    AiSearchService searches, SearchCoordinatorSignal signal, IConfiguration configuration,
    ILogger<SearchCoordinator> logger) : BackgroundService
{
    /// <summary>
    /// A coordinator row or job lease whose LastSeen is older than this counts as abandoned and may
    /// be taken over by another instance.
    /// </summary>
    internal static readonly TimeSpan Stale = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Random per process; it marks which process owns the slot row during this run.
    /// </summary>
    private readonly string instance = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to 1; ExecuteAsync rejects any value other than 1 or 2 before doing any work.
    /// </summary>
    private readonly int slot = configuration.GetValue("SearchCoordinator:Slot", 1);
    private readonly string address = configuration["SearchCoordinator:Address"] ?? "";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (slot is < 1 or > 2) throw new InvalidOperationException("SearchCoordinator:Slot muss 1 oder 2 sein.");
        var running = new Dictionary<string, Task>();
        Exception? fatal = null;
        try
        {
            // Polling remains the recovery path if the wake-up signal is lost.
            while (!stoppingToken.IsCancellationRequested)
            {
                // ToArray copies the pairs so entries can be removed while iterating, and awaiting
                // a completed task passes any exception it ended with to the outer handlers.
                foreach (var done in running.Where(pair => pair.Value.IsCompleted).ToArray())
                {
                    running.Remove(done.Key);
                    await done.Value;
                }
                try { await ScheduleAsync(running, stoppingToken); }
                catch (Exception error) when (error is not OperationCanceledException)
                { logger.LogWarning(error, "Search scheduling failed. Polling will retry."); }
                // Returns after Interval, or sooner when the signal fires, so a lost signal only
                // delays work by two seconds.
                await signal.WaitAsync(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception error) { fatal = error; }

        // Already-acquired work owns its database lease and must be allowed to release it.
        await Task.WhenAll(running.Values);
        try
        {
            // Deleting this instance's slot row lets the slot 2 container start scheduling at once
            // instead of waiting for Stale to pass; no token is passed because stoppingToken is
            // already cancelled here.
            await using var db = await contexts.CreateDbContextAsync();
            await db.Set<CoordinatorNode>().Where(node => node.Slot == slot && node.Instance == instance)
                .ExecuteDeleteAsync();
        }
        catch (DbException error) { logger.LogWarning(error, "The coordinator registration will expire."); }
        // The fatal error is rethrown only after running jobs are drained and the registration row
        // is removed.
        if (fatal is not null) throw fatal;
    }

    private async Task ScheduleAsync(Dictionary<string, Task> running, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        var nodes = db.Set<CoordinatorNode>();
        var now = DateTime.UtcNow;
        var threshold = now - Stale;

        // Takes the slot row if this instance already owns it or its owner is stale, for example
        // one last seen 25 seconds ago against the 20 second threshold.
        int claimed = await nodes.Where(node => node.Slot == slot &&
                (node.Instance == instance || node.LastSeen < threshold))
            .ExecuteUpdateAsync(set => set
                .SetProperty(node => node.LastSeen, now)
                .SetProperty(node => node.Instance, instance)
                .SetProperty(node => node.Address, address), ct);
        // A row is inserted only when the slot has none; if a live instance holds it, nothing is
        // written and scheduling still continues.
        if (claimed == 0 && !await nodes.AnyAsync(node => node.Slot == slot, ct))
        {
            nodes.Add(new CoordinatorNode
            {
                Slot = slot, Instance = instance, LastSeen = now, Address = address
            });
            await db.SaveChangesAsync(ct);
        }

        // The second container must not discover or purge work while the primary
        // container is alive.
        if (slot == 2 && await nodes.AnyAsync(node => node.Slot == 1 &&
            node.LastSeen >= threshold, ct)) return;

        var queue = db.Set<AiSearchJob>();
        // Finished jobs are kept for 30 minutes, then deleted.
        await queue.Where(job => job.FinishedAt != null && job.FinishedAt <
            now.AddMinutes(-30)).ExecuteDeleteAsync(ct);
        int capacity = 4 - running.Count;
        if (capacity <= 0) return;
        // Picks unfinished jobs with no live lease, skips users who already have a leased job, and
        // takes the oldest first with Id as tie-break; with one job running, capacity is 3.
        var candidates = await queue.AsNoTracking().Where(job => job.FinishedAt == null &&
            (job.LastSeen == null || job.LastSeen < threshold) &&
            !queue.Any(active => active.UserId == job.UserId &&
                active.FinishedAt == null && active.LastSeen >= threshold))
            .OrderBy(job => job.CreatedAt).ThenBy(job => job.Id).Take(capacity).ToListAsync(ct);
        // Jobs this process already runs are skipped, since a just-started task may not have
        // written its lease yet.
        foreach (var candidate in candidates)
            if (!running.ContainsKey(candidate.Id))
                running.Add(candidate.Id, ProcessAsync(candidate, ct));
    }

    private async Task ProcessAsync(AiSearchJob request, CancellationToken stoppingToken)
    {
        try
        {
            await using var db = await contexts.CreateDbContextAsync(stoppingToken);
            // The connection stays open so the named lock and its release happen on the same
            // database session.
            await db.Database.OpenConnectionAsync(stoppingToken);
            var connection = db.Database.GetDbConnection();
            // Hashing the database name with the user id gives one lock per user, so one user's
            // jobs never run concurrently across instances; a zero timeout returns false at once
            // if the lock is held.
            string key = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes($"Ixvotix AI search worker {connection.Database}:{request.UserId}")));
            if (!await NamedLock.AcquireAsync(db.Provider, connection, key, TimeSpan.Zero, stoppingToken)) return;
            try { await RunAsync(db, request.Id, stoppingToken); }
            finally { await NamedLock.ReleaseAsync(db.Provider, connection, key); }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception error) { logger.LogWarning(error,
            "AI search {Search} can be retried after its lease expires.", request.Id); }
    }

    private async Task RunAsync(IxvotixDbContext db, string id, CancellationToken stoppingToken)
    {
        var queue = db.Set<AiSearchJob>();
        // The row is read again under the lock because it may have finished since it was picked as
        // a candidate.
        var row = await queue.AsNoTracking().SingleOrDefaultAsync(job => job.Id == id &&
            job.FinishedAt == null, stoppingToken);
        if (row is null) return;
        // The fresh attempt id makes current match only while this attempt holds the lease; after
        // a takeover its updates affect no rows.
        string attempt = Guid.NewGuid().ToString("N");
        var current = queue.Where(job => job.Id == id && job.Attempt == attempt);
        var now = DateTime.UtcNow;
        var threshold = now - Stale;
        // The lease is taken only if exactly one row is still unleased or stale, so two racing
        // instances cannot both run the job.
        if (await queue.Where(job => job.Id == id && job.FinishedAt == null && (job.LastSeen == null ||
            job.LastSeen < threshold)).ExecuteUpdateAsync(set => set
            .SetProperty(job => job.Attempt, attempt).SetProperty(job => job.LastSeen, now),
            stoppingToken) != 1) return;

        var progress = new AiSearchService.Job(row);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var roles = await AccountRoles.LoadAsync(db, row.UserId, stoppingToken);
        bool refused = row.StopRequested || !roles.CanUse(row.TenantId) ||
            !await db.Set<Tenant>().AnyAsync(tenant => tenant.Id == row.TenantId, stoppingToken);
        if (refused)
        {
            // Copies the stored progress so a cancelled result keeps its counters and matches;
            // TryAdd ignores duplicate match ids.
            var refusedProgress = AiSearchQueue.Read(row);
            progress.FindingId = refusedProgress.FindingId;
            progress.Description = refusedProgress.Description;
            progress.Gps = refusedProgress.Gps;
            progress.Checked = refusedProgress.Checked;
            progress.Candidates = refusedProgress.Candidates;
            progress.Known = refusedProgress.Known;
            progress.Derived = refusedProgress.Derived;
            progress.Looked = refusedProgress.Looked;
            foreach (var hit in refusedProgress.Matches) progress.Matches.TryAdd(hit.Id, hit);
            progress.State = "Cancelled";
            await FinishAsync(current, progress, stoppingToken);
            return;
        }
        var work = searches.ExecuteAsync(progress, cancellation.Token);
        try
        {
            // Persist live counters below the command interval so a control-database
            // interruption can be retried without losing the progress display state.
            while (!work.IsCompleted)
            {
                // Wakes when the search completes or after 500 milliseconds, whichever comes
                // first.
                await Task.WhenAny(work, Task.Delay(TimeSpan.FromMilliseconds(500), stoppingToken));
                var stop = await current.Select(job => (bool?)job.StopRequested).SingleOrDefaultAsync(stoppingToken);
                // Null means the row no longer carries this attempt, so writing stops and the
                // finally block cancels the search.
                if (stop is null) return;
                // A stop request or lost access cancels the linked token; the search then ends and
                // its state is still saved by FinishAsync.
                if (stop.Value || !(await AccountRoles.LoadAsync(db, row.UserId, stoppingToken))
                    .CanUse(row.TenantId)) await cancellation.CancelAsync();
                if (!work.IsCompleted)
                {
                    string snapshot = AiSearchQueue.Serialize(progress, true);
                    var heartbeat = DateTime.UtcNow;
                    await current.ExecuteUpdateAsync(set => set
                        .SetProperty(job => job.Snapshot, snapshot)
                        .SetProperty(job => job.LastSeen, heartbeat), stoppingToken);
                }
            }
            await work;
            // On shutdown the job is left unfinished, so its lease expires and another instance
            // can retry it.
            stoppingToken.ThrowIfCancellationRequested();
            await FinishAsync(current, progress, stoppingToken);
        }
        finally { await cancellation.CancelAsync(); await work; }
    }

    private static Task<int> FinishAsync(IQueryable<AiSearchJob> current, AiSearchService.Job progress,
        CancellationToken ct)
    {
        // Writes the final non-live snapshot, sets FinishedAt so the job is no longer a candidate,
        // and clears Query; nothing changes if this attempt lost the lease.
        string result = AiSearchQueue.Serialize(progress, false);
        var now = DateTime.UtcNow;
        return current.ExecuteUpdateAsync(set => set
            .SetProperty(job => job.Snapshot, result)
            .SetProperty(job => job.FinishedAt, now)
            .SetProperty(job => job.LastSeen, now)
            .SetProperty(job => job.Query, ""), ct);
    }
}
