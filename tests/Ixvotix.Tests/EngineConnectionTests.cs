using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixvotix.Data;
using Ixvotix.Frontend.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

[Collection("Accounts")] // port 18766, as the engine stand-in tests
public class EngineConnectionTests
{
    private const string ApiKey = "geheim";
    private static readonly byte[] File = Encoding.ASCII.GetBytes("0123456789");

    // A fresh database with the schema, as the services reach it.
    internal static async Task<IDbContextFactory<IxvotixDbContext>> ContextsAsync(IxvotixDatabaseProvider provider)
    {
        var connectionString = await FreshDatabase.CreateAsync(provider);
        await SchemaGuard.ValidateAsync(provider, connectionString, initialize: true);
        var options = new DbContextOptionsBuilder<IxvotixDbContext>();
        options.UseIxvotix(provider, connectionString);
        return new PooledDbContextFactory<IxvotixDbContext>(options.Options);
    }

    [Fact]
    public async Task MediaItemRequestsAreSealedAndTheRepliesOpened()
    {
        var contexts = await ContextsAsync(IxvotixDatabaseProvider.MySql);
        await using (var db = await contexts.CreateDbContextAsync())
        {
            db.ExecutionEngine.Add(new() { InstanceKey = Guid.NewGuid(), Name = "Engine", Host = "127.0.0.1", ApiPort = 18766, ApiKey = ApiKey, Version = "1",
                IsEnabled = true, IsRunning = true, LastSeen = DateTime.UtcNow, ExecutionProviders = "[]", Mode = "Shared", CreationDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18766/");
        listener.Start();
        var serving = Task.Run(async () => { for (var i = 0; i < 3; i++) Answer(await listener.GetContextAsync()); });
        var engine = new EngineConnection(contexts, NullLogger<EngineConnection>.Instance);

        var (data, type, code) = await engine.OriginalAsync(1, 7, 2, default, display: true, size: 1024);
        Assert.Equal(("Ok", "image/png"), (code, type));
        Assert.Equal(File, data);
        Assert.Equal("NotFound", (await engine.OriginalAsync(1, 8, 2, default)).code);
        var part = await engine.RangeAsync(1, 7, 2, 4, 3, default);
        Assert.Equal(("Ok", 10L, 4L), (part.code, part.total, part.offset));
        Assert.Equal(File[4..7], part.data);
        await serving;
    }

    // The engine's side: opens the sealed request and seals the picture with its content type.
    private static void Answer(HttpListenerContext context)
    {
        var secret = SHA256.HashData(Encoding.ASCII.GetBytes("Ixvotix engine API|" + ApiKey));
        using var aes = new AesGcm(secret, 16);
        var envelope = JsonDocument.Parse(context.Request.InputStream).RootElement;
        var nonce = envelope.GetProperty("nonce").GetBytesFromBase64();
        var sealedData = envelope.GetProperty("data").GetBytesFromBase64();
        var plain = new byte[sealedData.Length - 16];
        aes.Decrypt(nonce, sealedData.AsSpan(0, plain.Length), sealedData.AsSpan(plain.Length), plain, Encoding.ASCII.GetBytes("Ixvotix storage test v1"));
        var request = JsonDocument.Parse(plain).RootElement;
        Assert.Equal(2, request.GetProperty("userId").GetInt64());
        var part = File;
        if (context.Request.Url!.AbsolutePath == "/media/range")
        {
            var start = request.GetProperty("start").GetInt32();
            part = File[start..(start + request.GetProperty("length").GetInt32())];
            context.Response.Headers["X-Ixvotix-Total"] = "10";
            context.Response.Headers["X-Ixvotix-Offset"] = start.ToString();
        }
        else if (request.GetProperty("mediaItemId").GetInt64() != 7 || request.GetProperty("size").GetInt32() != 1024)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        byte[] content = [.. Encoding.ASCII.GetBytes("image/png\n"), .. part];
        var replyNonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[content.Length];
        var tag = new byte[16];
        aes.Encrypt(replyNonce, content, cipher, tag, Encoding.ASCII.GetBytes("Ixvotix picture v1"));
        context.Response.Close([.. replyNonce, .. cipher, .. tag], false);
    }
}
