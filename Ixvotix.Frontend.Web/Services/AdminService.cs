/*
 * Backs the administration workspace: execution schedules, backup and mail settings, invitations,
 * and expiring share links to an event's images. Every signed-in call goes through OpenAsync,
 * which checks the session, reads the numeric user id and roles, and hands back a fresh database
 * context. The caller disposes that context in a finally block. Most calls then require CanManage
 * for the tenant or IsIxvotixAdmin. Invitation and share links carry a random token that is
 * returned once, while only its SHA-256 hash is stored and later matched. Anonymous share reads go
 * through ShareAsync, which turns a valid token into a tenant and event pair that the other share
 * methods re-check.
 */
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

internal sealed class AdminService
{
    /// <summary>
    /// Upper bound for a share link's lifetime; CreateShareLinkAsync compares the requested day
    /// count against it, so 90 passes and 91 is rejected.
    /// </summary>
    private static readonly TimeSpan MaxLinkLifetime = TimeSpan.FromDays(90);

    /// <summary>
    /// Each method creates its own short-lived context from this factory instead of sharing one, so
    /// a context never outlives a single call.
    /// </summary>
    private readonly IDbContextFactory<IxvotixDbContext> contexts;
    /// <summary>
    /// Used for session checks: OpenAsync uses it before any role lookup, and the invitation
    /// methods use it to learn whether the caller is signed in.
    /// </summary>
    private readonly IxvotixQueries sessions;
    /// <summary>
    /// Hashes the password of an account created by accepting an invitation.
    /// </summary>
    private readonly IPasswordHasher<User> hasher;

    public AdminService(
        IDbContextFactory<IxvotixDbContext> contexts,
        IxvotixQueries sessions,
        IPasswordHasher<User> hasher)
    {
        this.contexts = contexts;
        this.sessions = sessions;
        this.hasher = hasher;
    }

    /// <summary>
    /// Returns null when the session is not valid or the NameIdentifier claim is missing or not a
    /// long. Otherwise it returns the user id, the roles loaded for that user, and an open context.
    /// The caller owns that context and must dispose it, which every caller here does in a finally
    /// block.
    /// </summary>
    private async Task<(long UserId, AccountRoles Roles, IxvotixDbContext Db)?> OpenAsync(
        ClaimsPrincipal? principal,
        CancellationToken ct)
    {
        if (!await this.sessions.IsSessionValidAsync(principal, ct)
            || !long.TryParse(principal?.FindFirstValue(ClaimTypes.NameIdentifier), out var user))
        {
            return null;
        }

        // The context is created only after both checks pass, so a rejected caller never opens a
        // database connection.
        var db = await this.contexts.CreateDbContextAsync(ct);
        return (user, await AccountRoles.LoadAsync(db, user, ct), db);
    }

    // The token is shown once and only its hash is kept. A plain SHA-256 lookup
    // stays an indexed equality search - a slow password hash here would force a
    // table scan.
    internal static (string Token, byte[] Hash) NewToken()
    {
        // Base64url, so the token fits a query string without escaping and keeps
        // its full 256 bits.
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The hash is taken over the encoded text, not the raw bytes, so Hash can recompute it
        // from whatever string a client later presents.
        return (token, Hash(token));
    }

    /// <summary>
    /// ASCII is enough because ValidToken admits only letters, digits, '-' and '_', so no character
    /// is lost before hashing; the resulting 32 bytes are compared for equality against the stored
    /// TokenHash.
    /// </summary>
    internal static byte[] Hash(string token) =>
        SHA256.HashData(Encoding.ASCII.GetBytes(token));

