/*
 * Exercises password sign-in, lockout, two-factor sign-in and the saving of accounts and members,
 * against both MySQL and PostgreSQL. Site builds a fresh database for each test and wires one
 * password hasher, one in-memory data protection provider and one IxvotixQueries over it, so the
 * users it creates, the principals it signs in and the secrets the services protect all fit
 * together. Each test creates users through Site, signs them in with the shared password and then
 * drives the service under test with those principals. Code computes authenticator codes from a
 * stored secret, so the two-factor test can make valid and invalid codes at chosen time steps.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

// A fresh database with the account services over it. AccountRoles caches roles by user id,
// so the tests that use it run one after another and start with an empty cache.
internal sealed class Site
{
    public readonly IDbContextFactory<IxvotixDbContext> Contexts;
    /// <summary>
    /// The same hasher writes the passwords in UserAsync and is handed to IxvotixQueries, which is
    /// how sign-in can check them.
    /// </summary>
    public readonly IPasswordHasher<User> Hasher = new PasswordHasher<User>();
    /// <summary>
    /// Ephemeral keys live only as long as this instance, so anything the services protect can be
    /// read back only through this same Protection, as the two-factor test does.
    /// </summary>
    public readonly IDataProtectionProvider Protection = new EphemeralDataProtectionProvider();
    public readonly IxvotixQueries Queries;

    private Site(IDbContextFactory<IxvotixDbContext> contexts)
    {
        Contexts = contexts;
        // LoginGuard gets the real system clock, not a test clock.
        Queries = new(contexts, Hasher, new LoginGuard(TimeProvider.System), NullLogger<IxvotixQueries>.Instance);
    }

    public static async Task<Site> CreateAsync(IxvotixDatabaseProvider provider)
    {
        var contexts = await EngineConnectionTests.ContextsAsync(provider);
        // Forget runs after the fresh database exists and before any user is created in it, so no
        // role cached by an earlier test can attach to a user id that this database hands out
        // again.
        AccountRoles.Forget();
        return new(contexts);
    }

    /// <summary>
    /// Each read of this property builds a new TwoFactorService; a test that needs one service
    /// across several steps keeps it in a variable.
    /// </summary>
    public TwoFactorService TwoFactor => new(Contexts, Queries, Hasher, Protection, TimeProvider.System);

    public async Task<long> UserAsync(string name, bool admin = false)
    {
        await using var db = await Contexts.CreateDbContextAsync();
        // The first name equals the login name, the email is empty and each user gets a new
        // security stamp; the id returned is the one the database assigned on save.
        var user = new User { Username = name, Firstname = name, Lastname = "Test", Email = "", IsIxvotixAdmin = admin, SecurityStamp = Guid.NewGuid().ToString() };
        // Hashing after the object is built lets the hasher see the user it hashes for; every user
        // shares this password, which SignInAsync relies on.
        user.Password = Hasher.HashPassword(user, "Kastanienbaum7");
        db.User.Add(user);
        await db.SaveChangesAsync();
        return user.Id;
    }

    /// <summary>
    /// Call this before a second factor is confirmed: after that, the two-factor test reads
    /// Pending, not Principal, from the same authentication call.
    /// </summary>
    public async Task<ClaimsPrincipal> SignInAsync(string name) =>
        (await Queries.AuthenticateAsync(new(name, "Kastanienbaum7"), "Cookies", default)).Principal!;
}

/// <summary>
/// Tests in the Accounts collection run one after another, so the role cache that Site clears is
/// never shared by tests running at once.
/// </summary>
[Collection("Accounts")]
public class AccountTests
{
    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task PasswordSignsInAndTenFailuresLockTheName(IxvotixDatabaseProvider provider)
    {
        var site = await Site.CreateAsync(provider);
        await site.UserAsync("anna");

        // Signing in as ANNA while the account is stored as anna shows that the name is matched
        // without regard to case.
        var principal = await site.SignInAsync("ANNA");
        Assert.True(await site.Queries.IsSessionValidAsync(principal));
        // One wrong password yields no principal but does not lock yet; the loop then adds
        // MaximumFailures more failures, and only the last attempt's result is kept in locked.
        Assert.Null((await site.Queries.AuthenticateAsync(new("anna", "falsch-falsch"), "Cookies", default)).Principal);

        var locked = false;
        for (var i = 0; i < LoginGuard.MaximumFailures; i++)
            locked = (await site.Queries.AuthenticateAsync(new("anna", "falsch-falsch"), "Cookies", default)).Locked;
        Assert.True(locked);
        // Once the name is locked, even the right password is refused, reporting Locked and giving
        // no principal.
        var outcome = await site.Queries.AuthenticateAsync(new("anna", "Kastanienbaum7"), "Cookies", default);
        Assert.True(outcome.Locked);
        Assert.Null(outcome.Principal);
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task SecondFactorTakesACodeOnceAndARecoveryCodeOnce(IxvotixDatabaseProvider provider)
    {
        var site = await Site.CreateAsync(provider);
        var id = await site.UserAsync("berta");
        var twoFactor = site.TwoFactor;
        var principal = await site.SignInAsync("berta");
        // BeginAsync stores a protected TOTP secret on the user row; the test reads it straight
        // from the database rather than from the returned value.
        Assert.NotNull(await twoFactor.BeginAsync(principal, default));
        await using (var db = await site.Contexts.CreateDbContextAsync())
        {
            var stored = await db.User.Where(x => x.Id == id).Select(x => x.TotpSecret).SingleAsync();
            // Unprotect needs the purpose string the service used and the same ephemeral provider;
            // the plain value is the secret in Base64.
            var secret = Convert.FromBase64String(site.Protection.CreateProtector("Ixvotix.TwoFactor.Secret").Unprotect(stored!));
            // RFC 6238 steps are 30 seconds of Unix time, so for example 95 s falls in step 3.
            var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            // Confirming with the previous step's code shows that a code one step old is still
            // accepted, and the reply carries the recovery codes.
            var confirmed = await twoFactor.ConfirmAsync(principal, new(Code(secret, step - 1)), default);
            Assert.Equal("Saved", confirmed.Code);
            var recovery = confirmed.RecoveryCodes![0];

            // With the second factor on, password sign-in returns a pending step; the same pending
            // object is reused for every attempt below.
            var pending = (await site.Queries.AuthenticateAsync(new("berta", "Kastanienbaum7"), "Cookies", default)).Pending!;
            // A code five steps (150 s) ahead is refused, and the reply still carries a pending
            // step for another try.
            var wrong = await site.Queries.CompleteAsync(pending, Code(secret, step + 5), twoFactor, "Cookies", default);
            Assert.Null(wrong.Principal);
            Assert.NotNull(wrong.Pending);
            // The current step's code works once; the identical code sent straight after is
            // refused.
            Assert.NotNull((await site.Queries.CompleteAsync(pending, Code(secret, step), twoFactor, "Cookies", default)).Principal);
            Assert.Null((await site.Queries.CompleteAsync(pending, Code(secret, step), twoFactor, "Cookies", default)).Principal);
            // A recovery code typed in lower case is accepted, and the same code is then refused
            // in its issued form, so it is spent after one use.
            Assert.NotNull((await site.Queries.CompleteAsync(pending, recovery.ToLowerInvariant(), twoFactor, "Cookies", default)).Principal);
            Assert.Null((await site.Queries.CompleteAsync(pending, recovery, twoFactor, "Cookies", default)).Principal);
        }
    }

    // RFC 6238 with HMAC-SHA1 and six digits, as the authenticator app computes it.
    internal static string Code(byte[] secret, long step)
    {
        // TOTP hashes the step as an 8-byte big-endian counter; on a little-endian host
        // BitConverter writes the byte-reversed long in exactly that order.
        var hash = HMACSHA1.HashData(secret, BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(step)));
        // Dynamic truncation: the low four bits of the last hash byte give an offset from 0 to 15,
        // and a 20-byte SHA-1 hash has at least four bytes from any such offset.
        var offset = hash[^1] & 0x0f;
        // Masking the top bit leaves a non-negative 31-bit number.
        var value = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7fffffff;
        // Six digits are kept, with leading zeros, so 1234567 gives 234567 and 42 gives 000042.
        return (value % 1_000_000).ToString("D6");
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task OnlyAdminsSaveAccountsAndOnlyTenantAdminsSaveMembers(IxvotixDatabaseProvider provider)
    {
        var site = await Site.CreateAsync(provider);
        var admin = await site.UserAsync("chef", admin: true);
        var worker = await site.UserAsync("dora");
        long tenant;
        await using (var db = await site.Contexts.CreateDbContextAsync())
        {
            // The site admin chef owns the tenant; dora joins it as an IxvotixUser member, not as
            // a tenant admin.
            var row = new Tenant { Name = "Familie", Owner = admin, CreationDate = DateTime.UtcNow };
            db.Tenant.Add(row);
            await db.SaveChangesAsync();
            db.TenantRole.Add(new() { IdTenant = row.Id, IdUser = worker, Role = Roles.IxvotixUser, CreationDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
            tenant = row.Id;
        }
        var accounts = new AccountService(site.Contexts, site.Queries, site.Hasher);
        var chef = await site.SignInAsync("chef");
        var dora = await site.SignInAsync("dora");
        var emil = new AccountInput("emil", "Emil", "Test", "Kastanienbaum7", false);

        // Creating an account needs a site admin: dora is refused, chef succeeds, and saving the
        // same name a second time reports AccountExists.
        Assert.Equal("Forbidden", (await accounts.SaveAccountAsync(dora, null, emil, default)).Code);
        Assert.Equal("Saved", (await accounts.SaveAccountAsync(chef, null, emil, default)).Code);
        Assert.Equal("AccountExists", (await accounts.SaveAccountAsync(chef, null, emil, default)).Code);

        var member = new MemberInput("emil", Roles.Viewer);
        // dora belongs to the tenant but has no admin role, so she cannot add members; chef can,
        // here making emil a TenantAdmin.
        Assert.Equal("Forbidden", (await accounts.SaveMemberAsync(dora, tenant, member, default)).Code);
        Assert.Equal("Saved", (await accounts.SaveMemberAsync(chef, tenant, member with { Role = Roles.TenantAdmin }, default)).Code);
        var emilSignedIn = await site.SignInAsync("emil");
        // emil's new sign-in carries his new role, which lets him add dora as a Viewer.
        Assert.Equal("Saved", (await accounts.SaveMemberAsync(emilSignedIn, tenant, new("dora", Roles.Viewer), default)).Code);
        // Saving emil, the tenant admin added above, as a mere Viewer is refused with LastAdmin.
        Assert.Equal("LastAdmin", (await accounts.SaveMemberAsync(emilSignedIn, tenant, member, default)).Code);
    }
}
