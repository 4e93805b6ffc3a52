using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvotix.Tests;

// The AI server stand-in (stubs/ai-server) on a free port of 127.0.0.1, with model "m1" and key "secret".
public sealed class AiServerStandIn : IDisposable
{
    /// <summary>
    /// The port is picked once, in the static constructor, so every instance and every test uses
    /// the same Address.
    /// </summary>
    public static readonly string Address;
    private static readonly int Port;
    private readonly Process process;

    static AiServerStandIn()
    {
        Port = RunningApp.FreePort();
        Address = $"http://127.0.0.1:{Port}";
    }

    public AiServerStandIn()
    {
        var root = TextResourceTests.Root();
        // TextResourceTests.Root locates the stub script, and python3 is started from /usr/bin.
        process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            [Path.Combine(root, "stubs", "ai-server", "ai_server.py"), "--port", Port.ToString(), "--models", "m1", "--key", "secret"]))!;
        // Waits until the port accepts a TCP connection, trying 100 times 100 ms apart (about 10
        // s), and throws if it never does.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The AI stand-in did not start.");
    }

    public void Dispose()
    {
        process.Kill();
        // WaitForExit blocks until the killed process has ended.
        process.WaitForExit();
    }
}

public class AiTests : IClassFixture<AiServerStandIn>
{
    [Theory]
    [InlineData(AiInterfaces.Ollama)]
    [InlineData(AiInterfaces.Vllm)]
    [InlineData(AiInterfaces.LlamaCpp)]
    [InlineData(AiInterfaces.Whisper)]
    public async Task TestFindsTheModelAndNamesWhatIsWrong(string kind)
    {
        // For each interface kind the replies map to the same codes: Ok for m1 with the right key,
        // ModelMissing for an unknown model, Unauthorized for a wrong key, and Unreachable when
        // the address at port 1 gives no answer.
        Assert.Equal("Ok", (await AiClient.TestAsync(AiServerStandIn.Address, kind, "m1", "secret", default)).Code);
        Assert.Equal("ModelMissing", (await AiClient.TestAsync(AiServerStandIn.Address, kind, "m2", "secret", default)).Code);
        Assert.Equal("Unauthorized", (await AiClient.TestAsync(AiServerStandIn.Address, kind, "m1", "wrong", default)).Code);
        Assert.Equal("Unreachable", (await AiClient.TestAsync("http://127.0.0.1:1", kind, "m1", "secret", default)).Code);
    }

