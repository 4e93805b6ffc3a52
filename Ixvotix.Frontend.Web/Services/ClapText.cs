using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Ixvotix.Frontend.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Ixvotix's text model: CLAP's quantised text encoder, used to search sounds by text.</summary>
internal sealed partial class ClapText : IDisposable
{
    private readonly IConfiguration config;
    private readonly ILogger<ClapText> logger;

    public const string ModelName = "clap-htsat-unfused";

    /// <summary>The point at which tokenising stops, framing tokens included.</summary>
    private const int MaxTokens = 77;

    /// <summary>Lazily loaded, and failed loudly rather than by returning zero vectors.</summary>
    /// <remarks>
    /// Loading and inference both run under this lock; a failed load is remembered and logged
    /// once rather than retried.
    /// </remarks>
    private readonly System.Threading.Lock gate = new();
    private InferenceSession? session;
    private Dictionary<string, int>? vocabulary;
    private Dictionary<(string, string), int>? ranks;
    private bool failed;

    public ClapText(IConfiguration configuration, ILogger<ClapText> logger, IDbContextFactory<IxvotixDbContext>? contexts = null)
    {
        config = configuration;
        this.logger = logger;
        this.contexts = contexts;
    }

    private readonly IDbContextFactory<IxvotixDbContext>? contexts;

    /// <summary>Whether a text can find this item by its sound: the model loads and the item has a sound vector.</summary>
    public async Task<bool> ReadyAsync(long tenant, long item, CancellationToken ct)
    {
        // Load blocks on the gate and reads files, so it runs on the thread pool. The token only
        // stops it from starting; a load already running finishes.
        if (contexts is null || !await Task.Run(Load, ct)) return false;
        await using var db = await contexts.CreateDbContextAsync(ct);
        return await db.Set<MediaItemEmbedding>().AnyAsync(x => x.IdTenant == tenant && x.IdMediaItem == item && x.Model == ModelName, ct);
    }

    // Splits the text into the pre-tokens the merge loop runs over.
    [GeneratedRegex(@"'s|'t|'re|'ve|'m|'ll|'d| ?\p{L}+| ?\p{N}+| ?[^\s\p{L}\p{N}]+|\s+(?!\S)|\s+",
                    RegexOptions.CultureInvariant)]
    private static partial Regex PreTokens();

    /// <summary>
    /// An empty setting counts as unset and falls back to the folder beside the binaries.
    /// </summary>
    private string Folder => config["Sound:ModelFolder"] is { Length: > 0 } configured
        ? configured
        : Path.Combine(AppContext.BaseDirectory, "models", "sound");

    public bool IsInstalled =>
        File.Exists(Path.Combine(Folder, "clap_text_model_quantized.onnx"))
        && File.Exists(Path.Combine(Folder, "clap_vocab.json"))
        && File.Exists(Path.Combine(Folder, "clap_merges.txt"));

    /// <summary>Byte value -> the printable character BPE works over (bytes-to-unicode).</summary>
    private static Dictionary<byte, char> BuildBytes()
    {
        // Reads as instructions: "the bytes a printable latin-1 character can stand for directly keep their value".
        List<int> bs =
        [
            .. Enumerable.Range('!', '~' - '!' + 1),
            .. Enumerable.Range('¡', '¬' - '¡' + 1),
            .. Enumerable.Range('®', 'ÿ' - '®' + 1),
        ];
        var mapping = new Dictionary<byte, char>();
        var extra = 0;
        for (var b = 0; b < 256; b++)
        {
            // Bytes outside the three printable ranges get code points from 256 upward, in byte
            // order. Byte 0 becomes 256, byte 1 becomes 257, and '!' (33) stays 33. Every byte
            // gets a distinct printable char, so any UTF-8 input can be looked up.
            mapping[(byte)b] = (char)(bs.Contains(b) ? b : 256 + extra++);
        }
        return mapping;
    }

    private static readonly Dictionary<byte, char> ByteToChar = BuildBytes();

