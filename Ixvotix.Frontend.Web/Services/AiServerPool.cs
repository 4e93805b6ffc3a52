using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Tracks embedding capacity, not load: the resource worth protecting is
/// the number of simultaneous inferences a backend can still answer
/// promptly. Each backend receives a semaphore sized from its own
/// MaxConcurrent; no single value is shared by all backends.
/// </summary>
sealed class AiServerPool
{
    static readonly TimeSpan FailurePause = TimeSpan.FromMinutes(1);
    readonly ConcurrentDictionary<long, Slot> slots = new();

    /// <summary>
    /// If MaxConcurrent changes, the slot is replaced. Leases already out still release the old
    /// slot they captured, and the new slot starts with no active count and no failure pause.
    /// </summary>
    Slot SlotOf(AiServer server) => slots.AddOrUpdate(server.Id,
        _ => new(server.MaxConcurrent),
        (_, slot) => slot.Maximum == server.MaxConcurrent
            ? slot
            : new(server.MaxConcurrent));

    /// <summary>
    /// A server that has never been leased has no slot and reports zero.
    /// </summary>
    public int Active(long serverId) => slots.TryGetValue(serverId, out var slot)
        ? Volatile.Read(ref slot.Active)
        : 0;

    /// <summary>
    /// A backend that failed, hung or refused to prepare a query is set
    /// aside for a minute rather than removed from the tenant's list. A
    /// configured backend is the planner's to choose, so the pool does not
    /// silently erase that choice. The pause keeps the user from waiting on
    /// the same unavailable backend within one request, and it is shorter
    /// than the half-hour availability gate so stored image embeddings
    /// remain useful when sorting asks again after a transient outage.
    /// </summary>
    public bool Failed(long serverId)
        => slots.TryGetValue(serverId, out var slot) && slot.FailedUntil > DateTime.UtcNow;

    public void ReportFailure(long serverId)
    {
        // Failures and successes are recorded only for servers that already have a slot. A server
        // that has never been leased cannot be paused.
        if (slots.TryGetValue(serverId, out var slot))
            slot.FailedUntil = DateTime.UtcNow + FailurePause;
    }

    public void ReportSuccess(long serverId)
    {
        if (slots.TryGetValue(serverId, out var slot))
            slot.FailedUntil = default;
    }

    public async Task<List<AiServer>> UsableAsync(
        IxvotixDbContext db, long tenant, CancellationToken ct)
    {
        var servers = await db.AiServer
            .AsNoTracking()
            .Where(x => x.IsEnabled && x.State == "Ready"
                        && x.Interface != "Whisper"
                        && (!x.Tenants.Any() || x.Tenants.Any(t => t.IdTenant == tenant)))
            .OrderBy(x => x.Id)
            .ToListAsync(ct);
        // The pause lives in memory, so it is applied after the query rather than inside it.
        return servers.Where(x => !Failed(x.Id)).ToList();
    }

    /// <summary>
    /// Sequential plans need only one procedure at a time. Taking the
    /// first idle backend, rather than waiting on the oldest selected one,
    /// gives a second caller a second idle backend immediately and keeps
    /// the query-preparation guard out of the critical path.
    /// </summary>
    public async Task<Lease?> TryAcquireIdleAsync(
        IReadOnlyList<AiServer> servers, CancellationToken ct)
    {
        foreach (var server in servers.Where(x => !Failed(x.Id)))
        {
            var slot = SlotOf(server);
            // Skipping busy servers means this method never shares a backend, even one that has
            // spare permits.
            if (Volatile.Read(ref slot.Active) > 0)
                continue;
            // A zero timeout makes this a non-blocking try, so a full gate moves on to the next
            // server.
            if (!await slot.Gate.WaitAsync(0, ct))
                continue;
            Interlocked.Increment(ref slot.Active);
            return new(server, () =>
            {
                Interlocked.Decrement(ref slot.Active);
                slot.Gate.Release();
            });
        }
        return null;
    }

    /// <summary>
    /// Chooses, from the servers still being raced, the one with the lowest
    /// occupancy of its own capacity and takes the first free permit in that
    /// order. A backend that is answering slowly under load looks full and is
    /// passed over, while an equal one that is idle is taken first.
    /// </summary>
    public async Task<Lease?> AcquireAsync(
        IReadOnlyList<AiServer> servers,
        IReadOnlySet<long> excluded,
        CancellationToken ct)
    {
        while (true)
        {
            var ordered = servers
                .Where(x => !excluded.Contains(x.Id) && !Failed(x.Id))
                .Select(x => (Server: x, Slot: SlotOf(x)))
                .OrderBy(x => (double)Volatile.Read(ref x.Slot.Active) / x.Slot.Maximum)
                .ToList();
            if (ordered.Count == 0)
                return null;

            foreach (var (server, slot) in ordered)
            {
                if (!await slot.Gate.WaitAsync(0, ct))
                    continue;

                Interlocked.Increment(ref slot.Active);
                return new(server, () =>
                {
                    Interlocked.Decrement(ref slot.Active);
                    slot.Gate.Release();
                });
            }

            // When every candidate is full, this polls every 150 ms. It stops only on
            // cancellation, on a lease, or when every server is excluded or paused.
            await Task.Delay(150, ct);
        }
    }

    sealed class Slot(int maximum)
    {
        public readonly SemaphoreSlim Gate = new(maximum, maximum);
        public readonly int Maximum = maximum;
        public int Active;
        public DateTime FailedUntil;
    }

    internal sealed class Lease : IDisposable
    {
        readonly Action release;
        int released;

        public Lease(AiServer server, Action release)
        {
            this.release = release;
            Server = server;
        }

        public AiServer Server { get; }

        public void Dispose()
        {
            // Only the first Dispose releases. A second call must not decrement Active or release
            // the semaphore again.
            if (Interlocked.Exchange(ref released, 1) == 0)
                release();
        }
    }
}