    /// <summary>
    /// Example: 32 random bytes give 44 standard Base64 characters ending in one '='. Trimming the
    /// padding and swapping '+' and '/' for '-' and '_' leaves 43 URL-safe characters.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Forty-three is exactly the length Base64Url produces for 32 bytes. A wrong length or any
    /// other character is rejected before the database is touched, and a null token fails the
    /// property pattern as well.
    /// </summary>
    private static bool ValidToken(string token) =>
        token is { Length: 43 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public async Task<SchedulePage?> SchedulesAsync(
        ClaimsPrincipal? principal,
        long tenant,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        // A null result does not match the deconstruction pattern, so an unauthenticated caller
        // lands here; otherwise roles and db are bound for the rest of the method.
        if (open is not var (_, roles, db))
        {
            return null;
        }

        try
        {
            // The role check runs inside the try so that the context is disposed on this early
            // return too.
            if (!roles.CanManage(tenant))
            {
                return null;
            }

            var engines = await EngineService.OptionsAsync(db, tenant, ct);
            // Maps engine id to name so each schedule row can show its engine. An id not among the
            // tenant's options gets a null name via GetValueOrDefault.
            var names = engines.ToDictionary(x => x.Id, x => x.Name);
            // Sorted by time of day and then by id, so two schedules at the same time keep a
            // stable order.
            var rows = await db.ExecutionSchedule
                .AsNoTracking()
                .Where(x => x.IdTenant == tenant)
                .OrderBy(x => x.Time)
                .ThenBy(x => x.Id)
                .ToListAsync(ct);

            // The time is formatted as HH:mm with the invariant culture, the same form
            // SaveScheduleAsync parses, so a listed value can be sent back unchanged.
            var items = rows.Select(x => new ScheduleItem(
                    x.Id,
                    x.ExecutionType,
                    x.Time.ToString("HH:mm", CultureInfo.InvariantCulture),
                    x.Weekdays,
                    x.IsEnabled,
                    x.IdExecutionEngine,
                    x.IdExecutionEngine is { } engine ? names.GetValueOrDefault(engine) : null))
                .ToList();

            return new SchedulePage(items, engines);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<WorkspaceAction> SaveScheduleAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long? id,
        ScheduleInput input,
        CancellationToken ct)
    {
        // The values are validated here rather than trusted.
        if (!SchedulePage.Types.Contains(input.Type)
            || input.Weekdays is < 1 or > 127
            || !TimeOnly.TryParseExact(input.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            return new WorkspaceAction("Invalid");
        }

        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return new WorkspaceAction("Forbidden");
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return new WorkspaceAction("Forbidden");
            }

            // An engine is optional, but when one is given it must be among the options
            // EngineService lists for this tenant; otherwise the save is refused as "Invalid".
            if (input.EngineId is { } engine)
            {
                var engines = await EngineService.OptionsAsync(db, tenant, ct);
                if (engines.All(x => x.Id != engine))
                {
                    return new WorkspaceAction("Invalid");
                }
            }

            // With an id, the row is loaded only if it also belongs to this tenant. A schedule of
            // another tenant therefore comes back null and is reported as "Invalid". Without an
            // id, a new tracked row is added and filled in below.
            var schedule = id is { } key
                ? await db.ExecutionSchedule.SingleOrDefaultAsync(
                    x => x.Id == key && x.IdTenant == tenant,
                    ct)
                : db.ExecutionSchedule.Add(new ExecutionSchedule
                {
                    IdTenant = tenant,
                    IdUser = open.Value.UserId,
                    CreationDate = DateTime.UtcNow,
                }).Entity;

            if (schedule is null)
            {
                return new WorkspaceAction("Invalid");
            }

            schedule.ExecutionType = input.Type;
            schedule.Time = time;
            schedule.Weekdays = (byte)input.Weekdays;
            schedule.IsEnabled = input.Enabled;
            schedule.IdExecutionEngine = input.EngineId;
            // The user id is written on every save, so the row records the last editor as well as
            // the creator of a new row.
            schedule.IdUser = open.Value.UserId;

            await db.SaveChangesAsync(ct);
            // For a new row the Id is known only after SaveChangesAsync has assigned it, so it is
            // read afterwards and returned to the client.
            return new WorkspaceAction("Saved", schedule.Id);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<WorkspaceAction> DeleteScheduleAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long id,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return new WorkspaceAction("Forbidden");
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return new WorkspaceAction("Forbidden");
            }

            // ExecuteDeleteAsync issues the delete directly without loading the row. An id that is
            // unknown or belongs to another tenant deletes nothing and still answers "Saved".
            await db.ExecutionSchedule
                .Where(x => x.Id == id && x.IdTenant == tenant)
                .ExecuteDeleteAsync(ct);

            return new WorkspaceAction("Saved");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    // The backup section spans `Backup.*`, the mail rows `Mail.*`.
    private static async Task<Dictionary<string, string>> SettingsAsync(
        IxvotixDbContext db,
        CancellationToken ct) =>
        await db.SystemSetting
            .AsNoTracking()
            .Where(x => x.Name.StartsWith("Backup.") || x.Name.StartsWith("Mail."))
            .ToDictionaryAsync(x => x.Name, x => x.Value, ct);

    /// <summary>
    /// Updates the tracked row if the name is already in rows, otherwise adds a new SystemSetting.
    /// The new entity is recorded in rows as well, so a second Set for the same name in one pass
    /// changes that entity instead of adding a duplicate.
    /// </summary>
    private static void Set(IxvotixDbContext db, Dictionary<string, SystemSetting> rows, string name, string value)
    {
        if (rows.TryGetValue(name, out var row))
        {
            row.Value = value;
            return;
        }

        rows[name] = db.SystemSetting.Add(new SystemSetting { Name = name, Value = value }).Entity;
    }

    public async Task<SystemSettingsPage?> SystemAsync(
        ClaimsPrincipal? principal,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return null;
        }

        try
        {
            // System settings are not tenant-scoped, so this checks the global admin flag rather
            // than CanManage.
            if (!roles.IsIxvotixAdmin)
            {
                return null;
            }

            var values = await SettingsAsync(db, ct);
            // The fallback applies only when a name is absent; a stored empty string is returned
            // as it is.
            string setting(string name, string fallback = "") => values.GetValueOrDefault(name) ?? fallback;

            // Example: a missing Backup.Keep falls back to "14". A stored empty or non-numeric
            // value fails int.TryParse, and the ternary supplies 14 as well. Backup.Enabled counts
            // as on only when it is exactly "1".
            var backup = new BackupSettings(
                setting("Backup.Enabled") == "1",
                setting("Backup.Time", "02:30"),
                setting("Backup.Folder"),
                int.TryParse(setting("Backup.Keep", "14"), out var keep) ? keep : 14,
                setting("Backup.Engine"));

            // The stored password is never sent to the page. Its slot is null, and the following
            // flag only tells whether a non-empty one exists.
            var mail = new MailSettings(
                setting("Mail.Enabled") == "1",
                setting("Mail.Host"),
                int.TryParse(setting("Mail.Port", "587"), out var port) ? port : 587,
                setting("Mail.Security", "StartTls"),
                setting("Mail.Username"),
                null,
                !string.IsNullOrEmpty(setting("Mail.Password")),
                setting("Mail.From"));

            var engines = await db.ExecutionEngine.AsNoTracking()
                .OrderBy(x => x.Name)
                .Select(x => x.Name)
                .ToListAsync(ct);

            // The last backup run, its result and the mail test result come straight from the map
            // and are null when never written.
            return new SystemSettingsPage(
                backup, mail, engines,
                values.GetValueOrDefault("Backup.LastRun"),
                values.GetValueOrDefault("Backup.LastResult"),
                values.GetValueOrDefault("Mail.TestResult"),
                null,
                null,
                null);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<WorkspaceAction> SaveSystemAsync(
        ClaimsPrincipal? principal,
        BackupSettings backup,
        MailSettings mail,
        CancellationToken ct)
    {
        var folder = backup.Folder?.Trim() ?? "";
        // All validation happens before OpenAsync. Keep must be 1 to 365, the port 1 to 65535, and
        // Security one of the three listed names. The trimmed folder is at most 900 characters
        // with no control characters, and it is required when backup is enabled. Host and From are
        // checked only when mail is enabled; From must then parse as a mail address.
        if (!TimeOnly.TryParseExact(backup.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            || backup.Keep is < 1 or > 365
            || folder.Length > 900
            || folder.Any(char.IsControl)
            || (backup.Enabled && folder.Length == 0)
            || mail.Port is < 1 or > 65535
            || mail.Security is not ("StartTls" or "Tls" or "None")
            || (mail.Host?.Length ?? 0) > 200
            || (mail.Username?.Length ?? 0) > 200
            || (mail.Password?.Length ?? 0) > 500
            || (mail.Enabled && (string.IsNullOrWhiteSpace(mail.Host) || !MailAddress.TryCreate(mail.From?.Trim(), out _))))
        {
            return new WorkspaceAction("Invalid");
        }

        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return new WorkspaceAction("Forbidden");
        }

        try
        {
            if (!roles.IsIxvotixAdmin)
            {
                return new WorkspaceAction("Forbidden");
            }

            // Loaded with tracking, unlike SettingsAsync, because Set changes these entities and
            // SaveChangesAsync writes them back in one batch.
            var rows = await db.SystemSetting
                .Where(x => x.Name.StartsWith("Backup.") || x.Name.StartsWith("Mail."))
                .ToDictionaryAsync(x => x.Name, ct);

            Set(db, rows, "Backup.Enabled", backup.Enabled ? "1" : "0");
            Set(db, rows, "Backup.Time", backup.Time);
            Set(db, rows, "Backup.Folder", folder);
            Set(db, rows, "Backup.Keep", backup.Keep.ToString(CultureInfo.InvariantCulture));
            // Values are stored trimmed and empty strings stand in for null, so SystemAsync's
            // fallbacks apply only to names never saved at all.
            Set(db, rows, "Backup.Engine", backup.Engine?.Trim() ?? "");
            Set(db, rows, "Mail.Enabled", mail.Enabled ? "1" : "0");
            Set(db, rows, "Mail.Host", mail.Host?.Trim() ?? "");
            Set(db, rows, "Mail.Port", mail.Port.ToString(CultureInfo.InvariantCulture));
            Set(db, rows, "Mail.Security", mail.Security);
            Set(db, rows, "Mail.Username", mail.Username?.Trim() ?? "");
            Set(db, rows, "Mail.From", mail.From?.Trim() ?? "");

            // Only replaced when entered; the grid never sends a value back.
            if (!string.IsNullOrEmpty(mail.Password))
            {
                Set(db, rows, "Mail.Password", mail.Password);
            }

            await db.SaveChangesAsync(ct);
            return new WorkspaceAction("Saved");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<WorkspaceAction> RequestTestMailAsync(
        ClaimsPrincipal? principal,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (userId, roles, db))
        {
            return new WorkspaceAction("Forbidden");
        }

        try
        {
            if (!roles.IsIxvotixAdmin)
            {
                return new WorkspaceAction("Forbidden");
            }

            // SingleAsync throws if the signed-in user's row no longer exists; an account without
            // an email gets "NoOwnEmail" instead.
            var address = await db.User.Where(x => x.Id == userId).Select(x => x.Email).SingleAsync(ct);
            if (string.IsNullOrWhiteSpace(address))
            {
                return new WorkspaceAction("NoOwnEmail");
            }

            var rows = await db.SystemSetting
                .Where(x => x.Name == "Mail.TestRequest" || x.Name == "Mail.TestResult")
                .ToDictionaryAsync(x => x.Name, ct);

            // The request stores the admin's own address as the recipient. Clearing
            // Mail.TestResult means SystemAsync shows no earlier result until a new one is
            // written.
            Set(db, rows, "Mail.TestRequest", address);
            Set(db, rows, "Mail.TestResult", null);

            await db.SaveChangesAsync(ct);
            return new WorkspaceAction("MailTestRequested");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<InvitationItem>?> InvitationsAsync(
        ClaimsPrincipal? principal,
        long tenant,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return null;
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return null;
            }

            var now = DateTime.UtcNow;

            // Only open invitations are listed: unused and not yet expired. A revoked one drops
            // out because RevokeInvitationAsync moves ExpiresAt to the present.
            return await db.Invitation
                .AsNoTracking()
                .Where(x => x.IdTenant == tenant && x.UsedAt == null && x.ExpiresAt > now)
                .OrderByDescending(x => x.CreationDate)
                .Select(x => new InvitationItem(
                    x.Id,
                    x.Role,
                    x.CreationDate,
                    x.ExpiresAt,
                    db.User
                        .Where(u => u.Id == x.IdCreatedBy)
                        .Select(u => u.Username)
                        .FirstOrDefault()))
                .ToListAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<LinkCreated> CreateInvitationAsync(
        ClaimsPrincipal? principal,
        long tenant,
        string role,
        int days,
        CancellationToken ct)
    {
        // The role must be one of Roles.TenantRoles and the lifetime 1 to 30 days; both are
        // checked before any database work.
        if (!Roles.TenantRoles.Contains(role) || days is < 1 or > 30)
        {
            return new LinkCreated("Invalid");
        }

        var open = await this.OpenAsync(principal, ct);
        if (open is not var (userId, roles, db))
        {
            return new LinkCreated("Forbidden");
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return new LinkCreated("Forbidden");
            }

            // Only the hash is persisted; a lost token cannot be recovered, only replaced by
            // creating a new invitation.
            var (token, hash) = NewToken();
            db.Invitation.Add(new Invitation
            {
                IdTenant = tenant,
                Role = role,
                TokenHash = hash,
                IdCreatedBy = userId,
                CreationDate = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddDays(days),
            });
            await db.SaveChangesAsync(ct);

            // The only chance to hand the link over - it is not stored anywhere.
            return new LinkCreated("Saved", token);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<WorkspaceAction> RevokeInvitationAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long id,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return new WorkspaceAction("Forbidden");
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return new WorkspaceAction("Forbidden");
            }

            // Revoking only moves ExpiresAt to now, so the "ExpiresAt > now" filters no longer
            // find the invitation. A used invitation is left untouched, and an unknown id still
            // answers "Saved".
            await db.Invitation
                .Where(x => x.Id == id && x.IdTenant == tenant && x.UsedAt == null)
                .ExecuteUpdateAsync(x => x.SetProperty(i => i.ExpiresAt, DateTime.UtcNow), ct);

            return new WorkspaceAction("Saved");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Finds an invitation that is unused and not expired by the hash of the token.
    /// SingleOrDefaultAsync throws if two rows share the same hash.
    /// </summary>
    private static Task<Invitation?> OpenInvitationAsync(IxvotixDbContext db, string token, CancellationToken ct)
    {
        var hash = Hash(token);
        var now = DateTime.UtcNow;
        return db.Invitation
            .SingleOrDefaultAsync(x => x.TokenHash == hash && x.UsedAt == null && x.ExpiresAt > now, ct);
    }

    // Two lookups: the tenant name is only resolved once the token is known to
    // be valid.
    public async Task<InvitationInfo> InvitationInfoAsync(
        ClaimsPrincipal? principal,
        string token,
        CancellationToken ct)
    {
        // A signed-in account takes a different path through the page - it joins
        // the tenant instead of creating a login - so the client needs to know
        // which one applies.
        var signedIn = principal is not null && await this.sessions.IsSessionValidAsync(principal, ct);

        // signedIn is worked out before this check, so even a malformed token reports whether the
        // caller is signed in.
        if (!ValidToken(token))
        {
            return new InvitationInfo(false, null, null, signedIn);
        }

        await using var db = await this.contexts.CreateDbContextAsync(ct);
        var invitation = await OpenInvitationAsync(db, token, ct);
        if (invitation is null)
        {
            return new InvitationInfo(false, null, null, signedIn);
        }

        // SingleAsync throws if the invitation's tenant row is missing; only the tenant name and
        // the role are returned, never the tenant id.
        var tenant = await db.Tenant
            .Where(x => x.Id == invitation.IdTenant)
            .Select(x => x.Name)
            .SingleAsync(ct);

        return new InvitationInfo(true, tenant, invitation.Role, signedIn);
    }

    public async Task<WorkspaceAction> AcceptInvitationAsync(
        ClaimsPrincipal? principal,
        string token,
        InvitationAccept input,
        CancellationToken ct)
    {
        if (!ValidToken(token))
        {
            return new WorkspaceAction("InvitationInvalid");
        }

        var signedIn = principal is not null && await this.sessions.IsSessionValidAsync(principal, ct);
        // A signed-in caller joins with their own account. If the session is valid but the
        // NameIdentifier claim does not parse, userId stays null and the new-account path is
        // taken.
        var userId = signedIn && long.TryParse(principal?.FindFirstValue(ClaimTypes.NameIdentifier), out var self)
            ? self
            : (long?)null;

        await using var db = await this.contexts.CreateDbContextAsync(ct);
        // Every write below happens in this transaction. An early return disposes it without
        // commit, which rolls back, so no new account is kept unless the invitation is also marked
        // used.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // Revocation only sets ExpiresAt, so UsedAt stays the single source of
        // truth for a spent invitation.
        var invitation = await OpenInvitationAsync(db, token, ct);
        if (invitation is null)
        {
            return new WorkspaceAction("InvitationInvalid");
        }

        User account;
        if (userId is { } existing)
        {
            // The existing account is loaded tracked; input is ignored on this path.
            account = await db.User.SingleAsync(x => x.Id == existing, ct);
        }
        else
        {
            var username = input.Username?.Trim();
            // The trimmed username must be 1 to 50 characters with no control characters.
            // Firstname (at most 50) and Lastname (at most 100) are checked after trimming.
            if (string.IsNullOrWhiteSpace(username) || username.Length > 50
                || username.Any(char.IsControl)
                || string.IsNullOrWhiteSpace(input.Firstname) || input.Firstname.Trim().Length > 50
                || string.IsNullOrWhiteSpace(input.Lastname) || input.Lastname.Trim().Length > 100)
            {
                return new WorkspaceAction("Invalid");
            }

            if (PasswordRules.Problem(input.Password, username) is { } problem)
            {
                return new WorkspaceAction(problem);
            }

            // WhereIgnoreCase makes the comparison case-insensitive for the current provider, so
            // an existing username differing only in letter case also gives "AccountExists".
            if (await db.User.WhereIgnoreCase(db.Provider, x => x.Username == username).AnyAsync(ct))
            {
                return new WorkspaceAction("AccountExists");
            }

            account = new User
            {
                Username = username,
                Firstname = input.Firstname.Trim(),
                Lastname = input.Lastname.Trim(),
                SecurityStamp = Guid.NewGuid().ToString(),
            };
            // The hasher receives the account object before it is stored.
            account.Password = this.hasher.HashPassword(account, input.Password);
            db.User.Add(account);

            // This first save assigns account.Id, which the TenantRole lookup and insert below
            // need; it stays uncommitted until the transaction commits.
            await db.SaveChangesAsync(ct);
        }

        var role = await db.TenantRole
            .SingleOrDefaultAsync(x => x.IdUser == account.Id && x.IdTenant == invitation.IdTenant, ct);

        // A user with no role in the tenant gets the invited role. Any existing role other than
        // TenantAdmin is overwritten with the invited one.
        if (role is null)
        {
            db.TenantRole.Add(new TenantRole
            {
                IdUser = account.Id,
                IdTenant = invitation.IdTenant,
                Role = invitation.Role,
                CreationDate = DateTime.UtcNow,
            });
        }
        else if (role.Role != "TenantAdmin")
        {
            // An existing TenantAdmin keeps the role rather than being demoted
            // by an invitation to this tenant.
            role.Role = invitation.Role;
        }

        // Setting UsedAt inside the same transaction is what makes the token single-use, because
        // OpenInvitationAsync only matches rows where UsedAt is null.
        invitation.UsedAt = DateTime.UtcNow;
        invitation.IdUsedBy = account.Id;

        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // Drop any cached access decision, so the new membership is visible at
        // once.
        AccountRoles.Forget(account.Id);

        // The status tells the client which path was taken, and the tenant id is passed along with
        // it.
        return new WorkspaceAction(
            userId is not null ? "InvitationAccepted" : "InvitationAccountCreated",
            invitation.IdTenant);
    }

    public async Task<IReadOnlyList<ShareLinkItem>?> ShareLinksAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long eventId,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return null;
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return null;
            }

            // Unlike invitations, every link of the event is listed, including expired and revoked
            // ones, with IsRevoked and ExpiresAt so the page can tell them apart.
            return await db.ShareLink
                .AsNoTracking()
                .Where(x => x.IdTenant == tenant && x.IdEvent == eventId)
                .OrderByDescending(x => x.CreationDate)
                .Select(x => new ShareLinkItem(x.Id, x.IdEvent, x.CreationDate, x.ExpiresAt, x.IsRevoked))
                .ToListAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<LinkCreated> CreateShareLinkAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long eventId,
        int days,
        CancellationToken ct)
    {
        // An expiry is the whole point of a shared link; a lifetime-long one is not
        // offered, not even as a deliberate choice by a tenant administrator.
        if (days < 1 || TimeSpan.FromDays(days) > MaxLinkLifetime)
        {
            return new LinkCreated("Invalid");
        }

        var open = await this.OpenAsync(principal, ct);
        if (open is not var (userId, roles, db))
        {
            return new LinkCreated("Forbidden");
        }

        try
        {
            // The event must belong to this tenant. An unknown event and a missing right both give
            // "Forbidden", so the answer does not reveal which events exist.
            if (!roles.CanManage(tenant)
                || !await db.Event.AnyAsync(x => x.Id == eventId && x.IdTenant == tenant, ct))
            {
                return new LinkCreated("Forbidden");
            }

            // Uses the same token scheme as invitations: 43 URL-safe characters returned once,
            // with the SHA-256 hash stored.
            var (token, hash) = NewToken();
            db.ShareLink.Add(new ShareLink
            {
                IdTenant = tenant,
                IdEvent = eventId,
                TokenHash = hash,
                IdCreatedBy = userId,
                CreationDate = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddDays(days),
            });
            await db.SaveChangesAsync(ct);

            // The only chance to hand the link over - it is not stored anywhere.
            return new LinkCreated("Saved", token);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<WorkspaceAction> RevokeShareLinkAsync(
        ClaimsPrincipal? principal,
        long tenant,
        long id,
        CancellationToken ct)
    {
        var open = await this.OpenAsync(principal, ct);
        if (open is not var (_, roles, db))
        {
            return new WorkspaceAction("Forbidden");
        }

        try
        {
            if (!roles.CanManage(tenant))
            {
                return new WorkspaceAction("Forbidden");
            }

            // Revocation sets a flag and keeps ExpiresAt, so ShareLinksAsync can still show the
            // original expiry. An unknown or foreign id changes nothing and still answers "Saved".
            await db.ShareLink
                .Where(x => x.Id == id && x.IdTenant == tenant)
                .ExecuteUpdateAsync(x => x.SetProperty(l => l.IsRevoked, true), ct);

            return new WorkspaceAction("Saved");
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    // Anonymous, so every bad token looks the same and reveals nothing about which
    // links exist - expiry, revocation and an unknown value all answer `null`.
    internal async Task<(long Tenant, long Event)?> ShareAsync(string token, CancellationToken ct)
    {
        if (!ValidToken(token))
        {
            return null;
        }

        await using var db = await this.contexts.CreateDbContextAsync(ct);
        var hash = Hash(token);
        var now = DateTime.UtcNow;

        // A link matches only if its hash is equal, it is not revoked and it has not yet expired;
        // the result is just the tenant and event ids.
        var share = await db.ShareLink
            .AsNoTracking()
            .Where(x => x.TokenHash == hash && !x.IsRevoked && x.ExpiresAt > now)
            .Select(x => new { x.IdTenant, x.IdEvent })
            .SingleOrDefaultAsync(ct);

        return share is null ? null : (share.IdTenant, share.IdEvent);
    }

    public async Task<SharedEvent?> SharedEventAsync(string token, CancellationToken ct)
    {
        var share = await this.ShareAsync(token, ct);
        if (share is null)
        {
            return null;
        }

        await using var db = await this.contexts.CreateDbContextAsync(ct);

        // The event is checked against both ids from the link, so a link whose event is gone or
        // belongs elsewhere yields null like a bad token.
        var header = await db.Event
            .AsNoTracking()
            .Where(x => x.Id == share.Value.Event && x.IdTenant == share.Value.Tenant)
            .Select(x => new { x.DisplayName, x.StartTime, x.EndTime })
            .SingleOrDefaultAsync(ct);

        if (header is null)
        {
            return null;
        }

        // Previews are turned on only if a Config row whose Id equals the tenant id has Thumbnails
        // set.
        var previews = await db.Config
            .AnyAsync(x => x.Id == share.Value.Tenant && x.Thumbnails, ct);

        // At most 500 images are returned, newest first, with the id breaking ties. A missing name
        // becomes an empty string, and the preview flag also needs a thumbnail row for that item.
        var items = await db.MediaItem
            .AsNoTracking()
            .Where(x => x.IdTenant == share.Value.Tenant
                && x.IdEvent == share.Value.Event
                && x.MediaType == "Image")
            .OrderByDescending(x => x.CreationDate)
            .ThenByDescending(x => x.Id)
            .Take(500)
            .Select(x => new SharedMediaItem(
                x.Id,
                x.Name ?? "",
                x.CreationDate,
                previews && x.MediaItemThumbnail != null))
            .ToListAsync(ct);

        return new SharedEvent(header.DisplayName, header.StartTime, header.EndTime, items);
    }

    internal async Task<long?> SharedMediaItemTenantAsync(
        string token,
        long picture,
        CancellationToken ct)
    {
        var share = await this.ShareAsync(token, ct);
        if (share is null)
        {
            return null;
        }

        await using var db = await this.contexts.CreateDbContextAsync(ct);
        // The picture must belong to the shared tenant and event. There is no media type filter
        // here, so any item of the event qualifies, not only the images SharedEventAsync lists.
        var allowed = await db.MediaItem.AnyAsync(
            x => x.Id == picture
                && x.IdTenant == share.Value.Tenant
                && x.IdEvent == share.Value.Event,
            ct);

        // The tenant id is returned for the caller to use; false yields null, the same as a bad
        // token.
        return allowed ? share.Value.Tenant : null;
    }

    // Resolves who created a share link, whether or not it is still valid; null
    // means a malformed or unknown token.
    internal async Task<long?> ShareOwnerAsync(string token, CancellationToken ct)
    {
        if (!ValidToken(token))
        {
            return null;
        }

        await using var db = await this.contexts.CreateDbContextAsync(ct);
        var hash = Hash(token);
        // Only the hash is matched, with no revocation or expiry filter, and SingleOrDefaultAsync
        // throws if two links share a hash.
        return await db.ShareLink
            .AsNoTracking()
            .Where(x => x.TokenHash == hash)
            .Select(x => x.IdCreatedBy)
            .SingleOrDefaultAsync(ct);
    }
}
