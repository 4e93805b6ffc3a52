/*
 * Runs the text and sound encoders on small model files from the repository's stubs folder and
 * checks their vectors and self-test. A second test stores caption embeddings for two media items
 * and checks that semantic search ranks the nearer caption first. Encoders are configured only
 * through in-memory configuration keys naming a model folder. Encoders and the workspace come from
 * helpers shared with other tests.
 */
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Web.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

// The tiny stand-in models of stubs/models (made by .ci/run) through the real loading code.
[Collection("Accounts")]
public class SemanticTests
{
    /// <summary>
    /// Model files are looked up under the solution root, found by TextResourceTests.Root.
    /// </summary>
    private static readonly string Models = Path.Combine(TextResourceTests.Root(), "stubs", "models", "out");

    private static SemanticText Text(string folder) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Semantic:ModelFolder"] = folder }).Build(), NullLogger<SemanticText>.Instance);

    private static ClapText Sound() => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Sound:ModelFolder"] = Path.Combine(Models, "sound") }).Build(), NullLogger<ClapText>.Instance);

    [Fact]
    public async Task TextEncodersGiveUnitVectorsAndTheSelfTestComparesWithTheReference()
    {
        using var text = Text(Path.Combine(Models, "clip"));
        var vector = await text.EmbedAsync("a dog on the beach", default);
        Assert.Equal(SemanticText.Dimensions, vector.Length);
        // A vector's dot product with itself is its squared length, so about 1 to three decimals
        // means unit length.
        Assert.Equal(1, SemanticText.Dot(vector, vector), 3);
        Assert.Equal("Supported", (await text.SelfTestAsync(default)).Support);

        using var sound = Sound();
        var heard = sound.Embed("a dog barking")!;
        Assert.Equal(512, heard.Length);
        Assert.Equal(1, SemanticText.Dot(heard, heard), 3);

        // Another projection (the same one negated) no longer matches the reference.
        var other = Directory.CreateTempSubdirectory().FullName;
        // The model files are copied so only the copy is altered.
        foreach (var file in SemanticText.Files) File.Copy(Path.Combine(Models, "clip", file), Path.Combine(other, file));
        var dense = File.ReadAllBytes(Path.Combine(other, "text_dense.safetensors"));
        // A safetensors file starts with an 8-byte little-endian header length followed by the
        // JSON header; the tensor data begins right after.
        var start = 8 + (int)BitConverter.ToUInt64(dense, 0);
        // Each little-endian float32 keeps its sign bit in its fourth byte, so XOR 0x80 on every
        // fourth byte from start + 3 negates every weight.
        for (var i = start + 3; i < dense.Length; i += 4) dense[i] ^= 0x80;
        File.WriteAllBytes(Path.Combine(other, "text_dense.safetensors"), dense);
        using var changed = Text(other);
        // The self-test compares the encoder's output with a stored reference, so the negated
        // weights give Unsupported with details starting "Mismatch".
        var (support, details, _) = await changed.SelfTestAsync(default);
        Assert.Equal("Unsupported", support);
        Assert.StartsWith("Mismatch", details);
    }

    [Fact]
    public async Task SemanticSearchRanksTheNearestStoredVectorFirst()
    {
        var w = await Workspace.CreateAsync();
        using var text = Text(Path.Combine(Models, "clip"));
        using var sound = Sound();
        await using (var db = await w.Site.Contexts.CreateDbContextAsync())
        {
            // Semantic search is switched on through a system setting.
            db.SystemSetting.Add(new SystemSetting { Name = "Semantic.Enabled", Value = "1" });
            string[] captions = ["a red car in the city at night", "a dog on the beach"];
            for (var i = 0; i < captions.Length; i++)
            {
                var vector = await text.EmbedAsync(captions[i], default);
                // Each float takes four bytes, copied raw in the machine's byte order.
                var bytes = new byte[vector.Length * sizeof(float)];
                Buffer.BlockCopy(vector, 0, bytes, 0, bytes.Length);
                // Caption i is stored for Media[i], so Media[1] carries the dog caption that the
                // query below resembles.
                db.Add(new MediaItemEmbedding { IdMediaItem = w.Media[i], IdTenant = w.Tenant, Model = SemanticText.ModelName, Vector = bytes, CreationDate = DateTime.UtcNow });
            }
            await db.SaveChangesAsync();
        }
        var service = new TenantWorkspaceService(w.Site.Contexts, w.Site.Queries, text, new SemanticIndex(w.Site.Contexts), null!, null!, null!,
            new EngineConnection(w.Site.Contexts, NullLogger<EngineConnection>.Instance), w.Site.Protection, sound);

        var page = await service.SearchAsync(w.Writer, w.Tenant, "dog on the beach", default, 0, "Semantic");
        Assert.Equal("Ok", page!.Code);
        // The nearest stored vector is expected first: the dog caption, not the car.
        Assert.Equal(w.Media[1], page.Matches[0].Id);
    }
}
