using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// The part of semantic search that improves with use.
///
/// <para>
/// A search phrase is matched against findings that are already known, and the
/// answers recorded for a finding reorder the results: confirmed photos come
/// first, rejected photos last. The set of results itself is never changed.
/// See <see cref="Apply"/>.
/// </para>
/// </summary>
internal static class SemanticKnowledge
{
    /// <summary>
    /// The constant <c>k</c> of reciprocal rank fusion (Cormack et al.), where
    /// each list contributes <c>1/(k+rank)</c>.
    /// </summary>
    public const int FusionK = 60;

    /// <summary>
    /// Minimum cosine similarity to a *known* association for the text to be
    /// accepted as an instance of it.
    /// </summary>
    public const float MatchSimilarity = 0.975f;

    /// <summary>
    /// Minimum lead over the second known association.
    /// </summary>
    public const float MatchLead = 0.015f;

    /// <summary>
    /// One meaning in one canonical form, so that it can be recognised as
    /// being said again when the reference does not change wording.
    /// </summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        // Fillers are lowercase and compared ordinally, so lowering must come first. Any character
        // that is not a letter or digit becomes a space, so "Fotos vom Hund!" normalizes to
        // "hund".
        var lower = text.ToLower(CultureInfo.InvariantCulture);
        for (var index = 0; index < lower.Length; index++)
        {
            var c = lower[index];
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }

