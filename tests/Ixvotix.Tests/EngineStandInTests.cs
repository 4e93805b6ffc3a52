using System.Diagnostics;
using System.Text.Json;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

// The engine stand-in (stubs/engine) started as EngineHost starts it, on 127.0.0.1:18766 over a
// fresh database; the web side reaches it through EngineConnection and MediaItemFiles.
[Collection("Accounts")]
public class EngineStandInTests
{
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task StorageSourcesAndAnAnalysisGoThroughTheEngine(IxvotixDatabaseProvider provider)
    {
        var site = await Site.CreateAsync(provider);
        var user = await site.UserAsync("anna", admin: true);
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "2026"));
        File.WriteAllBytes(Path.Combine(folder, "a.png"), Png);
        File.WriteAllBytes(Path.Combine(folder, "2026", "b.png"), Png);
        File.WriteAllText(Path.Combine(folder, "notiz.txt"), "kein Bild");
        long tenant;
        string database;
        await using (var db = await site.Contexts.CreateDbContextAsync())
        {
            var row = new Tenant { Name = "Fotos", CreationDate = DateTime.UtcNow, Config = new Config { Thumbnails = true } };
            db.Tenant.Add(row);
            await db.SaveChangesAsync();
            db.JobSourceConfig.Add(new() { IdConfig = row.Id, AdapterType = "FileSystem", AdapterConfig = JsonSerializer.Serialize(new { Path = folder }) });
            await db.SaveChangesAsync();
            (tenant, database) = (row.Id, db.Database.GetDbConnection().Database);
        }

        var root = TextResourceTests.Root();
        var stop = Path.Combine(Directory.CreateTempSubdirectory().FullName, "engine.stop");
        using var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-B", "-m", "ExecutionEngine.Shell"])
        {
            WorkingDirectory = Path.Combine(root, "stubs", "engine"),
            Environment =
            {
                ["IXVOTIX_DATABASE"] = provider == IxvotixDatabaseProvider.PostgreSql
                    ? $"postgresql://ixvotix:ixvotix@127.0.0.1:5432/{database}" : $"mysql://ixvotix:ixvotix@127.0.0.1:3306/{database}",
                ["IXVOTIX_ENGINE_API_PORT"] = "18766",
                ["IXVOTIX_STOP_FILE"] = stop,
            },
        })!;
        try
        {
            var engine = new EngineConnection(site.Contexts, NullLogger<EngineConnection>.Instance);
            var count = await engine.CountSourcesAsync(tenant);
            for (var i = 0; i < 100 && !count.Ok; i++)
            {
                await Task.Delay(100);
                count = await engine.CountSourcesAsync(tenant);
            }
            Assert.Equal(2, Assert.Single(count.Sources).Images);

            var test = await engine.TestAsync(new SetupSource { Path = folder }, countImages: 500);
            Assert.Equal((true, 2), (test.Ok, test.Images));
            Assert.Equal("NotFound", (await engine.TestAsync(new SetupOutput { Name = "Ziel", Path = Path.Combine(folder, "fehlt") })).Code);

            long request;
            await using (var db = await site.Contexts.CreateDbContextAsync())
            {
                var row = new ExecutionRequest { IdTenant = tenant, IdUser = user, ExecutionType = "Analyze", Status = "NEU",
                    PlannedExecutionDate = DateTime.UtcNow.AddSeconds(-1), CreationDate = DateTime.UtcNow };
                db.ExecutionRequest.Add(row);
                await db.SaveChangesAsync();
                request = row.Id;
            }
            await engine.TriggerAsync(tenant, request);
            List<long> items = [];
            for (var i = 0; i < 100 && items.Count == 0; i++)
            {
                await Task.Delay(100);
                await using var db = await site.Contexts.CreateDbContextAsync();
                if (await db.Execution.AnyAsync(x => x.IdExecutionRequest == request && x.EndTime != null && x.RecoveryState == "Completed"))
                    items = await db.MediaItem.Where(x => x.IdTenant == tenant).OrderBy(x => x.RelativeLocation).Select(x => x.Id).ToListAsync();
            }
            Assert.Equal(2, items.Count);

            var files = new MediaItemFiles(site.Contexts, site.Queries, engine, new AdminService(site.Contexts, site.Queries, site.Hasher),
                site.Protection, NullLogger<MediaItemFiles>.Instance);
            var context = new DefaultHttpContext { User = await site.SignInAsync("anna") };
            Assert.Equal("image/jpeg", Assert.IsType<FileContentHttpResult>(await files.ThumbnailAsync(context, tenant, items[0])).ContentType);
            var original = Assert.IsType<FileContentHttpResult>(await files.OriginalAsync(context, tenant, items[1]));
            Assert.Equal("image/png", original.ContentType);
            Assert.Equal(Png, original.FileContents.ToArray());
            Assert.IsType<NotFound>(await files.OriginalAsync(context, tenant, items[1] + 100));
        }
        finally
        {
            File.WriteAllText(stop, "stop");
            if (!process.WaitForExit(10_000)) process.Kill();
        }
    }
}
