using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;

namespace Ixvotix.Tests;

// The jobs of the pages /, /activities, /media, /problems and /ai-findings through the mobile API routes, which call
// the same TenantWorkspaceService members as the pages' WebIxvotixClient; on MariaDB.
public class PagesTests1
{
    private const string Password = "Geheim-Passwort-1";

    private static async Task<(RunningApp App, HttpClient Client, long Tenant)> SignedInAsync()
    {
        var app = await RunningApp.StartAsync();
        var tenant = await app.AddUserAsync("ada", Password);
        return (app, await app.SignedInClientAsync("ada", Password), tenant);
    }

    private static async Task<JsonElement> GetAsync(HttpClient client, string path) =>
        await (await client.GetAsync(path)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();

    private static async Task<string?> PostAsync(HttpClient client, string path, object body) =>
        (await (await client.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("code").GetString();

    private static MediaItem Item(long tenant, string name, DateTime date, string? make = null) => new()
    {
        IdTenant = tenant, Name = name, RelativeLocation = name, CreationDate = date, MediaType = "Image",
        CaptureTimeUtc = date, DeviceMake = make
    };

    [Fact]
    public async Task DashboardCountsAndShowsAQueuedRequest()
    {
        var (app, client, tenant) = await SignedInAsync();
        await using var _ = app;
        await using (var db = app.Database())
        {
            db.ExecutionRequest.Add(new ExecutionRequest { IdTenant = tenant, ExecutionType = "Work", Status = "NEU", CreationDate = DateTime.UtcNow, PlannedExecutionDate = DateTime.UtcNow });
            db.MediaItem.Add(Item(tenant, "a.jpg", DateTime.UtcNow));
            await db.SaveChangesAsync();
        }

        var dashboard = await GetAsync(client, $"/api/mobile/dashboard?tenant={tenant}");

        Assert.Equal(1, dashboard.GetProperty("mediaItems").GetInt32());
        Assert.Equal("Queued", dashboard.GetProperty("recentRequests")[0].GetProperty("state").GetString());
    }

    [Fact]
    public async Task ActivitiesCreateCancelShowARunAndItsCameras()
    {
        var (app, client, tenant) = await SignedInAsync();
        await using var _ = app;
        var route = $"/api/mobile/workspace/{tenant}";
        var created = await (await client.PostAsJsonAsync($"{route}/requests", new NewExecution("Maintenance")))
            .Content.ReadFromJsonAsync<WorkspaceAction>();
        Assert.Equal("Queued", (await GetAsync(client, $"{route}/activity")).GetProperty("requests")[0].GetProperty("state").GetString());
        Assert.Equal("Saved", await PostAsync(client, $"{route}/requests/{created!.Id}/cancel", new { }));
        Assert.Equal("Cancelled", (await GetAsync(client, $"{route}/activity")).GetProperty("requests")[0].GetProperty("state").GetString());

        // A finished Work run (its OwnerToken a char(36) column) with a camera whose GPS time is known and a picture without a camera.
        long request;
        await using (var db = app.Database())
        {
            var now = DateTime.UtcNow;
            var work = new ExecutionRequest { IdTenant = tenant, ExecutionType = "Work", Status = "STARTED", CreationDate = now, PlannedExecutionDate = now };
            var camera = Item(tenant, "c.jpg", now.AddHours(-2), "Canon");
            camera.GpsTimeUtc = now.AddHours(-1);
            db.AddRange(work, camera, Item(tenant, "n.jpg", now));
            await db.SaveChangesAsync();
            var run = new Execution { IdTenant = tenant, IdExecutionRequest = work.Id, ExecutionType = "Work", StartTime = now, EndTime = now,
                OwnerToken = Guid.NewGuid().ToString(), CleanupComplete = true, RecoveryState = "Completed" };
            db.Add(run);
            await db.SaveChangesAsync();
            foreach (var item in db.MediaItem.Local)
                db.Job.Add(new Job { IdTenant = tenant, IdExecution = run.Id, ResultingMediaItem = item.Id, Status = 4, SubjectLocation = item.Name, LastChangeTime = now, StartTime = now, EndTime = now });
            await db.SaveChangesAsync();
            (request, var execution) = (work.Id, run.Id);

            var devices = await GetAsync(client, $"{route}/executions/{execution}/devices");
            Assert.Equal(1, devices.GetProperty("unknown").GetInt32());
            var suggestion = Assert.Single(devices.GetProperty("devices")[0].GetProperty("suggestions").EnumerateArray());
            Assert.Equal(("Gps", 3600), (suggestion.GetProperty("kind").GetString(), suggestion.GetProperty("seconds").GetInt32()));
        }

        var activity = await GetAsync(client, $"{route}/activity?requestId={request}");
        Assert.Equal("Completed", activity.GetProperty("run").GetProperty("state").GetString());
        Assert.False(activity.GetProperty("requests")[0].GetProperty("canCancel").GetBoolean());
        Assert.Equal(2, activity.GetProperty("run").GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task MediaSearchTagDetailsAndZip()
    {
        var (app, client, tenant) = await SignedInAsync();
        await using var _ = app;
        var route = $"/api/mobile/workspace/{tenant}";
        long id, tag;
        await using (var db = app.Database())
        {
            var item = Item(tenant, "sommer.jpg", new DateTime(2026, 5, 1));
            var other = new Tag { IdTenant = tenant, Name = "Urlaub" };
            db.AddRange(item, Item(tenant, "winter.jpg", new DateTime(2025, 1, 1)), other);
            await db.SaveChangesAsync();
            (id, tag) = (item.Id, other.Id);
        }

        Assert.Equal(1, (await GetAsync(client, $"{route}/media-items?query=jahr:2026")).GetProperty("total").GetInt32());
        Assert.Equal("Invalid", (await GetAsync(client, $"{route}/media-items?query=quatsch:1")).GetProperty("code").GetString());
        Assert.Equal("Tagged", await PostAsync(client, $"{route}/media-items/tag", new MediaItemTagging([id], tag)));
        Assert.Equal(id, (await GetAsync(client, $"{route}/media-items?query=tag:Urlaub")).GetProperty("matches")[0].GetProperty("id").GetInt64());
        Assert.Equal("Urlaub", (await GetAsync(client, $"{route}/media-items/{id}")).GetProperty("tags")[0].GetString());

        // The ZIP download is a route of the signed-in browser; without an engine the archive stays empty.
        using var browser = app.Client();
        var token = Regex.Match(await browser.GetStringAsync("/login"), "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        await browser.PostAsync("/session/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "ada", ["password"] = Password, ["__RequestVerificationToken"] = token
        }));
        using var zip = new ZipArchive(await (await browser.GetAsync($"/media/zip/{tenant}?ids={id}")).EnsureSuccessStatusCode().Content.ReadAsStreamAsync());
        Assert.Empty(zip.Entries);
    }

    [Fact]
    public async Task ProblemsAreAcknowledgedAndDeletedByARequest()
    {
        var (app, client, tenant) = await SignedInAsync();
        await using var _ = app;
        var route = $"/api/mobile/workspace/{tenant}";
        long[] ids;
        await using (var db = app.Database())
        {
            var items = new[] { Item(tenant, "a.jpg", DateTime.UtcNow), Item(tenant, "b.jpg", DateTime.UtcNow) };
            db.MediaItem.AddRange(items);
            await db.SaveChangesAsync();
            db.AddRange(items.Select(x => new MediaItemProblem { IdTenant = tenant, IdMediaItem = x.Id, Code = "Blurry" }));
            await db.SaveChangesAsync();
            ids = [.. items.Select(x => x.Id)];
        }

        Assert.Equal(2, (await GetAsync(client, $"{route}/problems")).GetProperty("total").GetInt32());
        Assert.Equal("Saved", await PostAsync(client, $"{route}/problems/acknowledge", new MediaItemSelection([ids[0]])));
        Assert.Equal("Saved", await PostAsync(client, $"{route}/media-items/delete", new MediaItemSelection([ids[1]])));

        // the acknowledged one is gone; the other stays until the engine has deleted it
        Assert.Equal(ids[1], (await GetAsync(client, $"{route}/problems")).GetProperty("mediaItems").EnumerateArray().Single().GetProperty("id").GetInt64());
        Assert.Equal("DeleteMediaItems", (await GetAsync(client, $"{route}/activity")).GetProperty("requests")[0].GetProperty("type").GetString());
    }

    [Fact]
    public async Task AiFindingsArePinnedAndHidden()
    {
        var (app, client, tenant) = await SignedInAsync();
        await using var _ = app;
        var route = $"/api/mobile/workspace/{tenant}/ai-findings";
        var findings = (await GetAsync(client, route)).GetProperty("findings");
        var (pinned, hidden) = (findings[1].GetProperty("id").GetInt64(), findings[0].GetProperty("id").GetInt64());

        (await client.PutAsJsonAsync($"{route}/{pinned}", new AiFindingFlags(true, false))).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync($"{route}/{hidden}", new AiFindingFlags(false, true))).EnsureSuccessStatusCode();

        var top = (await GetAsync(client, route)).GetProperty("findings")[0];
        Assert.Equal((pinned, "Pinned"), (top.GetProperty("id").GetInt64(), top.GetProperty("tier").GetString()));
        Assert.True((await GetAsync(client, route)).GetProperty("findings").EnumerateArray()
            .Single(x => x.GetProperty("id").GetInt64() == hidden).GetProperty("hidden").GetBoolean());
    }

    [Fact]
    public async Task MobileLoginAsksForTheSecondFactorOnceItIsOn()
    {
        var (app, client, _) = await SignedInAsync();
        await using var __ = app;
        var setup = await (await client.PostAsync("/api/mobile/account/two-factor/setup", null)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var secret = Base32(Regex.Match(setup.GetProperty("uri").GetString()!, "secret=([A-Z2-7]+)").Groups[1].Value);
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        Assert.Equal("Saved", await PostAsync(client, "/api/mobile/account/two-factor/confirm", new { code = AccountTests.Code(secret, step) }));

        using var phone = app.Client();
        var challenge = await phone.PostAsJsonAsync("/api/mobile/login", new { username = "ada", password = Password });
        Assert.Equal(HttpStatusCode.Accepted, challenge.StatusCode);
        var ticket = (await challenge.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ticket").GetString();
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.PostAsJsonAsync("/api/mobile/login/code", new { ticket, code = "000000" })).StatusCode);
        var signedIn = await (await phone.PostAsJsonAsync("/api/mobile/login/code", new { ticket, code = AccountTests.Code(secret, step + 1) }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(string.IsNullOrEmpty(signedIn.GetProperty("refreshToken").GetString()));
    }

    [Fact]
    public void TimeSuggestionsTakeClockPhotosAndGpsTimesApart()
    {
        var now = DateTime.UtcNow;
        TenantWorkspaceService.CapturedMediaItem Picture(DateTime? gps, DateTime? clock) =>
            new(1, "a.jpg", now, now, 0, "Exif", "Canon", null, null, null, gps, clock, null);

        var suggestions = TenantWorkspaceService.Suggestions([Picture(now.AddSeconds(60), null), Picture(null, now.AddSeconds(-30))], [], null);

        Assert.Equal([("Clock", -30, 1), ("Gps", 60, 1)], suggestions.Select(x => (x.Kind, x.Seconds, x.Evidence)));
    }

    private static byte[] Base32(string text)
    {
        var bits = string.Concat(text.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        return [.. Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2))];
    }
}