        return string.Join(' ',
            sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(word => !Fillers.Contains(word)));
    }

    /// <summary>
    /// Two normalized names are the same when they are equal, or when the longer
    /// one is the shorter one plus a common inflection ending.
    /// </summary>
    public static bool SameName(string a, string b)
    {
        // Text made only of filler words normalizes to empty and must match nothing.
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;

        var (shorter, longer) = a.Length > b.Length ? (b, a) : (a, b);
        // Only one ending is allowed. Example: "hund" matches "hunde" and "hunden", but not
        // "hundchen".
        return longer.StartsWith(shorter, StringComparison.Ordinal)
            && longer[shorter.Length..] is "e" or "en" or "n" or "s" or "es" or "er";
    }

    private static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        "bilder", "bild", "fotos", "foto", "aufnahmen",
        "photos", "photo", "pictures", "picture", "images", "image",
        "mit", "von", "vom", "auf", "im", "in", "dem", "den", "der", "die",
        "das", "ein", "eine", "einem", "einen", "einer", "with", "of", "a", "an",
        "the", "showing", "zeigen", "zeigt", "denen", "zu", "sehen", "ist", "sind", "is", "are",
        "visible", "sichtbar", "alle", "all",
    };

    /// <summary>
    /// Reciprocal rank fusion (Cormack et al.) — combine several similarity-sorted lists,
    /// contributing <c>1/(FusionK + rank)</c> per list.
    /// </summary>
    /// <param name="pictures">
    /// The pictures themselves (image↔image rank).
    /// </param>
    /// <param name="descriptions">
    /// The vision-model descriptions (text↔image rank).
    /// </param>
    public static List<(long Id, float? Similarity)> Fuse(
        IReadOnlyList<(long, float)> pictures,
        IReadOnlyList<(long, float)> descriptions,
        IReadOnlyList<(long, float)>? sounds = null)
    {
        var fused = new Dictionary<long, double>();
        // Only the picture list supplies a similarity; an id found only by description or sound
        // comes out with null.
        var similarity = new Dictionary<long, float>();

        for (var rank = 0; rank < pictures.Count; rank++)
        {
            // Assignment rather than addition is enough here only because this list runs first;
            // the later lists add onto it, so the loops cannot be reordered. Rank is zero-based,
            // so the top entry scores 1/61.
            fused[pictures[rank].Item1] = 1.0 / (FusionK + rank + 1);
            similarity[pictures[rank].Item1] = pictures[rank].Item2;
        }

        for (var rank = 0; rank < descriptions.Count; rank++)
        {
            fused[descriptions[rank].Item1] =
                fused.GetValueOrDefault(descriptions[rank].Item1) + 1.0 / (FusionK + rank + 1);
        }

        // A missing sound list counts as an empty one.
        for (var rank = 0; rank < (sounds?.Count ?? 0); rank++)
        {
            fused[sounds![rank].Item1] =
                fused.GetValueOrDefault(sounds[rank].Item1) + 1.0 / (FusionK + rank + 1);
        }

        // Example: an id first among pictures and third among descriptions scores 1/61 + 1/63 ≈
        // 0.0323. Equal scores fall back to the smaller id, so the order is repeatable.
        return fused.OrderByDescending(x => x.Value).ThenBy(x => x.Key)
            .Select(x => (x.Key, similarity.TryGetValue(x.Key, out var s) ? (float?)s : null))
            .ToList();
    }

    /// <summary>
    /// The known finding the text refers to, with the name that matched, or null.
    ///
    /// <para>
    /// A name matches first by its normalized wording. Otherwise the best name of
    /// each finding is compared by cosine similarity with <paramref name="query"/>;
    /// the best finding answers only when it reaches <see cref="MatchSimilarity"/>
    /// and leads the second one by at least <see cref="MatchLead"/>.
    /// </para>
    /// </summary>
    public static async Task<(AiFinding, string)?> MatchAsync(
        IReadOnlyList<AiFinding> findings, string text, float[] query,
        Func<string, Task<float[]>> embed)
    {
        var normalized = Normalize(text);
        var candidates = findings
            .SelectMany(finding => Names(finding).Select(name => (finding, name)))
            .ToList();

        // Wording is tried before any embedding, so a phrase that matches by name costs no embed
        // calls; the first candidate in name order wins.
        foreach (var (finding, name) in candidates)
        {
            if (SameName(normalized, Normalize(name))) return (finding, name);
        }

        var scored = new List<(AiFinding Finding, string Name, float Similarity)>();
        foreach (var (finding, name) in candidates)
        {
            var vector = await embed(name);
            scored.Add((finding, name, SemanticText.Dot(query, vector)));
        }

        // Grouping keeps only each finding's best name, so two names of the same finding never
        // compete with each other for the lead.
        var best = scored
            .GroupBy(x => x.Finding.Id)
            .Select(group => group.MaxBy(x => x.Similarity))
            .OrderByDescending(x => x.Similarity)
            .Take(2)
            .ToList();

        // With a single finding only the threshold applies. Example: 0.980 against 0.970 leads by
        // 0.010, below MatchLead, and gives null.
        if (best.Count == 0 || best[0].Similarity < MatchSimilarity
            || best.Count > 1 && best[0].Similarity - best[1].Similarity < MatchLead)
        {
            return null;
        }

        return (best[0].Finding, best[0].Name);
    }

    /// <summary>
    /// Embeddings of names already computed in this process, keyed by the name.
    /// <see cref="EmbedAsync"/> stops adding entries at 20,000.
    /// </summary>
    private static readonly ConcurrentDictionary<string, float[]> Vectors =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A wording already said here, and what was concluded from it: whether it
    /// still counts, where it came from, and <i>why</i> the reference was made,
    /// kept so that the ranking can say it instead of only moving one.
    /// </summary>
    public sealed record Known(bool Answer, string Source, string Reason, DateTime CheckedAt);

    /// <summary>
    /// Every recorded answer for a finding in a tenant, keyed by media item.
    /// </summary>
    public static async Task<Dictionary<long, Known>> AnswersAsync(
        IxvotixDbContext db, long tenant, long finding, CancellationToken ct)
    {
        // Keyed by media item, this expects at most one row per media item; ToDictionaryAsync
        // throws on a repeated key.
        return await db.AiFindingMediaItem.AsNoTracking()
            .Where(x => x.IdTenant == tenant && x.IdAiFinding == finding)
            .Select(x => new
            {
                x.IdMediaItem,
                Known = new Known(x.Answer, x.Source, x.Reason, x.CheckedAt),
            })
            .ToDictionaryAsync(x => x.IdMediaItem, x => x.Known, ct);
    }

    /// <summary>
    /// Reorders the ranking by the recorded answers without changing the set:
    /// confirmed photos first, unanswered ones in the middle, rejected ones last.
    /// The order is stable within each group.
    /// </summary>
    public static List<(long Id, float? Similarity)> Apply(
        IReadOnlyList<(long Id, float? Similarity)> ranked,
        IReadOnlyDictionary<long, Known> answers)
    {
        // The set is the ranking's; only its order is the answers'.
        return ranked
            .OrderBy(x => answers.TryGetValue(x.Id, out var a) ? a.Answer ? 0 : 2 : 1)
            .ToList();
    }

    /// <summary>
    /// The well-known names of the found thing, in the search
    /// languages: both, because either one or the other may be the words someone reaches
    /// for. Null and blank entries are not names.
    /// </summary>
    public static IEnumerable<string> Names(AiFinding finding)
    {
        yield return AiFindingTrends.Name(finding, "de");
        yield return AiFindingTrends.Name(finding, "en");
        if (!string.IsNullOrWhiteSpace(finding.Label)) yield return finding.Label;
    }

    /// <summary>
    /// One name's vector, now in this running process.
    /// </summary>
    public static async Task<float[]> EmbedAsync(SemanticText semantic, string name, CancellationToken ct)
    {
        if (Vectors.TryGetValue(name, out var known)) return known;
        var vector = await semantic.EmbedAsync(name, ct);
        // The count check and the write are separate steps, so concurrent callers can push the
        // cache slightly past the limit, and two concurrent misses for one name both embed it.
        // Once full, new names are embedded on every call.
        if (Vectors.Count < 20_000) Vectors[name] = vector;
        return vector;
    }
}
