/*
 * Checks a setup draft and then saves it in one transaction, under a database lock. On a first run
 * the draft creates the first administrator account. Otherwise the current signed-in administrator
 * adds another tenant. All input checks run before any connection is opened. After that a named
 * lock serialises setups against the same database. Inside the transaction the tenant is saved
 * first so its generated id exists, then the storage credentials so their ids exist, and last the
 * source configurations, output folders, rule sets and optional execution request that refer to
 * those ids. The engine is notified only after commit, and the lock is released in the finally
 * block.
 */
using System.Data;
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Validates and atomically persists the complete first-run or additional setup wizard.</summary>
internal sealed class IxvotixSetup(IDbContextFactory<IxvotixDbContext> contexts,
        IPasswordHasher<User> hasher, EngineConnection engine)
{
    /// <summary>True until the platform has its first ordinary user.</summary>
    public async Task<bool> IsRequiredAsync(CancellationToken cancellation = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellation);
        // Setup counts as required while the User table has no rows at all.
        return !await db.User.AnyAsync(cancellation);
    }

    /// <summary>Persists one setup draft or reports the user-facing validation result.</summary>
    public async Task<SetupResponse> SaveAsync(SetupDraft draft, bool firstRun, ClaimsPrincipal? principal,
        CancellationToken cancellation = default)
    {
        var account = draft.Account;
        // userId is only parsed when firstRun is false; on a first run it stays 0 and is never
        // read.
        long userId = 0;
        if (firstRun)
        {
            // Length limits apply to trimmed text: 50 for username and first name, 100 for last
            // name. The password is also checked against the username.
            if (account is null || !ValidText(account.Username, 50)
                || !ValidText(account.Firstname, 50)
                || !ValidText(account.Lastname, 100)
                || PasswordRules.Problem(account.Password, account.Username) is not null)
                return new(SetupResult.Invalid);
        }
        else if (!SessionEndpoints.IsCurrent(principal)
            || !long.TryParse(principal!.FindFirstValue(ClaimTypes.NameIdentifier), out userId))
            return new(SetupResult.CurrentRequired);
        // Draft and detection-size checks apply to both modes, and they run before any database
        // work.
        if (!ValidDraft(draft) || InferenceSettings.ValidateDetection(draft.DetectionWidth, draft.DetectionHeight) is not null)
            return new(SetupResult.Invalid);
        // The loops further down pair storage.Sources[i] with draft.Sources[i] and
        // storage.Outputs[i] with draft.Outputs[i] by index, so they rely on Prepare keeping the
        // draft's order.
        var storage = StorageConfiguration.Prepare(draft, true);
        if (storage.Problem is not null)
            return new(SetupResult.Invalid);
        await using var db = await contexts.CreateDbContextAsync(cancellation);
        // The connection is opened explicitly so that the lock, the transaction and the release in
        // finally all use the same open connection.
        await db.Database.OpenConnectionAsync(cancellation);
        var connection = db.Database.GetDbConnection();
        // The key is the uppercase hex of a SHA-256 hash (64 characters) of the database name.
        // Setups against the same database therefore exclude each other, while other databases get
        // a different key.
        var lockKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Ixvotix setup " + connection.Database)));
        // Waits up to 10 seconds. On failure the method returns before the try block, so no
        // release is attempted for a lock it never held.
        if (!await NamedLock.AcquireAsync(db.Provider, connection, lockKey, TimeSpan.FromSeconds(10), cancellation))
            return new(SetupResult.AnotherRunning);
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync(cancellation);
            User? admin;
            if (firstRun)
            {
                // Checked again under the lock because a concurrent first run may have created a
                // user after IsRequiredAsync returned true.
                if (await db.User.AnyAsync(cancellation)) return new(SetupResult.AlreadyConfigured);
                admin = new User
                {
                    Username = account!.Username.Trim(), Firstname = account.Firstname.Trim(),
                    Lastname = account.Lastname.Trim(), SecurityStamp = Guid.NewGuid().ToString()
                };
                // The user object is built before hashing because the hasher receives it together
                // with the plain password.
                admin.Password = hasher.HashPassword(admin, account.Password);
                admin.IsIxvotixAdmin = true;
            }
            else
            {
                // Revalidate the current user and administrative role after taking the
                // platform lock. An invalidated browser session cannot append another tenant.
                admin = await db.User.FindAsync([userId], cancellation);
                if (admin is null || !SessionEndpoints.MatchesStamp(principal,
                        admin.SecurityStamp, admin.Password))
                    return new(SetupResult.CurrentRequired);
                if (!admin.IsIxvotixAdmin)
                    return new(SetupResult.AdministratorRequired);
                var name = draft.TenantName.Trim();
                // The tenant name must be unique among this owner's tenants. The comparison goes
                // through WhereIgnoreCase for the current provider.
                if (await db.Tenant.WhereIgnoreCase(db.Provider, row => row.Owner == userId && row.Name == name)
                    .AnyAsync(cancellation))
                    return new(SetupResult.TenantNameExists);
            }
            // On a first run the admin is a new, unsaved user, and it is inserted through this
            // navigation when the changes are saved.
            var tenant = new Tenant
            {
                OwnerNavigation = admin,
                Name = draft.TenantName.Trim(),
                Description = string.IsNullOrWhiteSpace(draft.Description) ? null : draft.Description.Trim(),
                CreationDate = DateTime.UtcNow,
                Config = new Config
                {
                    DetectionWidth = draft.DetectionWidth, DetectionHeight = draft.DetectionHeight,
                    DetectionUseOriginalSize = draft.DetectionUseOriginalSize,
                    NightlyMaintenance = true, Thumbnails = draft.Thumbnails
                }
            };
            db.Tenant.Add(tenant);
            tenant.TenantRole.Add(new TenantRole
            {
                IdUserNavigation = admin,
                Role = "TenantAdmin", CreationDate = DateTime.UtcNow
            });
            // This first save assigns tenant.Id, which the credentials, source configurations,
            // output folders, rule sets and request below all need.
            await db.SaveChangesAsync(cancellation);
            // Credentials are shared per AccessId (ordinal comparison). Two storages with the same
            // AccessId reuse one row, and the number in each name comes from the dictionary count:
            // "Adapter 1", then "Adapter 2".
            var credentials = new Dictionary<string, StorageCredential>(StringComparer.Ordinal);
            // ToList runs ResolveCredential right away, so new credentials are added to the
            // context before the next SaveChangesAsync.
            var sources = storage.Sources.Select(ResolveCredential).ToList();
            var outputs = storage.Outputs.Select(ResolveCredential).ToList();
            StorageCredential? ResolveCredential(ConfiguredStorage storage)
            {
                // When any of CredentialType, Secret or AccessId is missing, no credential is
                // created, and the settings are saved without a CredentialID.
                if (storage.CredentialType is null || storage.Secret is null || storage.AccessId is null) return null;
                if (!credentials.TryGetValue(storage.AccessId, out var credential))
                {
                    credential = new StorageCredential
                    {
                        IdTenant = tenant.Id,
                        Name = $"{(storage.Adapter.Name.Length == 0 ? storage.Adapter.Id : storage.Adapter.Name)} {credentials.Count + 1}",
                        CredentialType = storage.CredentialType,
                        Secret = JsonSerializer.Serialize(storage.Secret),
                        ModifiedAt = DateTime.UtcNow
                    };
                    credentials[storage.AccessId] = credential;
                    db.StorageCredential.Add(credential);
                }
                return credential;
            }
            // Do not expose partially created platform accounts. Source and output
            // credentials must commit together; a failed atomic fan-out must expose none.
            await db.SaveChangesAsync(cancellation);
            // DeleteSourceFiles comes from the draft entry that has the same index as the prepared
            // source.
            for (var i = 0; i < storage.Sources.Count; i++)
                db.JobSourceConfig.Add(new JobSourceConfig
                {
                    IdConfig = tenant.Id, AdapterType = storage.Sources[i].Adapter.Id,
                    AdapterConfig = SerializeStorageSettings(storage.Sources[i], sources[i]),
                    DeleteSourceFiles = draft.Sources[i].DeleteSourceFiles
                });
            // Each output folder gets its own default rule set, linked through the navigation
            // property because the folder id does not exist yet.
            for (var i = 0; i < storage.Outputs.Count; i++)
            {
                var output = new BaseOutputFolder
                {
                    IdConfig = tenant.Id, Name = draft.Outputs[i].Name.Trim(),
                    PersistenceAdapterType = storage.Outputs[i].Adapter.Id,
                    PersistenceAdapterConfig = SerializeStorageSettings(storage.Outputs[i], outputs[i])
                };
                db.BaseOutputFolder.Add(output);
                db.RuleSet.Add(DefaultRuleSet(tenant.Id, output));
            }
            ExecutionRequest? request = null;
            if (draft.PerformanceProfile is { } profile)
            {
                // Queue while the transaction is still open.
                var now = DateTime.UtcNow;
                request = new ExecutionRequest
                {
                    IdTenant = tenant.Id, IdUserNavigation = admin,
                    ExecutionType = "PerformanceAdjustment", PlannedExecutionDate = now, CreationDate = now,
                    Status = "NEU",
                    ExecutionParameters = JsonSerializer.Serialize(new Dictionary<string, string> { ["profile"] = profile })
                };
                db.ExecutionRequest.Add(request);
            }
            await db.SaveChangesAsync(cancellation);
            await transaction.CommitAsync(cancellation);
            // The engine is triggered only after commit, so the request row is already persisted.
            // If triggering throws, the exception propagates even though the setup has been
            // committed.
            if (request is not null) await engine.TriggerAsync(tenant.Id, request.Id);
            return new(SetupResult.Success, tenant.Id);
        }
        finally
        {
            // The release is skipped when the connection is no longer open.
            if (connection.State == ConnectionState.Open)
                await NamedLock.ReleaseAsync(db.Provider, connection, lockKey);
        }
    }

    /// <summary>Default reusable rules for the built-in event scenario and media archive.</summary>
    internal static RuleSet DefaultRuleSet(long tenant, BaseOutputFolder folder)
    {
        // The language is fixed when the rule set is created: a "de" UI culture stores German rule
        // names, and any other culture stores English ones.
        var german = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        // The first rule has one criterion, that Event.Name exists. The second has no criteria.
        // Both path masks start with a ${YEAR} segment and end with the item name plus its
        // extension.
        var rules = new
        {
            Rules = new object[]
            {
                new { Name = german ? "Ereignisse" : "Events", Criteria = new object[]
                    { new { Field = "Event.Name", Operator = "exists", Value = true } },
                    PathMask = "${YEAR}/${Event.Name}/${MediaItem.Name}${extension}" },
                new { Name = german ? "Alle übrigen Medien" : "All other media", Criteria = Array.Empty<object>(),
                    PathMask = "${YEAR}/${DATE}/${MediaItem.Name}${extension}" }
            }
        };
        // The rule set name joins the prefix and the folder name, for example "Default – Archive".
        return new RuleSet
        {
            IdTenant = tenant, BaseOutputFolder = folder, IsActive = true,
            Name = (german ? "Standard – " : "Default – ") + folder.Name,
            Rules = JsonSerializer.Serialize(rules)
        };
    }
    internal static string SerializeStorageSettings(ConfiguredStorage storage, StorageCredential? credential)
    {
        // Settings get a copied dictionary with CredentialID added, so storage.Settings itself is
        // not changed. credential.Id is only set after the credentials have been saved.
        var settings = credential is null ? storage.Settings
            : new Dictionary<string, object?>(storage.Settings) { ["CredentialID"] = credential.Id };
        return JsonSerializer.Serialize(settings);
    }
    /// <summary>
    /// The length is measured after trimming, so "  abc  " counts as 3. Control characters are
    /// rejected anywhere in the untrimmed value.
    /// </summary>
    private static bool ValidText(string? value, int maxLength) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= maxLength && !value.Any(char.IsControl);
    /// <summary>
    /// Requires 1 to 10 sources and 1 to 10 outputs, and a description of at most 2000 characters
    /// before trimming. Output names must be unique case-insensitively after trimming, so "Archive"
    /// and " archive" cannot both appear.
    /// </summary>
    private static bool ValidDraft(SetupDraft draft) => ValidText(draft.TenantName, 100)
        && !(draft.Description?.Length > 2000)
        && draft.Sources is { Count: >= 1 and <= 10 }
        && draft.Outputs is { Count: >= 1 and <= 10 }
        && draft.Outputs.All(output => output is not null && ValidText(output.Name, 50))
        && draft.Outputs.Select(output => output.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == draft.Outputs.Count
        && (draft.PerformanceProfile is null || PerformanceAdjustment.IsProfile(draft.PerformanceProfile));
}
