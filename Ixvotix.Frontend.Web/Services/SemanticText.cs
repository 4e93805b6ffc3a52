using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Web.Services;

/// A text encoder for semantic search: the encoder body of a CLIP model,
/// whose pooled output goes through a separately stored projection.
internal sealed partial class SemanticText : IDisposable
{
    /// The identity stored with the vectors – a new model means new vectors.
    public const string ModelName = "clip-vit-b32";
    /// The dimensionality of the projection.
    public const int Dimensions = 512;
    /// The width of the encoder body.
    const int Hidden = 768;
    /// The limit on the number of token ids taken from the text.
    const int MaxPieces = 126;

    /// The least cosine similarity of a self-test vector to its reference vector.
    public const double MinSimilarity = 0.99;

    readonly IConfiguration Configuration;
    readonly ILogger<SemanticText> Log;
    readonly SemaphoreSlim gate;
    SemanticText.Model? model;

    /// <summary>
    /// The order is relied on: LoadAsync reads [0] as the ONNX model, [1] as the vocabulary and [2]
    /// as the projection.
    /// </summary>
    public static readonly string[] Files = ["text_model.onnx", "text_vocab.txt", "text_dense.safetensors"];

    public SemanticText(IConfiguration configuration, ILogger<SemanticText> logger)
    {
        Configuration = configuration;
        Log = logger;
        gate = new(1, 1);
    }

    /// Content words and the punctuation between them – whitespace splits,
    /// and each punctuation mark stands apart.
    [GeneratedRegex(@"\w+|[^\w\s]", RegexOptions.CultureInvariant)]
    private static partial Regex Pieces();

    public string Folder
    {
        get
        {
            var folder = Configuration["Semantic:ModelFolder"];
            // A missing or empty setting falls back to models/clip under the application's base
            // directory.
            return folder is { Length: > 0 } ? folder : Path.Combine(AppContext.BaseDirectory, "models", "clip");
        }
    }

    /// <summary>
    /// Checks only that the files exist. Whether they work is shown by SelfTestAsync.
    /// </summary>
    public bool IsInstalled => Files.All(name => File.Exists(Path.Combine(Folder, name)));

    public async Task<float[]> EmbedAsync(string text, CancellationToken ct)
    {
        var loaded = await LoadAsync(ct);
        // Inference runs on the thread pool. The token only stops it before it starts, not during
        // Embed.
        return await Task.Run(() => Embed(loaded, text), ct);
    }

    /// The model loads once, on first use.
    private async Task<SemanticText.Model> LoadAsync(CancellationToken ct)
    {
        // Fast path without the gate once loaded. The second check under the gate makes sure only
        // one caller builds the session. If loading throws, model stays null and the next call
        // tries again.
        if (model is not null) return model;
        await gate.WaitAsync(ct);
        try
        {
            if (model is null)
            {
                // Two threads per operator and one across operators limit how much CPU a single
                // embedding takes.
                var options = new Microsoft.ML.OnnxRuntime.SessionOptions { IntraOpNumThreads = 2, InterOpNumThreads = 1 };
                var session = new InferenceSession(Path.Combine(Folder, Files[0]), options);
                var vocabulary = new Dictionary<string, int>(StringComparer.Ordinal);
                var index = 0;
                // A token's id is its line index. A duplicate line keeps its first id but still
                // uses up an index, so later ids stay equal to their line numbers.
                foreach (var word in await File.ReadAllLinesAsync(Path.Combine(Folder, Files[1]), ct))
                    vocabulary.TryAdd(word, index++);
                model = new(session, vocabulary, ReadDense(Path.Combine(Folder, Files[2])));
                Log.LogInformation("Semantic search: text model loaded from {Folder}.", Folder);
            }
            return model;
        }
        finally { gate.Release(); }
    }

