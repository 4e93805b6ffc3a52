using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;

namespace Ixvotix.Tests;

// The AI server stand-in (stubs/ai-server) on 127.0.0.1:18434, with model "m1" and key "secret".
public sealed class AiServerStandIn : IDisposable
{
    public const string Address = "http://127.0.0.1:18434";
    private readonly Process process;

    public AiServerStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "ai-server"))) root = Path.GetDirectoryName(root)!;
        process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            [Path.Combine(root, "stubs", "ai-server", "ai_server.py"), "--port", "18434", "--models", "m1", "--key", "secret"]))!;
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", 18434); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The AI stand-in did not start.");
    }

    public void Dispose()
    {
        process.Kill();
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
        Assert.Equal("Ok", (await AiClient.TestAsync(AiServerStandIn.Address, kind, "m1", "secret", default)).Code);
        Assert.Equal("ModelMissing", (await AiClient.TestAsync(AiServerStandIn.Address, kind, "m2", "secret", default)).Code);
        Assert.Equal("Unauthorized", (await AiClient.TestAsync(AiServerStandIn.Address, kind, "m1", "wrong", default)).Code);
        Assert.Equal("Unreachable", (await AiClient.TestAsync("http://127.0.0.1:1", kind, "m1", "secret", default)).Code);
    }

    [Theory]
    [InlineData(AiInterfaces.Ollama)]
    [InlineData(AiInterfaces.Vllm)]
    [InlineData(AiInterfaces.LlamaCpp)]
    public async Task ChatAnswersTextAndPicturesInTheSchemasShape(string kind)
    {
        var profile = AiPrompts.Find("Qwen3VLThinking");
        var text = await AiClient.ChatAsync(AiServerStandIn.Address, kind, "m1", "secret", AiPrompts.Verify(profile),
            "Question A: Is a dog visible?\nQuestion B: Is a dog visible in the photo?", null, true, TimeSpan.FromSeconds(10), default,
            AiPrompts.VerifySchema(profile), profile.Think, profile.Sampling, true);
        Assert.True(AiClient.JsonAnswer(text)!["equivalent"]!.GetValue<bool>());

        var red = Resource("Ixvotix.Ai.MediaItems.red.png");
        var image = await AiClient.ChatAsync(AiServerStandIn.Address, kind, "m1", "secret", AiPrompts.Check(profile, "de"),
            "Search: rote Dinge\nQuestion: Ist etwas Rotes zu sehen?", (red, "image/png"), jsonMode: true,
            timeout: TimeSpan.FromSeconds(10), ct: default, schema: AiPrompts.CheckSchema(profile));
        Assert.True(AiClient.JsonAnswer(image)!["match"]!.GetValue<bool>());

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AiClient.ChatAsync(AiServerStandIn.Address, kind, "m2", "secret",
            "s", "u", null, false, TimeSpan.FromSeconds(10), default));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public void JsonAnswerSkipsReasoningBeforeTheObject()
    {
        Assert.Equal(1, AiClient.JsonAnswer("<think>Maybe {it} is</think>\n```json\n{\"same\": 1, \"checks\": []}\n```")!["same"]!.GetValue<int>());
        Assert.Null(AiClient.JsonAnswer("No idea."));
    }

    [Fact]
    public void SearchSettingsClampCandidatesAndNeedACompleteTranslationService()
    {
        Assert.Equal(60, SearchSettings.Candidates(new Dictionary<string, string>()));
        Assert.Equal(10, SearchSettings.Candidates(new Dictionary<string, string> { ["Search.MaxCandidates"] = "3" }));
        Assert.Equal(500, SearchSettings.Candidates(new Dictionary<string, string> { ["Search.MaxCandidates"] = "9000" }));

        var settings = new Dictionary<string, string>
        {
            ["Translation.Enabled"] = "1", ["Translation.Address"] = "http://127.0.0.1:18434/v1", ["Translation.Model"] = "",
            ["Translation.ApiKey"] = "", ["Translation.SendNames"] = "1"
        };
        Assert.Null(SearchSettings.Translation(settings));
        settings["Translation.Model"] = "m1";
        Assert.Equal(new TranslationService("http://127.0.0.1:18434/v1", "m1", null, true), SearchSettings.Translation(settings));
        settings["Translation.Enabled"] = "0";
        Assert.Null(SearchSettings.Translation(settings));
    }

    internal static byte[] Resource(string name)
    {
        using var stream = typeof(AiClient).Assembly.GetManifestResourceStream(name)!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
