/*
 * Handles account administration for the web frontend: editing one's own profile, granting and
 * removing tenant roles, creating, editing and deleting accounts as an Ixvotix admin, and changing
 * one's own password. Every public method first resolves the caller through UserAsync and returns
 * "Forbidden", or null for PageAsync, when that fails. Each operation opens its own DbContext from
 * the factory, checks rights through AccountRoles loaded for the caller, and validates input with
 * ValidText, Email and PasswordRules. Changes are then staged together with an Audit log entry, so
 * that one SaveChangesAsync stores both. Role- and account-changing saves then call
 * AccountRoles.Forget.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using System.Security.Claims;
using System.Text.Json;

namespace Ixvotix.Frontend.Web.Services;

internal sealed class AccountService(
    IDbContextFactory<IxvotixDbContext> contexts,
    IxvotixQueries sessions,
    IPasswordHasher<User> hasher)
{
    /// <summary>
    /// Yields the caller's user id only when the session is valid and the NameIdentifier claim
    /// parses as a long; the &amp;&amp; short-circuits, so the claim is not read for an invalid
    /// session.
    /// </summary>
    private async Task<long?> UserAsync(ClaimsPrincipal principal, CancellationToken ct) =>
        await sessions.IsSessionValidAsync(principal, ct)
        && long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var value)
            ? value : null;

    private static (bool Valid, string? Normal) Email(string? value) =>
        string.IsNullOrWhiteSpace(value) ? (true, null)
        : value.Trim() is { Length: <= 254 } text
            && System.Net.Mail.MailAddress.TryCreate(text, out var address)
            && address.Address == text ? (true, text) : (false, null);

    public async Task<WorkspaceAction> SaveProfileAsync(ClaimsPrincipal principal, ProfileInput input,
        CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        var (validEmail, email) = Email(input.Email);
        // When the email is invalid the result is "InvalidEmail" even if a name is also invalid;
        // "Invalid" is returned only for name errors alone.
        if (!ValidText(input.Firstname, 50) || !ValidText(input.Lastname, 100) || !validEmail)
            return new(validEmail ? "Invalid" : "InvalidEmail");
        await using var db = await contexts.CreateDbContextAsync(ct);
        // SingleAsync throws if the caller's row no longer exists.
        var account = await db.User.SingleAsync(x => x.Id == user, ct);
        account.Firstname = input.Firstname.Trim();
        account.Lastname = input.Lastname.Trim();
        account.Email = email;
        await db.SaveChangesAsync(ct);
        return new("Saved", user);
    }

    /// <summary>
    /// The trimmed length is checked against the limit, but control characters are searched in the
    /// untrimmed value. So "Anna\n" is rejected, although trimming would have removed the newline.
    /// </summary>
    private static bool ValidText(string? value, int maxLength) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= maxLength
        && !value.Any(char.IsControl);

    /// <summary>
    /// Serializes the argument object and replaces each "{name}" with that property's value. For
    /// example, "Konto {account} angelegt von {actor}" with account "jdoe" and actor "root" becomes
    /// "[INFO] Konto jdoe angelegt von root". Placeholders without a matching property stay
    /// literal. The entry is only added to the context, so it is stored by the caller's next
    /// SaveChangesAsync.
    /// </summary>
    internal static void Audit(IxvotixDbContext db, string template, object arguments)
    {
        var values = JsonSerializer.SerializeToElement(arguments);
        var message = template;
        foreach (var property in values.EnumerateObject())
            message = message.Replace("{" + property.Name + "}", property.Value.ToString(), StringComparison.Ordinal);
        db.SystemLog.Add(new SystemLog
        {
            CreationTime = DateTime.UtcNow, Message = "[INFO] " + message,
            MessageData = JsonSerializer.Serialize(new { Level = "INFO", Template = template, Values = values })
        });
    }

    /// <summary>
    /// SingleAsync throws when the user id does not exist.
    /// </summary>
    internal static Task<string> NameAsync(IxvotixDbContext db, long user, CancellationToken ct) =>
        db.User.Where(x => x.Id == user).Select(x => x.Username).SingleAsync(ct);

    private static Task<string> TenantNameAsync(IxvotixDbContext db, long tenant, CancellationToken ct) =>
        db.Tenant.Where(x => x.Id == tenant).Select(x => x.Name).SingleAsync(ct);

    /// <summary>
    /// Builds the accounts page: the caller's own info always, plus the tenant name if the caller
    /// may use the tenant, members if the caller may manage an existing tenant, and the full
    /// account list for Ixvotix admins only.
    /// </summary>
    public async Task<AccountsPage?> PageAsync(ClaimsPrincipal principal, long? tenant, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        var self = await db.User.AsNoTracking().Where(x => x.Id == user)
            .Select(x => new AccountInfo(x.Id, x.Username, x.Firstname, x.Lastname, x.IsIxvotixAdmin,
                db.TenantRole.Count(r => r.IdUser == x.Id),
                x.Email, x.TotpEnabledTime != null)).SingleAsync(ct);
        var managed = tenant is { } id && roles.CanManage(id)
            && await db.Tenant.AnyAsync(x => x.Id == id, ct);
        // SingleOrDefaultAsync leaves the name null when the tenant id does not exist.
        string? name = tenant is { } shown && roles.CanUse(shown)
            ? await db.Tenant.Where(x => x.Id == shown).Select(x => x.Name).SingleOrDefaultAsync(ct) : null;
        // The user id is the final sort key, so members with equal names keep a stable order.
        // Trimming the joined name avoids a leading space when the first name is empty.
        var members = managed && tenant is { } scoped
            ? await db.TenantRole.AsNoTracking().Where(x => x.IdTenant == scoped)
                .OrderBy(x => x.IdUserNavigation.Lastname).ThenBy(x => x.IdUserNavigation.Firstname)
                .ThenBy(x => x.IdUser)
                .Select(x => new TenantMember(x.IdUser, x.IdUserNavigation.Username,
                    (x.IdUserNavigation.Firstname + " " + x.IdUserNavigation.Lastname).Trim(),
                    x.Role, x.IdUserNavigation.IsIxvotixAdmin)).ToListAsync(ct)
            : [];
        var accounts = roles.IsIxvotixAdmin
            ? await db.User.AsNoTracking().OrderBy(x => x.Lastname).ThenBy(x => x.Firstname).ThenBy(x => x.Id)
                .Select(x => new AccountInfo(x.Id, x.Username, x.Firstname, x.Lastname, x.IsIxvotixAdmin,
                    db.TenantRole.Count(r => r.IdUser == x.Id), x.Email,
                    x.TotpEnabledTime != null)).ToListAsync(ct)
            : null;
        return new AccountsPage(self, name, managed, members, accounts);
    }

    public async Task<WorkspaceAction> SaveMemberAsync(ClaimsPrincipal principal, long tenant,
        MemberInput input, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        var username = input.Username?.Trim();
        // The role must be one of Roles.TenantRoles; other values are rejected before any database
        // access.
        if (!ValidText(username, 50) || !Roles.TenantRoles.Contains(input.Role))
            return new("Invalid");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        if (!roles.CanManage(tenant) || !await db.Tenant.AnyAsync(x => x.Id == tenant, ct))
            return new("Forbidden");
        // The username is matched with WhereIgnoreCase for the current database provider, so
        // differently cased input finds the same account.
        var account = await db.User.WhereIgnoreCase(db.Provider, x => x.Username == username).SingleOrDefaultAsync(ct);
        // An unknown username creates a new account in the same request. This needs valid names,
        // else "UnknownAccount", and a password that passes PasswordRules.
        if (account is null)
        {
            if (!ValidText(input.Firstname, 50) || !ValidText(input.Lastname, 100))
                return new("UnknownAccount");
            if (PasswordRules.Problem(input.Password, username) is { } violation)
                return new(violation);
            account = new User
            {
                Username = username, Firstname = input.Firstname.Trim(),
                Lastname = input.Lastname.Trim(),
                SecurityStamp = Guid.NewGuid().ToString()
            };
            // The hash is computed after the User object exists, because the hasher receives that
            // user.
            account.Password = hasher.HashPassword(account, input.Password);
            db.User.Add(account);
        }
        // A new account has Id 0 until it is saved, so it cannot hold a role yet and the query is
        // skipped.
        var role = account.Id == 0 ? null : await db.TenantRole.SingleOrDefaultAsync(
            x => x.IdUser == account.Id && x.IdTenant == tenant, ct);
        if (role is null)
            db.TenantRole.Add(new TenantRole { IdUserNavigation = account, IdTenant = tenant,
                Role = input.Role, CreationDate = DateTime.UtcNow });
        else
        {
            // Demoting a TenantAdmin is refused with "LastAdmin" when no other TenantAdmin remains
            // in the tenant, unless the caller is an Ixvotix admin.
            if (role.Role == "TenantAdmin" && input.Role != "TenantAdmin" &&
                !roles.IsIxvotixAdmin && await LastTenantAdminAsync(db, tenant, account.Id, ct))
                return new("LastAdmin");
            role.Role = input.Role;
        }
        // Id 0 picks the "account created" template; both new grants and role changes on existing
        // accounts use the second template.
        Audit(db, account.Id == 0
            ? "Konto {account} angelegt und Rolle {role} in Mandant {tenant} erteilt von {actor}"
            : "Rolle {role} in Mandant {tenant} an {account} erteilt von {actor}",
            new
            {
                account = account.Username, role = input.Role, tenant = await TenantNameAsync(db, tenant, ct),
                actor = await NameAsync(db, user, ct)
            });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget();
        // After SaveChangesAsync, account.Id holds the generated key of a newly created account.
        return new("Saved", account.Id);
    }

    public async Task<WorkspaceAction> RemoveMemberAsync(ClaimsPrincipal principal, long tenant,
        long member, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        if (!roles.CanManage(tenant))
            return new("Forbidden");
        var role = await db.TenantRole.SingleOrDefaultAsync(x => x.IdUser == member && x.IdTenant == tenant, ct);
        // Removing a membership that does not exist reports "Saved", so repeating the call is
        // harmless.
        if (role is null)
            return new("Saved");
        if (role.Role == "TenantAdmin" && !roles.IsIxvotixAdmin
            && await LastTenantAdminAsync(db, tenant, member, ct))
            return new("LastAdmin");
        db.TenantRole.Remove(role);
        Audit(db, "Rolle {role} in Mandant {tenant} von {account} entfernt durch {actor}",
            new { role = role.Role, tenant = await TenantNameAsync(db, tenant, ct),
                account = await NameAsync(db, member, ct), actor = await NameAsync(db, user, ct) });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget();
        return new("Saved");
    }

    /// <summary>
    /// True when every role row belongs to another tenant, is not TenantAdmin, or belongs to
    /// member, which means no other TenantAdmin exists. Example: tenant 5 has admins 7 and 9 and
    /// member is 7; the row for 9 fails the predicate, so the result is false.
    /// </summary>
    private static Task<bool> LastTenantAdminAsync(IxvotixDbContext db, long tenant, long member,
        CancellationToken ct) => db.TenantRole.AllAsync(
            x => x.IdTenant != tenant || x.Role != "TenantAdmin" || x.IdUser == member, ct);

    public async Task<WorkspaceAction> SaveAccountAsync(ClaimsPrincipal principal, long? id,
        AccountInput input, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        var username = input.Username?.Trim();
        if (!ValidText(username, 50) || !ValidText(input.Firstname, 50) || !ValidText(input.Lastname, 100))
            return new("Invalid");
        // An empty password keeps the current one on edit. On creation (id null) a password is
        // required, and its absence returns "PasswordTooShort".
        var newPassword = string.IsNullOrEmpty(input.Password) ? null : input.Password;
        if (id is null && newPassword is null)
            return new("PasswordTooShort");
        var (validEmail, email) = Email(input.Email);
        if (!validEmail)
            return new("InvalidEmail");
        if (newPassword is not null && PasswordRules.Problem(newPassword, username) is { } violation)
            return new(violation);
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        if (!roles.IsIxvotixAdmin)
            return new("Forbidden");
        // The username must be unique regardless of case, excluding the account being edited.
        if (await db.User.WhereIgnoreCase(db.Provider, x => x.Username == username && x.Id != id).AnyAsync(ct))
            return new("AccountExists");
        User account;
        if (id is { } existing)
        {
            var found = await db.User.SingleOrDefaultAsync(x => x.Id == existing, ct);
            if (found is null)
                return new("Invalid");
            account = found;
            // Taking the admin flag from the only Ixvotix admin is refused with
            // "LastIxvotixAdmin".
            if (account.IsIxvotixAdmin && !input.IsIxvotixAdmin &&
                !await db.User.AnyAsync(x => x.IsIxvotixAdmin && x.Id != existing, ct))
                return new("LastIxvotixAdmin");
        }
        else
        {
            account = new User { SecurityStamp = Guid.NewGuid().ToString() };
            db.User.Add(account);
        }
        account.Username = username!;
        account.Firstname = input.Firstname.Trim();
        account.Lastname = input.Lastname.Trim();
        account.IsIxvotixAdmin = input.IsIxvotixAdmin;
        account.Email = email;
        // Reads the value loaded from the database through the change tracker, since the property
        // was already overwritten above. A new account counts as not having been an admin.
        var wasAdmin = id is not null && db.Entry(account).Property(x => x.IsIxvotixAdmin).OriginalValue;
        if (newPassword is not null)
        {
            account.Password = hasher.HashPassword(account, newPassword);
            // A fresh SecurityStamp accompanies every new password hash.
            account.SecurityStamp = Guid.NewGuid().ToString();
        }
        var actor = await NameAsync(db, user, ct);
        if (id is null)
            Audit(db, "Konto {account} angelegt von {actor}",
                new { account = account.Username, actor });
        if (newPassword is not null && id is not null)
            Audit(db, "Passwort von {account} neu gesetzt von {actor}",
                new { account = account.Username, actor });
        // Logs a change of the admin flag; for a new account, it logs only when the account is
        // created as an admin.
        if (account.IsIxvotixAdmin != wasAdmin && (id is not null || account.IsIxvotixAdmin))
            Audit(db, account.IsIxvotixAdmin
                ? "{account} ist jetzt Ixvotix-Admin (durch {actor})" : "{account} ist kein Ixvotix-Admin mehr (durch {actor})",
                new { account = account.Username, actor });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget();
        return new("Saved", account.Id);
    }

    public async Task<WorkspaceAction> DeleteAccountAsync(ClaimsPrincipal principal, long id, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        if (!roles.IsIxvotixAdmin)
            return new("Forbidden");
        // An admin cannot delete their own account.
        if (id == user)
            return new("OwnAccount");
        var account = await db.User.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (account is null)
            return new("Saved");
        if (account.IsIxvotixAdmin && !await db.User.AnyAsync(x => x.IsIxvotixAdmin && x.Id != id, ct))
            return new("LastIxvotixAdmin");
        // ExecuteUpdateAsync runs immediately rather than through the change tracker. The
        // transaction makes the bulk updates and the later SaveChangesAsync commit or fail
        // together.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Tenants owned by the deleted account are handed to the acting admin.
        await db.Tenant.Where(x => x.Owner == id).ExecuteUpdateAsync(x => x.SetProperty(t => t.Owner, user), ct);
        // The account's requests still in status "NEU" or "RestartRequested" are marked
        // "Cancelled" and disabled.
        await db.ExecutionRequest.Where(x => x.IdUser == id && (x.Status == "NEU" || x.Status == "RestartRequested"))
            .ExecuteUpdateAsync(x => x
                .SetProperty(r => r.Status, "Cancelled")
                .SetProperty(r => r.IsDisabled, true), ct);
        db.User.Remove(account);
        Audit(db, "Konto {account} gelöscht von {actor}", new { account = account.Username, actor = await NameAsync(db, user, ct) });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget();
        await transaction.CommitAsync(ct);
        return new("Saved");
    }

    public async Task<WorkspaceAction> ChangePasswordAsync(ClaimsPrincipal principal,
        PasswordChange change, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var account = await db.User.SingleAsync(x => x.Id == user, ct);
        // The new password is checked before the current one, so a rule violation is reported even
        // when the current password is wrong.
        if (PasswordRules.Problem(change.New, account.Username) is { } violation)
            return new(violation);
        // A current password that is empty or longer than PasswordRules.MaximumLength is rejected
        // without hashing. Only a Failed result counts as wrong, so SuccessRehashNeeded is
        // accepted.
        if (change.Current is not { Length: > 0 and <= PasswordRules.MaximumLength }
            || hasher.VerifyHashedPassword(account, account.Password, change.Current) == PasswordVerificationResult.Failed)
            return new("WrongPassword");
        account.Password = hasher.HashPassword(account, change.New);
        account.SecurityStamp = Guid.NewGuid().ToString();
        Audit(db, "{account} hat das eigene Passwort geändert", new { account = account.Username });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget();
        return new("PasswordChanged");
    }
}