    /// The single 512 × 768 tensor of the projection, as floats.
    internal static float[] ReadDense(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Safetensors layout: an 8-byte little-endian header length, then the JSON header, then
        // the data, with data_offsets counted from the start of the data. A header length of 100
        // puts the data at byte 108. checked throws if the length does not fit in an int.
        var length = checked((int)BitConverter.ToUInt64(bytes, 0));
        using var header = JsonDocument.Parse(bytes.AsMemory(8, length));
        // The first entry other than __metadata__ is taken as the projection.
        var tensor = header.RootElement.EnumerateObject().First(x => x.Name != "__metadata__").Value;
        if (tensor.GetProperty("dtype").GetString() != "F32")
            throw new InvalidDataException("The projection must be float32.");
        var shape = tensor.GetProperty("shape").EnumerateArray().Select(x => x.GetInt32()).ToArray();
        if (shape is not [Dimensions, Hidden])
            throw new InvalidDataException("The projection must be 512 × 768.");
        var offsets = tensor.GetProperty("data_offsets").EnumerateArray().Select(x => x.GetInt64()).ToArray();
        var result = new float[Dimensions * Hidden];
        // Copies exactly 512 × 768 × 4 = 1,572,864 bytes, starting at the tensor's begin offset.
        Buffer.BlockCopy(bytes, 8 + length + (int)offsets[0], result, 0, result.Length * sizeof(float));
        return result;
    }

