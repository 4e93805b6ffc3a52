using System.Collections.Concurrent;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Pauses logins after repeated failures for an e-mail, so the sign-in cannot be
/// brute-forced. Deliberately not a per-source throttle: the failing addresses are
/// arbitrary and cannot be trusted, and a pause is tighter than a request counter.
/// </summary>
internal sealed class LoginGuard
{
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);
    public const int MaximumFailures = 10;
    private const int MaximumEntries = 10000;
    private TimeProvider clock;

    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);

    public LoginGuard(TimeProvider clock)
    {
        this.clock = clock;
    }

    public bool IsLocked(string username) =>
        entries.TryGetValue(Key(username), out var entry) && entry.LockedUntil > clock.GetUtcNow();

    /// <summary>Counts a failure and reports whether the account just reached the limit.</summary>
    public bool Failed(string username)
    {
        var now = clock.GetUtcNow();

        // Bounded: anyone may submit the form, so an unbounded map would let a botnet grow it one address at a time.
        if (entries.Count >= MaximumEntries)
        {
            Prune(now);
        }

        var key = Key(username);

        // A window older than LockTime restarts at 1, so 9 failures followed by one 15 minutes
        // later count as 1, not 10.
        var entry = entries.AddOrUpdate(key,
            _ => new(1, now, DateTimeOffset.MinValue),
            (_, old) => old.Since + LockTime <= now ? new(1, now, DateTimeOffset.MinValue) : old with { Count = old.Count + 1 });

        if (entry.Count < MaximumFailures)
        {
            return false;
        }

        // The tenth failure swaps the count for a lock until now + 15 minutes; Since moves to now,
        // so the first failure after the lock starts a fresh window.
        entries[key] = new(0, now, now + LockTime);

        return true;
    }

    /// <summary>
    /// A success drops the entry, clearing both the count and any lock.
    /// </summary>
    public void Succeeded(string username) => entries.TryRemove(Key(username), out _);

    private void Prune(DateTimeOffset now)
    {
        foreach (var (key, entry) in entries)
        {
            // Active locks and recent entries with 5 or more failures survive, so the map can stay
            // above the limit after pruning.
            if (entry.LockedUntil <= now && (entry.Since + LockTime <= now || entry.Count < 5))
            {
                entries.TryRemove(key, out _);
            }
        }
    }

    // Trailing spaces must not reset the counter — "alice " and "alice" are one account, but two map keys.
    private static string Key(string username) => username.Trim();

    private sealed record Entry(int Count, DateTimeOffset Since, DateTimeOffset LockedUntil);
}
