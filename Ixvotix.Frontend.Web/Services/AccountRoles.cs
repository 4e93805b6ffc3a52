using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// The signed-in user as seen by routes and pages: whether they hold the Ixvotix Admin role and which
/// tenants they belong to, in what role. Read from the database and cached briefly per user.
/// </summary>
internal sealed record AccountRoles(
    long User,
    bool IsIxvotixAdmin,
    IReadOnlyDictionary<long, string> Tenants,
    bool TwoFactorSetupRequired = false)
{
    /// <summary>Nothing — not signed in.</summary>
    public static readonly AccountRoles None = new(0, false, new Dictionary<long, string>());

    /// <summary>The Ixvotix administrator role.</summary>
    public const string IxvotixAdmin = "IxvotixAdmin";

    /// <summary>The user's role in a tenant, or null when none.</summary>
    public string RoleIn(long tenant) => IsIxvotixAdmin ? IxvotixAdmin : Tenants.GetValueOrDefault(tenant);

    /// <summary>Whether the caller may use the tenant at all. Ixvotix Admin by default.</summary>
    public bool CanUse(long tenant) => IsIxvotixAdmin || Tenants.ContainsKey(tenant);

    /// <summary>Whether the caller may work on the tenant — any role but Viewer. Ixvotix Admin by default.</summary>
    public bool CanWork(long tenant)
        => IsIxvotixAdmin
            || Tenants.GetValueOrDefault(tenant) is { } role && role != "Viewer";

    /// <summary>Whether they manage the people and settings of the tenant. Ixvotix Admin by default.</summary>
    public bool CanManage(long tenant) => IsIxvotixAdmin || Tenants.GetValueOrDefault(tenant) == "TenantAdmin";

    /// <summary>Manages at least one tenant.</summary>
    public bool ManagesAnyTenant => IsIxvotixAdmin || Tenants.Values.Contains("TenantAdmin");

    /// <summary>
    /// Changes made without calling Forget show up at most this long after they happen.
    /// </summary>
    private static readonly TimeSpan CacheTime = TimeSpan.FromSeconds(5);
    private static readonly ConcurrentDictionary<long, (AccountRoles Roles, DateTime Expires)> Cache = new();

    /// <summary>The caller's roles and TOTP state. Both change rarely, so a short cache saves repeated
    /// reads. <see cref="Forget"/> drops an entry the moment the account changes.</summary>
    public static async Task<AccountRoles> LoadAsync(IxvotixDbContext db, long user, CancellationToken ct)
    {
        // An expired entry is not removed here; the next read overwrites it.
        if (Cache.TryGetValue(user, out var cached) && cached.Expires > DateTime.UtcNow)
            return cached.Roles;

        var roles = await ReadAsync(db, user, ct);
        // Every result is cached, None for an unknown user and the setup-required state included,
        // so each lasts up to five seconds unless forgotten.
        Cache[user] = (roles, DateTime.UtcNow.Add(CacheTime));
        return roles;
    }

    /// <summary>Forgets cached roles after a change to the account, TOTP state included, so the change
    /// takes effect right away. No argument clears everything — for changes affecting several users at
    /// once.</summary>
    public static void Forget(long? user = null)
    {
        if (user is { } id)
        {
            Cache.TryRemove(id, out _);
            return;
        }
        // A null argument clears every user's entry.
        Cache.Clear();
    }

    private static async Task<AccountRoles> ReadAsync(IxvotixDbContext db, long user, CancellationToken ct)
    {
        var account = await db.User
            .AsNoTracking()
            .Where(x => x.Id == user)
            .Select(x => new
            {
                x.IsIxvotixAdmin,
                TwoFactor = x.TotpEnabledTime != null
            })
            .SingleOrDefaultAsync(ct);
        // An unknown or deleted user reads as not signed in.
        if (account is null)
            return None;

        // Without TOTP where it is required, the user gets no admin flag and no tenants, so every
        // check fails until setup is done; only the setup flag is set.
        if (!account.TwoFactor && await TwoFactorService.RequiredAsync(db, account.IsIxvotixAdmin, user, ct))
            return new AccountRoles(user, false, new Dictionary<long, string>(), true);

        var rows = await db.TenantRole
            .AsNoTracking()
            .Where(x => x.IdUser == user)
            .Select(x => new { x.IdTenant, x.Role })
            .ToListAsync(ct);
        // ToDictionary throws if the same tenant appears in two rows for this user.
        return new AccountRoles(user, account.IsIxvotixAdmin, rows.ToDictionary(x => x.IdTenant, x => x.Role));
    }
}