    /// Splits the NFC-normalized text into words and punctuation, and those
    /// into WordPiece ids between [CLS] and [SEP].
    internal static long[] Tokenize(IReadOnlyDictionary<string, int> vocabulary, string text)
    {
        // [CLS], [SEP] and [UNK] must be in the vocabulary, or a KeyNotFoundException follows,
        // which the self-test reports.
        var result = new List<long> { vocabulary["[CLS]"] };
        foreach (var word in text.Normalize(NormalizationForm.FormC)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            foreach (Match match in Pieces().Matches(word))
                foreach (var piece in WordPiece(vocabulary, match.Value))
                    if (result.Count <= MaxPieces) result.Add(piece);
        result.Add(vocabulary["[SEP]"]);
        return [.. result];
    }

    /// A word the vocabulary does not hold is cut into the longest known
    /// pieces; a word that cannot be cut so becomes [UNK].
    private static IEnumerable<int> WordPiece(IReadOnlyDictionary<string, int> vocabulary, string word)
    {
        // A word found whole needs no cutting.
        if (vocabulary.TryGetValue(word, out var whole)) return [whole];
        var pieces = new List<int>();
        for (var start = 0; start < word.Length;)
        {
            int? found = null;
            var end = word.Length;
            for (; start < end; end--)
            {
                // Pieces after the first carry the "##" continuation prefix. If "un" and "##happy"
                // are both known, "unhappy" becomes those two ids.
                var piece = (start > 0 ? "##" : "") + word[start..end];
                if (!vocabulary.TryGetValue(piece, out var id)) continue;
                found = id;
                break;
            }
            // One uncuttable remainder turns the whole word into a single [UNK], dropping any
            // pieces already found.
            if (found is null) return [vocabulary["[UNK]"]];
            pieces.Add(found.Value);
            start = end;
        }
        return pieces;
    }

    /// Mean over the tokens of the encoder body, through the projection,
    /// then normalized.
    private static float[] Embed(SemanticText.Model loaded, string text)
    {
        var ids = Tokenize(loaded.Vocabulary, text);
        var inputs = NamedOnnxValue.CreateFromTensor("input_ids",
            new DenseTensor<long>(new Memory<long>(ids), [1, ids.Length]));
        // All ones, because the input is a single unpadded sequence.
        var mask = NamedOnnxValue.CreateFromTensor("attention_mask",
            new DenseTensor<long>(new Memory<long>([.. Enumerable.Repeat(1L, ids.Length)]), [1, ids.Length]));
        using var results = loaded.Session.Run([inputs, mask]);
        var hidden = results.First(x => x.Name == "last_hidden_state").AsTensor<float>();
        var pooled = new float[Hidden];
        // Dividing each term by the length sums to the mean over all tokens, [CLS] and [SEP]
        // included.
        for (var piece = 0; piece < ids.Length; piece++)
            for (var d = 0; d < Hidden; d++)
                pooled[d] += hidden[0, piece, d] / ids.Length;
        var vector = new float[Dimensions];
        for (var o = 0; o < Dimensions; o++)
        {
            var sum = 0f;
            // The projection is row-major, 512 rows of 768 weights: row o holds the weights of
            // output dimension o.
            for (var i = 0; i < Hidden; i++) sum += loaded.Dense[o * Hidden + i] * pooled[i];
            vector[o] = sum;
        }
        return Normalize(vector);
    }

    internal static float[] Normalize(float[] vector)
    {
        var length = MathF.Sqrt(vector.Sum(x => x * x));
        // A zero, NaN or infinite length throws rather than dividing into NaN.
        if (!float.IsFinite(length) || length <= 0) throw new InvalidDataException("Invalid vector.");
        for (var i = 0; i < vector.Length; i++) vector[i] /= length;
        return vector;
    }

    /// Both vectors are normalized, so the dot product is their cosine.
    internal static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var sum = 0f;
        // Runs over a's length, so b must be at least as long.
        for (var i = 0; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }

    /// The full pipeline on this machine against the embedded reference:
    /// every sentence must be tokenized identically, its vector must match the
    /// reference vector, and it must rank the expected image first.
    /// The stopwatch starts after the model is loaded and covers the sentence
    /// embeddings only.
    public async Task<(string Support, string Details, double? Seconds)> SelfTestAsync(CancellationToken ct)
    {
        if (!IsInstalled) return ("Unsupported", "ModelMissing|" + Folder, null);
        try
        {
            using var reference = typeof(SemanticText).Assembly
                .GetManifestResourceStream("Ixvotix.Semantic.Reference.json")!;
            using var document = await JsonDocument.ParseAsync(reference, cancellationToken: ct);
            var images = document.RootElement.GetProperty("Images").EnumerateObject()
                .Select(x => (x.Name, Vector: x.Value.EnumerateArray().Select(v => v.GetSingle()).ToArray())).ToList();
            var loaded = await LoadAsync(ct);
            // Started after the load, so loading time is not measured.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var measured = 0;
            foreach (var item in document.RootElement.GetProperty("Sentences").EnumerateArray())
            {
                var text = item.GetProperty("Text").GetString()!;
                var tokens = item.GetProperty("Tokens").EnumerateArray().Select(x => x.GetInt64()).ToArray();
                if (!Tokenize(loaded.Vocabulary, text).SequenceEqual(tokens))
                    return ("Unsupported", "Mismatch|tokens: " + text, null);
                var vector = await Task.Run(() => Embed(loaded, text), ct);
                var score = Dot(vector, item.GetProperty("Vector").EnumerateArray()
                    .Select(x => x.GetSingle()).ToArray());
                if (score < MinSimilarity)
                    return ("Unsupported", FormattableString.Invariant($"Mismatch|{score:0.000}"), null);
                // The expected image must score highest among all reference images.
                if (images.MaxBy(x => Dot(vector, x.Vector)).Name != item.GetProperty("Expected").GetString())
                    return ("Unsupported", "Mismatch|ranking: " + text, null);
                measured++;
            }
            // Average seconds per sentence. Math.Max avoids a division by zero when there are no
            // sentences. For example three sentences in 0.9 s give 0.3.
            return ("Supported", null, Math.Round(stopwatch.Elapsed.TotalSeconds / Math.Max(1, measured), 4));
        }
        catch (Exception exception) when (exception is OnnxRuntimeException or IOException
            or InvalidDataException or JsonException or UnauthorizedAccessException or KeyNotFoundException)
        {
            Log.LogWarning(exception, "Semantic search: the self-test of the web server failed.");
            var message = "Failed|" + exception.GetType().Name + ": " + exception.Message;
            // Details are cut to 500 characters.
            return ("Unsupported", message.Length > 500 ? message[..500] : message, null);
        }
    }

    public void Dispose()
    {
        // Null when the model was never loaded.
        model?.Session.Dispose();
        gate.Dispose();
    }

    private sealed record Model(InferenceSession Session, Dictionary<string, int> Vocabulary, float[] Dense);
}
