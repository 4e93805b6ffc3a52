using System.Net;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvotix.Tests;

public class HelpTests
{
    [Fact]
    public async Task EveryHelpRouteAndHelpLinkAnswersInBothLanguages()
    {
        var builder = WebApplication.CreateEmptyBuilder(new());
        builder.WebHost.UseKestrelCore().UseUrls("http://127.0.0.1:0");
        builder.Services.AddRoutingCore();
        await using var app = builder.Build();
        app.MapIxvotixHelp();
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var http = new HttpClient { BaseAddress = new Uri(address) };

        foreach (var page in new[] { HelpLinks.Handbook, HelpLinks.Installation, HelpLinks.Hardware, HelpLinks.Adapters })
            foreach (var language in new[] { "de", "en" })
            {
                var html = await http.GetStringAsync("/" + HelpLinks.InLanguage(page, language));
                Assert.Contains($"lang=\"{language}\"", html);
                Assert.Contains("href=\"/help.css\"", html);
                Assert.DoesNotContain(".html\"", html);
            }

        var adapters = await http.GetStringAsync("/" + HelpLinks.InLanguage(HelpLinks.Adapters, "en"));
        foreach (var profile in Enum.GetValues<StorageProfile>())
            foreach (var exclusive in new[] { false, true })
                Assert.Contains($"id=\"{HelpLinks.StorageSection(profile, exclusive)}\"", adapters);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/hilfe/bilder/missing.png")).StatusCode);
    }
}