    private bool Load()
    {
        using var held = gate.EnterScope();
        if (session is not null)
        {
            return true;
        }

        // A failed load is never retried for the life of this instance, so the warning is logged
        // only once.
        if (failed || !IsInstalled)
        {
            return false;
        }

        try
        {
            vocabulary = JsonSerializer.Deserialize<Dictionary<string, int>>(
                File.ReadAllText(Path.Combine(Folder, "clap_vocab.json")))!;
            ranks = [];
            var rank = 0;
            foreach (var line in File.ReadLines(Path.Combine(Folder, "clap_merges.txt")))
            {
                // The rank counts only the pair lines kept. The first pair gets rank 0, and a
                // lower rank merges earlier.
                if (line.StartsWith("#version", StringComparison.Ordinal) || line.Length == 0)
                {
                    continue;
                }

                var pair = line.Split(' ');
                if (pair.Length == 2)
                {
                    // A repeated pair keeps the later, higher rank.
                    ranks[(pair[0], pair[1])] = rank++;
                }
            }

            using var options = new Microsoft.ML.OnnxRuntime.SessionOptions { IntraOpNumThreads = 2 };
            session = new InferenceSession(Path.Combine(Folder, "clap_text_model_quantized.onnx"), options);
            return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or OnnxRuntimeException)
        {
            // A model that will not load has to say so: a swallowed failure is zero search results,
            // with nothing in the log and no way for the user to tell the file from an empty library.
            failed = true;
            this.logger.LogWarning(
                exception,
                "Ixvotix sound search: the CLAP text model could not be loaded.");
            return false;
        }
    }

    /// <summary>The token ids the server would feed the model for this string (RoBERTa framing: &lt;s&gt; ... &lt;/s&gt;).</summary>
    internal IReadOnlyList<long> Tokenize(string text)
    {
        // An empty list means the model is not loaded. Even an empty text yields at least the two
        // framing ids.
        if (!Load())
        {
            return [];
        }

        // Id 0 opens the sequence; 2 is appended at the end to close it.
        var ids = new List<long> { 0 };
        foreach (Match word in PreTokens().Matches(text))
        {
            var chars = Encoding.UTF8.GetBytes(word.Value).Select(b => ByteToChar[b]);
            foreach (string piece in Bpe(new string([.. chars])))
            {
                // A piece missing from the vocabulary is dropped rather than mapped to a
                // placeholder id.
                if (vocabulary!.TryGetValue(piece, out var id))
                {
                    ids.Add(id);
                }
            }

            // The limit is checked only after a whole pre-token. Once it triggers, the list can
            // already hold more than MaxTokens - 1 ids.
            if (ids.Count >= MaxTokens - 1)
            {
                break;
            }
        }

        return [.. ids, 2];
    }

    // The merge loop over one pre-token: the adjacent pair with the lowest rank is joined until none is left.
    private List<string> Bpe(string word)
    {
        var pieces = word.Select(c => c.ToString()).ToList();
        while (pieces.Count > 1)
        {
            var best = -1;
            var bestRank = int.MaxValue;
            for (var i = 0; i < pieces.Count - 1; i++)
            {
                // The strict comparison keeps the leftmost occurrence when the same pair appears
                // more than once.
                if (ranks!.TryGetValue((pieces[i], pieces[i + 1]), out var r) && r < bestRank)
                {
                    best = i;
                    bestRank = r;
                }
            }

            if (best < 0)
            {
                break;
            }

            // Only one pair is merged per pass, so ranks are re-evaluated against the new
            // neighbours.
            pieces[best] += pieces[best + 1];
            pieces.RemoveAt(best + 1);
        }

        return pieces;
    }

    /// <summary>The unit-norm projected embedding, or null when the model is absent.</summary>
    public float[]? Embed(string text)
    {
        IReadOnlyList<long> ids = Tokenize(text);
        if (ids.Count == 0)
        {
            return null;
        }

        var tensor = new DenseTensor<long>(ids.ToArray(), [1, ids.Count]);
        // Inference is serialised under the same gate that guards loading.
        using var _ = gate.EnterScope();
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
            session!.Run([NamedOnnxValue.CreateFromTensor("input_ids", tensor)]);
        // The first output is taken positionally.
        var values = results.First().AsEnumerable<float>().ToArray();
        var norm = MathF.Sqrt(values.Sum(x => x * x));
        // Scaling by the length gives a vector of length 1. A zero vector gives null instead of a
        // division by zero.
        return norm > 0 ? [.. values.Select(x => x / norm)] : null;
    }

    /// <summary>The German of the panel's synonym vocabulary, rendered in English for the one model that cannot read German.</summary>
    /// <remarks>
    /// Whole-word, longest-first, so that a shorter name is not replaced inside a longer word
    /// or inside a longer name.
    /// </remarks>
    public static string English(string text)
    {
        var result = text;
        // Longest German names go first, so a shorter name cannot replace part of a longer one.
        foreach ((string noun, string german) in SoundNames.German.OrderByDescending(x => x.Value.Length))
        {
            result = Regex.Replace(
                result,
                @"(?<![\p{L}])" + Regex.Escape(german) + @"(?![\p{L}])",
                noun.Split(',')[0].ToLowerInvariant(),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return result;
    }

    public void Dispose() => session?.Dispose();
}