    /// <summary>
    /// Unlike the connection test, this theory runs without the Whisper kind.
    /// </summary>
    [Theory]
    [InlineData(AiInterfaces.Ollama)]
    [InlineData(AiInterfaces.Vllm)]
    [InlineData(AiInterfaces.LlamaCpp)]
    public async Task ChatAnswersTextAndPicturesInTheSchemasShape(string kind)
    {
        // The profile supplies the verify prompt, its JSON schema, the think setting and the
        // sampling, all passed along with the two questions.
        var profile = AiPrompts.Find("Qwen3VLThinking");
        var text = await AiClient.ChatAsync(AiServerStandIn.Address, kind, "m1", "secret", AiPrompts.Verify(profile),
            "Question A: Is a dog visible?\nQuestion B: Is a dog visible in the photo?", null, true, TimeSpan.FromSeconds(10), default,
            AiPrompts.VerifySchema(profile), profile.Think, profile.Sampling, true);
        Assert.True(AiClient.JsonAnswer(text)!["equivalent"]!.GetValue<bool>());

        var red = Resource("Ixvotix.Ai.MediaItems.red.png");
        // The second call sends the embedded red PNG with its media type and the German check
        // prompt, passing the later arguments by name.
        var image = await AiClient.ChatAsync(AiServerStandIn.Address, kind, "m1", "secret", AiPrompts.Check(profile, "de"),
            "Search: rote Dinge\nQuestion: Ist etwas Rotes zu sehen?", (red, "image/png"), jsonMode: true,
            timeout: TimeSpan.FromSeconds(10), ct: default, schema: AiPrompts.CheckSchema(profile));
        Assert.True(AiClient.JsonAnswer(image)!["match"]!.GetValue<bool>());

        // An unknown model is not turned into a code here: ChatAsync throws, and the exception
        // carries the 404.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AiClient.ChatAsync(AiServerStandIn.Address, kind, "m2", "secret",
            "s", "u", null, false, TimeSpan.FromSeconds(10), default));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public void JsonAnswerSkipsReasoningBeforeTheObject()
    {
        // Braces inside the think block and the code fence around the JSON are both skipped, so
        // the object found is the one after them.
        Assert.Equal(1, AiClient.JsonAnswer("<think>Maybe {it} is</think>\n```json\n{\"same\": 1, \"checks\": []}\n```")!["same"]!.GetValue<int>());
        // Text with no object gives null.
        Assert.Null(AiClient.JsonAnswer("No idea."));
    }

    [Fact]
    public void SearchSettingsClampCandidatesAndNeedACompleteTranslationService()
    {
        // With no setting the candidate count is 60; 3 is raised to 10 and 9000 lowered to 500.
        Assert.Equal(60, SearchSettings.Candidates(new Dictionary<string, string>()));
        Assert.Equal(10, SearchSettings.Candidates(new Dictionary<string, string> { ["Search.MaxCandidates"] = "3" }));
        Assert.Equal(500, SearchSettings.Candidates(new Dictionary<string, string> { ["Search.MaxCandidates"] = "9000" }));

        var settings = new Dictionary<string, string>
        {
            ["Translation.Enabled"] = "1", ["Translation.Address"] = "http://127.0.0.1:18434/v1", ["Translation.Model"] = "",
            ["Translation.ApiKey"] = "", ["Translation.SendNames"] = "1"
        };
        // Enabled with an empty model is incomplete, so no service is returned.
        Assert.Null(SearchSettings.Translation(settings));
        settings["Translation.Model"] = "m1";
        // Once a model is set, the empty key becomes null and SendNames "1" becomes true.
        Assert.Equal(new TranslationService("http://127.0.0.1:18434/v1", "m1", null, true), SearchSettings.Translation(settings));
        settings["Translation.Enabled"] = "0";
        // Setting Enabled to 0 gives null again, even though all other values are present.
        Assert.Null(SearchSettings.Translation(settings));
    }

    [Fact]
    public async Task SearchJobStoresTheFindingsTheServerGave()
    {
        var provider = IxvotixDatabaseProvider.MySql;
        var connectionString = await FreshDatabase.CreateAsync(provider);
        // The schema is created in the new database before any service uses it.
        await SchemaGuard.ValidateAsync(provider, connectionString, initialize: true);
        // Only the services the search job needs are registered, and the semantic model folder
        // points at a path that does not exist.
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string?> { ["Semantic:ModelFolder"] = "/nonexistent" }).Build())
            .AddDbContextFactory<IxvotixDbContext>(options => options.UseIxvotix(provider, connectionString))
            .AddSingleton<AiServerPool>().AddSingleton<SemanticText>().AddSingleton<SemanticIndex>()
            .AddSingleton<AiSearchService>().AddScoped<EngineConnection>()
            .BuildServiceProvider();
        var contexts = services.GetRequiredService<IDbContextFactory<IxvotixDbContext>>();
        long dog, table;
        await using (var db = await contexts.CreateDbContextAsync())
        {
            var tenant = db.Tenant.Add(new Tenant { Name = "T", CreationDate = DateTime.UtcNow }).Entity;
            await db.SaveChangesAsync();
            var items = new[] { "dog.jpg", "table.jpg" }.Select(name => db.MediaItem.Add(new MediaItem
            {
                IdTenant = tenant.Id, Name = name, RelativeLocation = name, CreationDate = DateTime.UtcNow
            }).Entity).ToList();
            db.AiServer.Add(new AiServer
            {
                Name = "Stand-in", Address = AiServerStandIn.Address, Interface = AiInterfaces.Ollama, Model = "m1", ApiKey = "secret",
                IsEnabled = true, MaxConcurrent = 2, Profile = "Large", State = "Ready", CreationDate = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
            (dog, table) = (items[0].Id, items[1].Id);
            // Each item gets a description from m1; only the first mentions a dog.
            db.MediaItemDescription.AddRange(
                new MediaItemDescription { IdMediaItem = dog, IdTenant = tenant.Id, Description = "A dog runs on a lawn.", Model = "m1", CreationDate = DateTime.UtcNow },
                new MediaItemDescription { IdMediaItem = table, IdTenant = tenant.Id, Description = "A kitchen table.", Model = "m1", CreationDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
            // The job is run by calling ExecuteAsync directly and awaited to its end.
            var job = new AiSearchService.Job(new AiSearchJob
            {
                Id = "job", UserId = 1, TenantId = tenant.Id, Query = "dog", Language = "en", CreatedAt = DateTime.UtcNow
            });
            await services.GetRequiredService<AiSearchService>().ExecuteAsync(job, CancellationToken.None);
            Assert.Equal("Done", job.State);
            // Only the dog item is matched.
            Assert.Equal([dog], job.Matches.Keys);
        }

        await using (var db = await contexts.CreateDbContextAsync())
        {
            var finding = await db.AiFinding.SingleAsync();
            Assert.Equal("Is dog visible in the photo?", finding.Question);
            var answer = await db.AiFindingMediaItem.SingleAsync();
            Assert.Equal((dog, true, "Derived"), (answer.IdMediaItem, answer.Answer, answer.Source));
        }
    }

    [Fact]
    public async Task EvaluationVerbNeedsAddressAndModelAndJudgesTheServer()
    {
        // With only an address the verb returns 2.
        Assert.Equal(2, await AiEvaluation.CommandAsync([AiServerStandIn.Address]));
        var result = await AiEvaluation.RunAsync(AiServerStandIn.Address, AiInterfaces.Vllm, "m1", "secret", AiPrompts.Large, null, default);
        // Correct counts for each part of the evaluation: same, derive, facts and images.
        Assert.Equal((2, 2, 3, 2), (result.Same.Correct, result.Derive.Correct, result.Facts.Correct, result.Images.Correct));
        Assert.Empty(result.Failures);
    }

    [Fact]
    public async Task AdminAddsTestsAndEvaluatesAServerAndAnAiSearchRunsOnIt()
    {
        await using var app = await RunningApp.StartAsync();
        // AddUserAsync returns the tenant id; the user is then made a site admin directly in the
        // database.
        var tenant = await app.AddUserAsync("admin", "Geheim-Passwort-3");
        long dog;
        await using (var db = app.Database())
        {
            (await db.User.SingleAsync()).IsIxvotixAdmin = true;
            var item = db.MediaItem.Add(new MediaItem { IdTenant = tenant, Name = "d.jpg", RelativeLocation = "d.jpg", CreationDate = DateTime.UtcNow }).Entity;
            await db.SaveChangesAsync();
            dog = item.Id;
            db.MediaItemDescription.Add(new MediaItemDescription { IdMediaItem = dog, IdTenant = tenant, Description = "A dog.", Model = "m1", CreationDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        using var client = await app.SignedInClientAsync("admin", "Geheim-Passwort-3");

        // The same input is first posted to the test route, then saved, and then an evaluation is
        // started, which answers Started.
        var input = new AiServerInput("Stand-in", AiServerStandIn.Address, AiInterfaces.Ollama, "m1", "secret", false, true, 2, [], "Large");
        Assert.True((await (await client.PostAsJsonAsync("/api/mobile/ai-servers/test", input)).Content.ReadFromJsonAsync<AiServerTestResult>())!.Ok);
        var saved = await (await client.PostAsJsonAsync("/api/mobile/ai-servers", input)).Content.ReadFromJsonAsync<WorkspaceAction>();
        Assert.Equal("Started", (await (await client.PostAsync($"/api/mobile/ai-servers/{saved!.Id}/evaluate", null))
            .Content.ReadFromJsonAsync<WorkspaceAction>())!.Code);
        // One stopwatch bounds both polling loops together to 90 s.
        var waited = Stopwatch.StartNew();
        AiServerItem server;
        do server = (await client.GetFromJsonAsync<AiServerPage>("/api/mobile/ai-servers"))!.Servers.Single();
        while ((server.State != "Ready" || server.Evaluation is null) && await Delay());
        Assert.Equal((2, 2), (server.Evaluation!.Same, server.Evaluation.SameTotal));

        var search = await (await client.PostAsJsonAsync($"/api/mobile/workspace/{tenant}/ai-searches", new AiSearchRequest("dog", "en")))
            .Content.ReadFromJsonAsync<AiSearchStatus>();
        // Polls the search until it stops running; if it did not end as Done, app.Output becomes
        // the failure message.
        do search = await client.GetFromJsonAsync<AiSearchStatus>($"/api/mobile/workspace/{tenant}/ai-searches/{search!.Id}");
        while (search!.Running && await Delay());
        Assert.True(search.State == "Done", app.Output);
        Assert.Equal([dog], search.Matches.Select(x => x.Id));

        // The server's first probe comes within SearchBackground's 30 s.
        async Task<bool> Delay()
        {
            // Returns false once 90 s have passed in all, which ends whichever loop called it; the
            // assertions after that loop then fail.
            await Task.Delay(500);
            return waited.Elapsed < TimeSpan.FromSeconds(90);
        }
    }

    internal static byte[] Resource(string name)
    {
        // Reads a named embedded resource from the AiClient assembly into a byte array.
        using var stream = typeof(AiClient).Assembly.GetManifestResourceStream(name)!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
