using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

// Durable AI finding search progress. A request saves its initial queued state before replying,
// so reconnecting to that search id can show it even if nobody stayed connected. Starting a search
// stops the user's other unfinished searches and signals the coordinator.
internal sealed class AiSearchQueue(IDbContextFactory<IxvotixDbContext> contexts, SearchCoordinatorSignal signal)
{
    internal sealed record Progress(string State, string? Code, string? Description, long? FindingId,
        int Checked, int Candidates, int Known, int Derived, int Looked, bool Gps, AiSearchService.Hit[] Matches);

    /// <summary>
    /// With no snapshot yet, the row shows its initial state. A stop requested before the first
    /// snapshot shows as Cancelled.
    /// </summary>
    internal static Progress Read(AiSearchJob row) => row.Snapshot is { } snapshot
        ? JsonSerializer.Deserialize<Progress>(snapshot)!
        : new(row.StopRequested ? "Cancelled" : "Understanding", null, null, null, 0, 0, 0, 0, 0, false, []);

    internal static string Serialize(AiSearchService.Job job, bool active = false)
    {
        var state = job.State;
        var code = job.Code;
        // Stopping is a request, not a terminal result, until the worker reports that point.
        if (active && state is "Done" or "Failed" or "Cancelled")
        {
            state = "Checking";
            code = null;
        }
        // The counters are raised with Interlocked by parallel workers, so they are read with
        // Volatile.Read here. The matches are copied into an array.
        return JsonSerializer.Serialize(new Progress(state, code, job.Description, job.FindingId,
            Volatile.Read(ref job.Checked), job.Candidates, Volatile.Read(ref job.Known),
            Volatile.Read(ref job.Derived), Volatile.Read(ref job.Looked), job.Gps, [..job.Matches.Values]));
    }

    // How long a started run has worked: from its start (a request: from its request) to now, or to its
    // last sign of life when that is older than the coordinator's lease.
    internal static TimeSpan? Active(bool request, string? status, DateTime now, DateTime? seen, DateTime? started,
        DateTime? requested, int? activity, int? average)
    {
        // An unstarted run falls back to its request time only when it is a request.
        var from = started ?? (request ? requested : null);
        if (status != "Started" || from is null) return null;
        // When the last sign of life is older than the lease, the time stops there. A negative
        // span, such as from clock skew, reads as zero.
        var until = seen is { } last && now - last > SearchCoordinator.Stale ? last : now;
        return until > from.Value ? until - from.Value : TimeSpan.Zero;
    }

    // A started run that has been going for over a minute is slow without a sign of life for longer than
    // the coordinator's lease, or with less than half the progress that runs of its kind usually make.
    internal static bool Slow(TimeSpan? active, int? activity, int? average, TimeSpan? elapsed, DateTime? seen) =>
        active is not null && (elapsed ?? active) >= TimeSpan.FromMinutes(1)
        && (seen is { } last && DateTime.UtcNow - last > SearchCoordinator.Stale || average is > 0 && (activity ?? 0) < average / 2.0);

    internal async Task<AiSearchJob> StartAsync(long user, long tenant, string query, string language,
        bool recheck, CancellationToken ct)
    {
        // The id is 12 random bytes, giving 24 lowercase hex characters. Any language other than
        // "en" is stored as "de".
        var row = new AiSearchJob
        {
            Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
            UserId = user,
            TenantId = tenant,
            Query = query,
            Language = language == "en" ? "en" : "de",
            Recheck = recheck,
            CreatedAt = DateTime.UtcNow
        };
        await using var db = await contexts.CreateDbContextAsync(ct);
            // Hold the final check and the write across queue providers.
        await db.Database.OpenConnectionAsync(ct);
        var connection = db.Database.GetDbConnection();
        // Hashing gives every user in a database one lock name of a fixed 64-character length.
        var key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8
            .GetBytes($"Ixvotix AI search {connection.Database}:{user}")));
        // Waits up to 5 seconds for another start by the same user, then gives up.
        if (!await NamedLock.AcquireAsync(db.Provider, connection, key, TimeSpan.FromSeconds(5), ct))
            throw new InvalidOperationException("A search request for this user is being saved.");
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            // The user's unfinished searches are stopped before the new row is added, so the new
            // row is not stopped itself. Both steps commit together.
            await db.Set<AiSearchJob>().Where(x => x.UserId == user && x.FinishedAt == null)
                .ExecuteUpdateAsync(set => set.SetProperty(x => x.StopRequested, true), ct);
            db.Add(row);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        finally { await NamedLock.ReleaseAsync(db.Provider, connection, key); }
        // The coordinator is signalled only after the commit, so it can see the row.
        await signal.NotifyAsync();
        return row;
    }

    internal async Task StopAsync(string id, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        // Finished rows and unknown ids are left unchanged, but the coordinator is signalled
        // anyway.
        await db.Set<AiSearchJob>().Where(x => x.Id == id && x.FinishedAt == null)
            .ExecuteUpdateAsync(set => set.SetProperty(x => x.StopRequested, true), ct);
        await signal.NotifyAsync();
    }
}
