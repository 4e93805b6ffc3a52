using System.Net.Http.Json;
using System.Text.Json;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

// The running app on MariaDB with one Ixvotix administrator ("ada") who owns a tenant, signed in over the mobile API.
public sealed class PagesApp : IAsyncLifetime
{
    public RunningApp App = null!;
    public HttpClient Client = null!;
    public long Tenant;

    public async Task InitializeAsync()
    {
        App = await RunningApp.StartAsync();
        Tenant = await App.AddUserAsync("ada", "Wanderdüne-42");
        await using (var db = App.Database()) await db.User.Where(x => x.Username == "ada").ExecuteUpdateAsync(x => x.SetProperty(u => u.IsIxvotixAdmin, true));
        Client = await App.SignedInClientAsync("ada", "Wanderdüne-42");
    }

    public async Task<WorkspaceAction> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path.Replace("~", $"/api/mobile/workspace/{Tenant}")) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) };
        return (await (await Client.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<WorkspaceAction>())!;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await App.DisposeAsync();
    }
}

public class PagesTests2(PagesApp site) : IClassFixture<PagesApp>
{
    [Fact]
    public async Task EventsAreSavedSharedAndDeletedWithARebase()
    {
        Assert.Equal("Invalid", (await site.SendAsync(HttpMethod.Post, "~/events", new EventInput("", "", DateTime.UtcNow, DateTime.UtcNow))).Code);
        var saved = await site.SendAsync(HttpMethod.Post, "~/events", new EventInput("sommer", "Sommer", new(2026, 7, 1), new(2026, 7, 14)));
        Assert.Equal("Saved", saved.Code);
        var share = await (await site.Client.PostAsJsonAsync($"/api/mobile/workspace/{site.Tenant}/events/{saved.Id}/shares", new ShareRequest(7))).Content.ReadFromJsonAsync<LinkCreated>();
        Assert.False(string.IsNullOrEmpty(share!.Token));
        Assert.Equal("RebaseStarted", (await site.SendAsync(HttpMethod.Delete, $"~/events/{saved.Id}?rebase=true")).Code);
    }

    [Fact]
    public async Task ANewTenantsDefaultRulesReadInTheRuleEditor()
    {
        var draft = new SetupDraft { TenantName = "Zweiter", DetectionWidth = 640, DetectionHeight = 640 };
        draft.Sources.Add(new SetupSource { Path = "/tmp" });
        draft.Outputs.Add(new SetupOutput { Name = "Sortiert", Path = "/tmp" });
        (await site.Client.PostAsJsonAsync("/api/mobile/tenants", draft)).EnsureSuccessStatusCode();
        await using var db = site.App.Database();
        var rules = await db.RuleSet.Where(x => db.Tenant.Any(t => t.Id == x.IdTenant && t.Name == "Zweiter")).Select(x => x.Rules).SingleAsync();
        Assert.All(RuleFormat.Parse(rules, out var problem)!, rule => Assert.NotEqual("", rule.PathMask));
        Assert.Null(problem);
    }

    [Fact]
    public async Task SettingsAndSchedulesAreSaved()
    {
        Assert.Equal("Saved", (await site.SendAsync(HttpMethod.Put, "~/settings", new TenantPreferences(640, 640, false, true, Thumbnails: true, TimeZone: "Europe/Berlin"))).Code);
        Assert.Equal("Saved", (await site.SendAsync(HttpMethod.Post, "~/schedules", new ScheduleInput("Work", "02:00", 127, true, null))).Code);
        await using var db = site.App.Database();
        Assert.Equal("Europe/Berlin", await db.Config.Where(x => x.Id == site.Tenant).Select(x => x.TimeZone).SingleAsync());
        Assert.Equal(1, await db.ExecutionSchedule.CountAsync(x => x.IdTenant == site.Tenant));
    }

    [Fact]
    public async Task SystemSettingsAreSavedAndSemanticSearchWaitsForItsCheck()
    {
        var mail = new MailSettings(true, "127.0.0.1", 2525, "None", "", "", false, "ixvotix@example.org");
        Assert.Equal("Saved", (await site.SendAsync(HttpMethod.Put, "/api/mobile/system", new SystemSettingsInput(new BackupSettings(false, "02:30", "", 14, ""), mail))).Code);
        await using var db = site.App.Database();
        Assert.Equal("127.0.0.1", await db.SystemSetting.Where(x => x.Name == "Mail.Host").Select(x => x.Value).SingleAsync());
        Assert.NotEqual("Saved", (await site.SendAsync(HttpMethod.Put, "/api/mobile/system/semantic", new SemanticSwitch(true))).Code);
    }

    [Fact]
    public async Task OnlyAnOfflineEngineIsDeleted()
    {
        long Add(IxvotixDbContext db, string name, DateTime seen)
        {
            var engine = new ExecutionEngine { Name = name, InstanceKey = Guid.NewGuid(), Host = "127.0.0.1", LastSeen = seen, IsEnabled = true, IsRunning = true, ExecutionProviders = "[]", CreationDate = seen };
            db.ExecutionEngine.Add(engine);
            db.SaveChanges();
            return engine.Id;
        }
        await using var db = site.App.Database();
        var (online, offline) = (Add(db, "da", DateTime.UtcNow), Add(db, "weg", DateTime.UtcNow.AddDays(-3)));
        Assert.NotEqual("Deleted", (await site.SendAsync(HttpMethod.Delete, $"/api/mobile/engines/{online}")).Code);
        Assert.Equal("Deleted", (await site.SendAsync(HttpMethod.Delete, $"/api/mobile/engines/{offline}")).Code);
    }

