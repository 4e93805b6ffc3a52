using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

// The tenant's CLIP embeddings, held decoded in one contiguous matrix.
// Search scores the library with a single dot product per row.
//
// The matrix is rebuilt only when the row count or the newest CreationDate
// changes.
internal sealed class SemanticIndex(IDbContextFactory<IxvotixDbContext> contexts)
{
    /// <summary>
    /// Cached per tenant, one dictionary per vector space, so the image, sound and description
    /// matrices never share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<long, Entry> tenants = new();

    public Task<Entry> GetAsync(long tenant, CancellationToken ct) =>
        this.LoadAsync(this.tenants, tenant, "clip-vit-b32", ct);

    private readonly ConcurrentDictionary<long, Entry> sounds = new();

    // Pictures of the tenant still without an image vector; the caller has checked the user's access.
    public async Task<int> PendingCountAsync(long tenant, CancellationToken ct, long user)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        // Only media of type "Image" count; other media types are not expected to carry an image
        // vector.
        return await db.MediaItem.AsNoTracking().CountAsync(x => x.IdTenant == tenant && x.MediaType == "Image"
            && !x.MediaItemEmbedding.Any(e => e.Model == "clip-vit-b32"), ct);
    }

    // The audio space (CLAP).
    public Task<Entry> GetSoundsAsync(long tenant, CancellationToken ct) =>
        this.LoadAsync(this.sounds, tenant, "clap-htsat-unfused", ct);

    private async Task<Entry> LoadAsync(
        ConcurrentDictionary<long, Entry> cache,
        long tenant,
        string model,
        CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);

        var query = db.Set<MediaItemEmbedding>().AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.Model == model);

        var count = await query.CountAsync(ct);
        // An empty set skips the second query and keeps Latest null, so an empty tenant still
        // matches its cache entry on the next call.
        var latest = count == 0
            ? null
            : await query.MaxAsync(x => (DateTime?)x.CreationDate, ct);

        // The cache is keyed by tenant only: a changed count or timestamp
        // means new embedding rows, which is the only thing that can change
        // a rebuilt matrix.
        if (cache.TryGetValue(tenant, out var cached)
            && cached.Count == count
            && cached.Latest == latest)
        {
            return cached;
        }

        // Ordered by item and then position, so all rows of one item sit next to each other and
        // the matrix order is the same on every rebuild.
        var rows = await query.OrderBy(x => x.IdMediaItem).ThenBy(x => x.Position)
            .Select(x => new { x.IdMediaItem, x.Position, x.Vector })
            .ToListAsync(ct);

        // 512 floats per row; for example 1,000 rows give 512,000 floats (2 MB). A stored vector
        // longer than 512 floats makes CopyTo throw.
        var matrix = new float[rows.Count * 512];
        for (var i = 0; i < rows.Count; i++)
        {
            // Reinterprets the stored bytes as floats in machine byte order, the same layout Pack
            // writes.
            var src = MemoryMarshal.Cast<byte, float>(rows[i].Vector);
            src.CopyTo(matrix.AsSpan(i * 512));
        }

        var entry = new Entry(
            count,
            latest,
            rows.Select(x => x.IdMediaItem).ToArray(),
            matrix,
            rows.Select(x => x.Position).ToArray());

        // Two concurrent callers may both rebuild. The last write wins, and both entries hold the
        // same rows.
        cache[tenant] = entry;
        return entry;
    }

    private readonly ConcurrentDictionary<long, Entry> descriptions = new();

    // Description overviews in the MiniLM space. Built on demand by the
    // query, cached, rebuilt only on a count or timestamp change.
    public async Task<Entry> GetDescriptionsAsync(long tenant, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);

        var query = db.Set<MediaItemDescription>().AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.Vector != null);
        var count = await query.CountAsync(ct);
        var latest = count == 0
            ? null
            : await query.MaxAsync(x => x.OverviewAt, ct);

        if (descriptions.TryGetValue(tenant, out var cached)
            && cached.Count == count && cached.Latest == latest)
        {
            return cached;
        }

        // Description rows carry no position, so Positions stays null and Rank records 0 for them.
        var rows = await query.OrderBy(x => x.IdMediaItem)
            .Select(x => new { x.IdMediaItem, x.Vector })
            .ToListAsync(ct);

        var matrix = new float[rows.Count * 512];
        for (var i = 0; i < rows.Count; i++)
        {
            // Rows with a null vector are filtered out by the query, so the null-forgiving
            // operator holds here.
            MemoryMarshal.Cast<byte, float>(rows[i].Vector!)
                .CopyTo(matrix.AsSpan(i * 512));
        }

        var entry = new Entry(count, latest,
            rows.Select(x => x.IdMediaItem).ToArray(), matrix);
        descriptions[tenant] = entry;
        return entry;
    }

    // One float32 per dimension, which is the memory layout the engine and
    // the database both use, so vectors move between the two without a
    // conversion.
    public static byte[] Pack(float[] vector) =>
        MemoryMarshal.AsBytes(vector.AsSpan()).ToArray();

    // Scores only the images a query is allowed to see, so matches hidden
    // from the caller are never ranked, materialised or counted.
    // Positions let file matches carry their (page|x,y,w,h) link.
    public static List<(long IdMediaItem, float Score)> Rank(
        Entry entry,
        float[] query,
        IReadOnlySet<long>? allowed,
        Dictionary<long, int>? positions = null,
        float minimum = float.MinValue)
    {
        // Sized for the allowed set when there is one, otherwise for every row.
        var best = new Dictionary<long, (float Score, int Position)>(allowed?.Count ?? entry.Ids.Length);

        for (var i = 0; i < entry.Ids.Length; i++)
        {
            var id = entry.Ids[i];
            // A null set means every row is scored.
            if (allowed is not null && !allowed.Contains(id))
            {
                continue;
            }

            var score = SemanticText.Dot(
                entry.Vectors.AsSpan(i * 512, 512), query);

            // A score equal to the minimum is kept. An item with several rows keeps its
            // best-scoring row together with that row's position.
            if (!(score < minimum) && (!best.TryGetValue(id, out var rec) || score > rec.Score))
            {
                best[id] = (score, entry.Positions?[i] ?? 0);
            }
        }

        var ranked = best.Select(x => (x.Key, x.Value.Score)).ToList();
        // Descending by score. The sort is not stable, so the order of equal scores is not fixed.
        ranked.Sort((a, b) => b.Score.CompareTo(a.Score));

        if (positions is not null)
        {
            foreach (var (id, rec) in best)
            {
                // Position 0 means no link. An entry the caller already placed in the dictionary
                // is never overwritten.
                if (rec.Position > 0 && !positions.ContainsKey(id))
                {
                    positions[id] = rec.Position;
                }
            }
        }

        return ranked;
    }

    internal sealed record Entry(int Count, DateTime? Latest, long[] Ids, float[] Vectors,
        int[]? Positions = null);
}
