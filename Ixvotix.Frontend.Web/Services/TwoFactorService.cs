using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using static Ixvotix.Frontend.Web.Services.AccountService;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Manages the TOTP second factor (RFC 6238): enrollment, the verification that
/// happens after the password, the recovery codes and the enforcement setting.
/// </summary>
internal sealed class TwoFactorService(
    IDbContextFactory<IxvotixDbContext> contexts,
    IxvotixQueries sessions,
    IPasswordHasher<User> hasher,
    IDataProtectionProvider protection,
    TimeProvider clock)
{
    /// <summary>Protects the TOTP secret between enrollment and verification.</summary>
    private IDataProtector Secrets => protection.CreateProtector("Ixvotix.TwoFactor.Secret");

    /// <summary>The settings that force the second factor on for whole roles.</summary>
    public const string IxvotixAdminSetting = "Security.TwoFactorIxvotixAdmins";
    /// <summary>
    /// Only the value "1" turns enforcement on. A missing row or any other value leaves it off.
    /// </summary>
    public const string TenantAdminSetting = "Security.TwoFactorTenantAdmins";

    /// <summary>The issuer shown in the authenticator app.</summary>
    public const string Issuer = "Ixvotix";

    /// <summary>Whether the account has to use the second factor.</summary>
    public static async Task<bool> RequiredAsync(IxvotixDbContext db, bool isIxvotixAdmin, long user, CancellationToken ct)
    {
        var policy = await PolicyAsync(db, ct);
        // A TenantAdmin role in any tenant is enough.
        return (isIxvotixAdmin && policy.IxvotixAdmins)
            || (policy.TenantAdmins && await db.TenantRole.AnyAsync(x => x.IdUser == user && x.Role == "TenantAdmin", ct));
    }

    private static async Task<TwoFactorPolicy> PolicyAsync(IxvotixDbContext db, CancellationToken ct)
    {
        var settings = await db.SystemSetting.AsNoTracking()
            .Where(x => x.Name == IxvotixAdminSetting || x.Name == TenantAdminSetting)
            .ToDictionaryAsync(x => x.Name, x => x.Value, ct);
        return new(settings.GetValueOrDefault(IxvotixAdminSetting) == "1",
                   settings.GetValueOrDefault(TenantAdminSetting) == "1");
    }

    private async Task<long?> UserAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        // A valid session alone is not enough; the name-identifier claim also has to parse as a
        // number.
        if (!await sessions.IsSessionValidAsync(principal, ct)
            || !long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var user))
            return null;
        return user;
    }

    /// <summary>The second-factor state of the logged-in account (shown in its dialog).</summary>
    public async Task<TwoFactorStatus?> StatusAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await contexts.CreateDbContextAsync(ct);
        // SingleAsync throws if the account row is gone.
        var account = await db.User.Where(x => x.Id == user)
            .Select(x => new { x.IsIxvotixAdmin, x.TotpEnabledTime }).SingleAsync(ct);
        var required = await RequiredAsync(db, account.IsIxvotixAdmin, user, ct);
        // Only unused codes count, and only while the second factor is on.
        var codes = account.TotpEnabledTime is not null
            ? await db.UserRecoveryCode.CountAsync(x => x.IdUser == user && x.UsedTime == null, ct) : 0;
        // The third value means "required but not yet set up".
        return new(account.TotpEnabledTime is not null, required, required && account.TotpEnabledTime is null, codes, account.TotpEnabledTime);
    }

    /// <summary>Starts enrollment: creates a secret, stores it protected (not yet enabled) and
    /// returns it for the authenticator app. The second factor only becomes active on Confirm.</summary>
    public async Task<TwoFactorSetup?> BeginAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await contexts.CreateDbContextAsync(ct);
        var account = await db.User.SingleAsync(x => x.Id == user, ct);
        if (account.TotpEnabledTime is not null)
            return null;                        // replacing a secret goes through Disable first
        var secret = Totp.NewSecret();
        // Calling this again before Confirm overwrites the pending secret. The last step is reset
        // so the new secret starts clean.
        account.TotpSecret = Secrets.Protect(Convert.ToBase64String(secret));
        account.TotpLastStep = null;
        await db.SaveChangesAsync(ct);
        return new(Totp.Grouped(secret), Totp.Uri(secret, account.Username, Issuer));
    }

    /// <summary>Finishes enrollment with a code, switches the second factor on and issues the
    /// recovery codes (shown exactly once, only their hashes are stored).</summary>
    public async Task<TwoFactorCodes> ConfirmAsync(ClaimsPrincipal principal, TwoFactorConfirm input, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var account = await db.User.SingleAsync(x => x.Id == user, ct);
        // This needs a pending secret from Begin. A secret that cannot be decrypted reads as
        // "Invalid".
        if (account.TotpEnabledTime is not null || ReadSecret(account) is not { } secret)
            return new("Invalid");
        if (Totp.Verify(secret, input.Code, clock.GetUtcNow()) is not { } step)
            return new("InvalidCode");

        account.TotpEnabledTime = clock.GetUtcNow().UtcDateTime;
        // Storing the confirming step makes that same code useless for a login right after.
        account.TotpLastStep = step;
        // The removal of the old codes, the new codes and the enabling are all written by the one
        // SaveChanges below.
        var codes = ReplaceRecoveryCodes(db, user);
        Audit(db, "{account} hat die Zwei-Faktor-Anmeldung eingeschaltet", new { account = account.Username });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget(user);
        return new("Saved", codes);
    }

    /// <summary>Switches the second factor off. Needs the current password; an account the
    /// enforcement covers can be refused (the admin can still reset it).</summary>
    public async Task<WorkspaceAction> DisableAsync(ClaimsPrincipal principal, TwoFactorPassword input, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var account = await db.User.SingleAsync(x => x.Id == user, ct);
        // The password is checked before the policy, so a wrong password never reveals whether the
        // factor is required.
        if (!PasswordMatches(account, input.Password))
            return new("WrongPassword");
        if (await RequiredAsync(db, account.IsIxvotixAdmin, user, ct))
            return new("TwoFactorRequired");
        Clear(db, account);
        Audit(db, "{account} hat die Zwei-Faktor-Anmeldung ausgeschaltet", new { account = account.Username });
        await db.SaveChangesAsync(ct);
        return new("Saved");
    }

    /// <summary>Replaces the recovery codes (the only case where they are shown again);
    /// needs the password so a borrowed session cannot do it.</summary>
    public async Task<TwoFactorCodes> RenewCodesAsync(ClaimsPrincipal principal, TwoFactorPassword input, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var account = await db.User.SingleAsync(x => x.Id == user, ct);
        // New codes are issued only while the second factor is on.
        if (account.TotpEnabledTime is null)
            return new("Invalid");
        if (!PasswordMatches(account, input.Password))
            return new("WrongPassword");
        var codes = ReplaceRecoveryCodes(db, user);
        Audit(db, "{account} hat neue Wiederherstellungscodes erzeugt", new { account = account.Username });
        await db.SaveChangesAsync(ct);
        return new("Saved", codes);
    }

    /// <summary>The admin way out for an account that lost both its authenticator and the
    /// recovery codes: only deliberate intervention, and everything it had active is invalidated.</summary>
    public async Task<WorkspaceAction> ResetAsync(ClaimsPrincipal principal, long accountId, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        if (!roles.IsIxvotixAdmin)
            return new("Forbidden");
        // An unknown account is refused. An account without a second factor is cleared anyway.
        if (await db.User.SingleOrDefaultAsync(x => x.Id == accountId, ct) is not { } account)
            return new("Invalid");
        Clear(db, account);
        // A fresh stamp invalidates the target's own sessions on their next request.
        account.SecurityStamp = Guid.NewGuid().ToString();
        Audit(db, "Zwei-Faktor-Anmeldung von {account} zurückgesetzt von {actor}",
            new { account = account.Username, actor = await db.User.Where(x => x.Id == user).Select(x => x.Username).SingleAsync(ct) });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget(accountId);
        return new("Saved");
    }

    /// <summary>The enforcement setting the Ixvotix admin dialog edits; null for everyone else.</summary>
    public async Task<TwoFactorPolicy?> LoadPolicyAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return null;
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        return roles.IsIxvotixAdmin ? await PolicyAsync(db, ct) : null;
    }

    /// <summary>Saves the enforcement setting; the actor needs a second factor of his own, so
    /// a Ixvotix admin cannot lock himself out of his account.</summary>
    public async Task<WorkspaceAction> SavePolicyAsync(ClaimsPrincipal principal, TwoFactorPolicy policy, CancellationToken ct)
    {
        if (await UserAsync(principal, ct) is not { } user)
            return new("Forbidden");
        await using var db = await contexts.CreateDbContextAsync(ct);
        var roles = await AccountRoles.LoadAsync(db, user, ct);
        if (!roles.IsIxvotixAdmin)
            return new("Forbidden");
        // Only turning enforcement on needs the actor's own second factor; turning both off never
        // does.
        if ((policy.IxvotixAdmins || policy.TenantAdmins)
            && !await db.User.AnyAsync(x => x.Id == user && x.TotpEnabledTime != null, ct))
            return new("TwoFactorSetupFirst");

        // These rows are tracked, so the Value changes below are saved. Missing rows are added.
        var settings = await db.SystemSetting
            .Where(x => x.Name == IxvotixAdminSetting || x.Name == TenantAdminSetting)
            .ToDictionaryAsync(x => x.Name, ct);
        foreach (var (name, value) in new (string Name, bool Value)[] {
            (IxvotixAdminSetting, policy.IxvotixAdmins), (TenantAdminSetting, policy.TenantAdmins) })
        {
            if (settings.TryGetValue(name, out var row))
                row.Value = value ? "1" : "0";
            else
                db.SystemSetting.Add(new() { Name = name, Value = value ? "1" : "0" });
        }
        Audit(db, "Pflicht zur Zwei-Faktor-Anmeldung geändert von {actor}: Ixvotix-Admins {admins}, Mandanten-Admins {tenantAdmins}",
            new { actor = await db.User.Where(x => x.Id == user).Select(x => x.Username).SingleAsync(ct),
            admins = policy.IxvotixAdmins ? "ja" : "nein", tenantAdmins = policy.TenantAdmins ? "ja" : "nein" });
        await db.SaveChangesAsync(ct);
        AccountRoles.Forget(null);              // the roles the login sees changed
        return new("Saved");
    }

    /// <summary>Checks the second-factor code during login: an authenticator code (with
    /// accepted time drift and no replay of a used step), or a recovery code (single use).</summary>
    public async Task<bool> VerifyAsync(long user, string code, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        var account = await db.User.SingleOrDefaultAsync(x => x.Id == user, ct);
        // The stored secret has to be readable even when a recovery code is used. Otherwise both
        // kinds of code fail.
        if (account?.TotpEnabledTime is null || ReadSecret(account) is not { } secret)
            return false;
        // Recovery codes are 10 Base32 characters and TOTP codes are 6 digits, so the two formats
        // never overlap.
        if (Totp.IsRecoveryCode(code))
        {
            var hash = Totp.HashRecoveryCode(code);
            // Only an unused code matches, so a second use of the same code fails.
            if (await db.UserRecoveryCode.SingleOrDefaultAsync(x => x.IdUser == user && x.CodeHash == hash && x.UsedTime == null, ct)
                is not { } recovery)
                return false;
            recovery.UsedTime = clock.GetUtcNow().UtcDateTime;
            Audit(db, "{account} hat sich mit einem Wiederherstellungscode angemeldet", new { account = account.Username });
            await db.SaveChangesAsync(ct);
            return true;
        }
        // The last accepted step goes in here, so steps up to it are refused.
        if (Totp.Verify(secret, code, clock.GetUtcNow(), account.TotpLastStep) is not { } step)
            return false;
        // Compare-and-set against a concurrent login guessing codes in parallel.
        return await db.User
            .Where(x => x.Id == user && (x.TotpLastStep == null || x.TotpLastStep < step))
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.TotpLastStep, (long?)step), ct) == 1;
    }

    /// <summary>Reads the stored secret; it is written and read by this service only, so a
    /// decryption failure (e.g. after key rotation without migration) reads as "no secret".</summary>
    private byte[]? ReadSecret(User account)
    {
        // This is null before Begin and after Clear.
        if (account.TotpSecret is null)
            return null;
        try { return Convert.FromBase64String(Secrets.Unprotect(account.TotpSecret)); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Re-checks the password against the stored hash; every second-factor action
    /// asks for it again so a stolen session cannot switch anything off.</summary>
    private bool PasswordMatches(User account, string? password)
        => !string.IsNullOrEmpty(password) && password.Length <= PasswordRules.MaximumLength
            && hasher.VerifyHashedPassword(account, account.Password, password) != PasswordVerificationResult.Failed;

    /// <summary>Replaces all recovery codes (only the hashes are stored) and returns the
    /// plain codes for the one-time display.</summary>
    private static List<string> ReplaceRecoveryCodes(IxvotixDbContext db, long user)
    {
        // Removal and the new hashes only take effect on the caller's SaveChanges.
        db.UserRecoveryCode.RemoveRange(db.UserRecoveryCode.Where(x => x.IdUser == user));
        var codes = Enumerable.Range(0, 10).Select(_ => Totp.NewRecoveryCode()).ToList();
        foreach (var code in codes)
            db.UserRecoveryCode.Add(new() { IdUser = user, CodeHash = Totp.HashRecoveryCode(code) });
        return codes;
    }

    /// <summary>Removes the secret, the enabling flag and all recovery codes.</summary>
    private static void Clear(IxvotixDbContext db, User account)
    {
        // The last step is cleared too, so a later enrollment starts without an old step.
        account.TotpSecret = null;
        account.TotpEnabledTime = null;
        account.TotpLastStep = null;
        // These deletions only take effect on the caller's SaveChanges.
        db.UserRecoveryCode.RemoveRange(db.UserRecoveryCode.Where(x => x.IdUser == account.Id));
    }
}
