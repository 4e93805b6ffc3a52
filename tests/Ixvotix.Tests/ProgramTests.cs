/*
 * Integration tests that drive the real web app over HTTP, each starting its own process and
 * database through RunningApp and talking to it as a browser or the mobile client would. Web
 * sign-in posts the login form with the antiforgery token scraped from the login page and reads
 * where the response redirects. The mobile flow logs in, exchanges the refresh token for a new
 * access token, and uses that as a Bearer header. Each test disposes its app at the end, which
 * kills the process.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixvotix.Data;

namespace Ixvotix.Tests;

// The app as Program.cs joins it, started on 127.0.0.1 against a fresh database.
public class ProgramTests
{
    /// <summary>
    /// Every test gets its own app and database, so no state carries over between tests.
    /// </summary>
    [Fact]
    public async Task FreshAppAnswersHealthAndOffersFirstSetupOnlyOverHttps()
    {
        await using var app = await RunningApp.StartAsync();
        using var client = app.Client();
        // A second client on the plain HTTP endpoint, used to show that the setup dialog is
        // withheld there.
        using var plain = new HttpClient { BaseAddress = app.Http };

        // 503 without an engine online; the database is reached.
        var health = await (await client.GetAsync("/health")).Content.ReadFromJsonAsync<JsonElement>();

        // The body is still parsed even though the status is 503, because the health report names
        // each part it checked.
        Assert.Equal("Ok", health.GetProperty("database").GetString());
        // On a fresh database with no users, the login page offers first setup, but only when it
        // is requested over HTTPS.
        Assert.Contains("setup-dialog", await client.GetStringAsync("/login"));
        Assert.DoesNotContain("setup-dialog", await plain.GetStringAsync("/login"));
    }

    [Fact]
    public async Task WebLoginSignsInOnlyWithTheRightPasswordAndNotTooOften()
    {
        await using var app = await RunningApp.StartAsync();
        await app.AddUserAsync("anna", "Geheim-Passwort-1");
        using var client = app.Client();
        var page = await client.GetStringAsync("/login");
        // The antiforgery token sits in a hidden field; the matching cookie stays in the client's
        // cookie store, and both must be sent with the form.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;

        // The client does not follow redirects, so the Location header shows where the app sends
        // the browser after each attempt.
        async Task<string?> LoginAsync(string password) => (await client.PostAsync("/session/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "anna", ["password"] = password, ["__RequestVerificationToken"] = token
        }))).Headers.Location?.OriginalString;

        // Two attempts so far, one wrong and one right. With the 17 below that makes 19; the next
        // is the 20th and is still allowed, and the 21st is refused.
        Assert.Equal("/login?error=credentials", await LoginAsync("falsch"));
        Assert.Equal("/", await LoginAsync("Geheim-Passwort-1"));
        // 20 sign-ins a minute from one address; the 21st is sent back to the login page.
        for (var i = 0; i < 17; i++) await LoginAsync("falsch");
        Assert.NotEqual("/login?error=rate", await LoginAsync("falsch"));
        Assert.Equal("/login?error=rate", await LoginAsync("falsch"));
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task MobileTokensOpenTheWorkspaceAndNothingElseDoes(IxvotixDatabaseProvider provider)
    {
        await using var app = await RunningApp.StartAsync(provider);
        var tenant = await app.AddUserAsync("ben", "Geheim-Passwort-2");
        using var client = app.Client();

        // Without a Bearer token the workspace API refuses the request.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/api/mobile/workspace/{tenant}/tags")).StatusCode);
        var login = await (await client.PostAsJsonAsync("/api/mobile/login", new { username = "ben", password = "Geheim-Passwort-2" }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        // The access token from the refresh is used rather than the login's own, so the final
        // request only succeeds if refresh issues working tokens.
        var refreshed = await (await client.PostAsJsonAsync("/api/mobile/refresh", new { refreshToken = login.GetProperty("refreshToken").GetString() }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", refreshed.GetProperty("accessToken").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/mobile/workspace/{tenant}/tags")).StatusCode);
    }
}
