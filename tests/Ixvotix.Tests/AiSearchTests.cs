using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;

namespace Ixvotix.Tests;

public class AiSearchTests : IClassFixture<AiServerStandIn>
{
    [Fact]
    public async Task SearchJobStoresTheFindingsTheServerGave()
    {
        var provider = IxvotixDatabaseProvider.MySql;
        var connection = await FreshDatabase.CreateAsync(provider);
        await SchemaGuard.ValidateAsync(provider, connection, initialize: true);
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string?> { ["Semantic:ModelFolder"] = "/nonexistent" }).Build())
            .AddDbContextFactory<IxvotixDbContext>(options => options.UseIxvotix(provider, connection))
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
            db.MediaItemDescription.AddRange(
                new MediaItemDescription { IdMediaItem = dog, IdTenant = tenant.Id, Description = "A dog runs on a lawn.", Model = "m1", CreationDate = DateTime.UtcNow },
                new MediaItemDescription { IdMediaItem = table, IdTenant = tenant.Id, Description = "A kitchen table.", Model = "m1", CreationDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
            var job = new AiSearchService.Job(new AiSearchJob
            {
                Id = "job", UserId = 1, TenantId = tenant.Id, Query = "dog", Language = "en", CreatedAt = DateTime.UtcNow
            });
            await services.GetRequiredService<AiSearchService>().ExecuteAsync(job, CancellationToken.None);
            Assert.Equal("Done", job.State);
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
        Assert.Equal(2, await AiEvaluation.CommandAsync(["http://127.0.0.1:18434"]));
        var result = await AiEvaluation.RunAsync(AiServerStandIn.Address, AiInterfaces.Vllm, "m1", "secret", AiPrompts.Large, null, default);
        Assert.Equal((2, 2, 3, 2), (result.Same.Correct, result.Derive.Correct, result.Facts.Correct, result.Images.Correct));
        Assert.Empty(result.Failures);
    }
}