    [Fact]
    public async Task AnInvitationIsAcceptedOnceAndAnUnknownTokenIsNamed()
    {
        var token = (await (await site.Client.PostAsJsonAsync($"/api/mobile/workspace/{site.Tenant}/invitations", new InvitationRequest(Roles.IxvotixUser, 7)))
            .Content.ReadFromJsonAsync<LinkCreated>())!.Token!;
        var options = new DbContextOptionsBuilder<IxvotixDbContext>();
        options.UseIxvotix(site.App.Provider, site.App.ConnectionString);
        var contexts = new PooledDbContextFactory<IxvotixDbContext>(options.Options);
        var hasher = new PasswordHasher<User>();
        var admin = new AdminService(contexts, new IxvotixQueries(contexts, hasher, new LoginGuard(TimeProvider.System), NullLogger<IxvotixQueries>.Instance), hasher);
        var nina = new InvitationAccept("nina", "Nina", "Neu", "Obstgarten-2026");

        Assert.Equal("InvitationInvalid", (await admin.AcceptInvitationAsync(null, "gibt-es-nicht", nina, default)).Code);
        Assert.Equal("InvitationAccountCreated", (await admin.AcceptInvitationAsync(null, token, nina, default)).Code);
        Assert.Equal("InvitationInvalid", (await admin.AcceptInvitationAsync(null, token, nina with { Username = "nino" }, default)).Code);
    }
}

// The actions of /users that AccountTests does not take.
[Collection("Accounts")]
public class UsersPageTests
{
    private static async Task<(Site Site, AccountService Accounts, long Tenant, long Chef, long Dora)> SiteAsync()
    {
        var site = await Site.CreateAsync(IxvotixDatabaseProvider.MySql);
        var chef = await site.UserAsync("chef", admin: true);
        var dora = await site.UserAsync("dora");
        await using var db = await site.Contexts.CreateDbContextAsync();
        var tenant = new Tenant { Name = "Familie", Owner = chef, CreationDate = DateTime.UtcNow };
        tenant.TenantRole.Add(new() { IdUser = chef, Role = Roles.TenantAdmin, CreationDate = DateTime.UtcNow });
        tenant.TenantRole.Add(new() { IdUser = dora, Role = Roles.IxvotixUser, CreationDate = DateTime.UtcNow });
        db.Tenant.Add(tenant);
        await db.SaveChangesAsync();
        return (site, new AccountService(site.Contexts, site.Queries, site.Hasher), tenant.Id, chef, dora);
    }

    [Fact]
    public async Task OnlyAManagerRemovesAMember()
    {
        var (site, accounts, tenant, chefId, doraId) = await SiteAsync();
        var (chef, dora) = (await site.SignInAsync("chef"), await site.SignInAsync("dora"));
        Assert.Equal("Forbidden", (await accounts.RemoveMemberAsync(dora, tenant, chefId, default)).Code);
        Assert.Equal("Saved", (await accounts.RemoveMemberAsync(chef, tenant, doraId, default)).Code);
    }

    [Fact]
    public async Task ProfileAndPasswordAreTheOwnersAndTheOldPasswordIsChecked()
    {
        var (site, accounts, _, _, _) = await SiteAsync();
        var dora = await site.SignInAsync("dora");
        Assert.Equal("Saved", (await accounts.SaveProfileAsync(dora, new ProfileInput("Dora", "Neu", "dora@example.org"), default)).Code);
        Assert.Equal("WrongPassword", (await accounts.ChangePasswordAsync(dora, new PasswordChange("falsch-falsch", "Lindenblatt-9"), default)).Code);
        Assert.Equal("PasswordChanged", (await accounts.ChangePasswordAsync(dora, new PasswordChange("Kastanienbaum7", "Lindenblatt-9"), default)).Code);
        Assert.True((await site.Queries.AuthenticateAsync(new("dora", "Lindenblatt-9"), "Cookies", default)).Principal is not null);
    }

    [Fact]
    public async Task AnAdminResetsTwoFactorAndDeletesOtherAccountsOnly()
    {
        var (site, accounts, _, chefId, doraId) = await SiteAsync();
        var chef = await site.SignInAsync("chef");
        await using var db = await site.Contexts.CreateDbContextAsync();
        await db.User.Where(x => x.Id == doraId).ExecuteUpdateAsync(x => x.SetProperty(u => u.TotpSecret, "geheim").SetProperty(u => u.TotpEnabledTime, DateTime.UtcNow));

        Assert.Equal("Saved", (await site.TwoFactor.ResetAsync(chef, doraId, default)).Code);
        Assert.Null(await db.User.Where(x => x.Id == doraId).Select(x => x.TotpEnabledTime).SingleAsync());
        Assert.Equal("OwnAccount", (await accounts.DeleteAccountAsync(chef, chefId, default)).Code);
        Assert.Equal("Saved", (await accounts.DeleteAccountAsync(chef, doraId, default)).Code);
        Assert.False(await db.User.AnyAsync(x => x.Id == doraId));
    }
}
