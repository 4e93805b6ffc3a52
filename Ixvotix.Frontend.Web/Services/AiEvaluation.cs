/*
 * Runs four stages of test cases, loaded from an embedded JSON resource, against a chat model
 * endpoint and counts right, wrong and undecided verdicts and the average response time for each
 * stage. Each stage builds a prompt and calls the model through the local AskAsync helper. That
 * helper times the call and turns known request errors into a null answer plus a failure entry.
 * The stage then parses the answer with an AiSearchService reader and compares it with the verdict
 * stored in the case. The stages run in a fixed order (same, derive, facts, images), and a
 * disabled stage yields an all-zero score. CommandAsync is a console entry point that builds the
 * profile and encoder from its arguments and the environment and prints the Result as JSON.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Misst Genauigkeit und Geschwindigkeit einer beschriebenen KI gegen ein mitgeliefertes Urteil.
/// Dieselben Fälle laufen für jede Adresse und jedes Modell durch dieselbe Frage, damit die
/// Ergebnisse vergleichbar sind.
/// </summary>
internal static class AiEvaluation
{
    /// <summary>
    /// Reads the case set again from the embedded resource on every run, so runs share no state.
    /// </summary>
    private static Cases Load()
    {
        using var stream = typeof(AiEvaluation).Assembly
            .GetManifestResourceStream("Ixvotix.Ai.Evaluation.json")!;
        return System.Text.Json.JsonSerializer.Deserialize<Cases>(stream)!;
    }

    /// <summary>
    /// Loads the picture named in an image case from the embedded resources into a byte array so it
    /// can be sent with the prompt. The name is appended to the resource prefix unchanged.
    /// </summary>
    private static byte[] MediaItem(string name)
    {
        using var stream = typeof(AiEvaluation).Assembly
            .GetManifestResourceStream($"Ixvotix.Ai.MediaItems.{name}")!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Bewertet eine Adresse mit einem Modell und einem bestimmten Profil. Ein Fehler bei einer
    /// Anfrage zählt gegen das Modell, bricht die Prüfung aber nicht ab.
    /// </summary>
    public static async Task<Result> RunAsync(
        string address, string kind, string model, string? key, AiProfile profile,
        Action<string>? progress, CancellationToken ct,
        string language = "de", SemanticText? encoder = null)
    {
        var cases = Load();
        // This list is also captured by AskAsync, which adds failed requests to it, so wrong
        // verdicts and request errors appear together in call order.
        var failures = new List<string>();

        // Was geprüft wird, lässt sich über eine Umgebungsvariable eingrenzen.
        var stages = (Environment.GetEnvironmentVariable("IXVOTIX_AI_STAGES") ?? "same,derive,facts,images")
            .Split(',');

        // Gleiche Erkenntnis: Vorschlag und, je nach Profil, eine Gegenprobe.
        var sameRight = 0;
        var sameWrong = 0;
        var sameMissed = 0;
        var sameTimes = new List<double>();
        // When the stage is disabled, the loop runs over an empty collection and the counters stay
        // zero, but the progress line still uses the full case count as its denominator.
        foreach (var item in stages.Contains("same") ? cases.Same : [])
        {
            bool proposed;
            // With an installed encoder, the proposal comes from similarity search instead of the
            // model. Only id 2 is the case's earlier question, ids 1 and 3 are fixed distractors,
            // and 0.5 is passed as the minimum.
            if (encoder is { IsInstalled: true })
            {
                var found = await AiSearchService.NearestAsync(encoder,
                    item.New, [(1, "Is a bicycle visible?"), (2, item.Earlier), (3, "Is it night?")],
                    ct, minimum: 0.5f);
                proposed = found.Contains(2);
                // A zero entry is added so the verification step below has an entry to add its
                // time to. The encoder lookup itself is not timed.
                sameTimes.Add(0);
            }
            else
            {
                // Uses the same three-entry layout as the encoder path. Choosing a distractor, or
                // giving no readable answer, counts as no proposal.
                var prompt = "New check: " + item.New + "\n" +
                    "Earlier checks:\n" + "1: Is a bicycle visible?\n" +
                    "2: " + item.Earlier + "\n" + "3: Is it night?\n";
                var (raw, seconds) = await AskAsync(AiSteps.Same, AiPrompts.Relate(profile, false), prompt,
                    AiPrompts.RelateSchema(profile));
                sameTimes.Add(seconds);
                proposed = raw is not null &&
                    AiSearchService.ReadRelations(raw, [1, 2, 3]).Same == 2;
            }
            var accepted = proposed;
            // The second check runs when the profile asks for it, and always after an encoder
            // proposal. A null response or a rejection turns the proposal into a miss.
            if (proposed && (profile.Verify || encoder is { IsInstalled: true }))
            {
                var (response, seconds) = await AskAsync(AiSteps.Same, AiPrompts.Verify(profile),
                    $"Question A: {item.New}\nQuestion B: {item.Earlier}",
                    AiPrompts.VerifySchema(profile));
                sameTimes[^1] += seconds;
                accepted = response is not null && AiSearchService.ReadEquivalence(response);
            }
            // For example, if the case is not the same and a proposal is made but the check
            // rejects it, accepted equals the expected false and the case counts as right. Only an
            // accepted proposal that is not the same counts as wrong.
            if (accepted == item.Same) sameRight++;
            else if (accepted)
            {
                sameWrong++;
                failures.Add($"Same: \"{item.New}\" = \"{item.Earlier}\" (falsch gleich)");
            }
            else
            {
                sameMissed++;
                failures.Add($"Same: \"{item.New}\" ≠ \"{item.Earlier}\" (verpasst: {(proposed ? "Gegenprobe lehnte ab" : "kein Vorschlag")})");
            }
        }
        // The zero entries from encoder runs are included in this average.
        var sameScore = new Score(sameRight, sameWrong, sameMissed, Average(sameTimes));
        progress?.Invoke($"Gleiche Erkenntnis: {sameRight}/{cases.Same.Count} richtig, {sameWrong} gefährlich, {sameScore.Seconds:0.0} s");

        var deriveRight = 0;
        var deriveWrong = 0;
        var deriveMissed = 0;
        var deriveTimes = new List<double>();
        foreach (var item in stages.Contains("derive") ? cases.Derive : [])
        {
            // The prompt offers one earlier check with id 1. ReadRelations is limited to that id.
            var (raw, seconds) = await AskAsync(AiSteps.Derive, AiPrompts.Relate(profile, true),
                "New check: " + item.New + "\n" +
                "Earlier checks:\n" + "1: " + item.Earlier + "\n",
                AiPrompts.RelateSchema(profile));
            deriveTimes.Add(seconds);
            // A failed request gives an empty list, so both conditions of the case count as
            // missed, not wrong.
            var relations = raw is not null
                ? AiSearchService.ReadRelations(raw, [1]).Checks
                : Array.Empty<(long, bool, bool)>();
            // Each case is scored twice: once for the answer the model implies when the earlier
            // check is yes, and once for no. For example, with WhenYes "yes" and WhenNo of any
            // other text, saying nothing for no still counts as right, while claiming an answer
            // for it counts as wrong.
            foreach (var (condition, hit) in new[] { (true, item.WhenYes), (false, item.WhenNo) })
            {
                var said = relations.Where(r => r.Item2 == condition)
                    .Select(r => (bool?)r.Item3).FirstOrDefault();
                // Only "yes" and "no" map to an answer. Any other text means no answer is implied.
                var expected = hit == "yes" ? (bool?)true : hit == "no" ? (bool?)false : null;
                if (said == expected)
                {
                    deriveRight++;
                }
                else if (said is null)
                {
                    deriveMissed++;
                }
                else
                {
                    deriveWrong++;
                    failures.Add($"Derive: \"{item.Earlier}\" = {(condition ? "ja" : "nein")} ⇒ \"{item.New}\" = {(said.Value ? "ja" : "nein")}, " +
                        $"richtig: {hit}");
                }
            }
        }
        var deriveScore = new Score(deriveRight, deriveWrong, deriveMissed, Average(deriveTimes));
        // The denominator is twice the case count because each case yields two verdicts.
        progress?.Invoke($"Ableiten: {deriveRight}/{cases.Derive.Count * 2} richtig, {deriveWrong} gefährlich, {deriveScore.Seconds:0.0} s");

        // Fakten werden blockweise geprüft, ohne dass für jedes Foto eine eigene Anfrage nötig ist.
        var factRight = 0;
        var factWrong = 0;
        var factMissed = 0;
        var factTimes = new List<double>();
        // Each fact gets id 100 plus its position in the whole list, so ids stay unique across
        // groups. Grouping by check text puts one question in each prompt.
        foreach (var batch in (stages.Contains("facts") ? cases.Facts : [])
                     .Select((item, index) => (item, id: 100 + index)).GroupBy(f => f.item.Check))
        {
            // The batch size is clamped to at least 1 because Chunk throws on zero. For example,
            // seven facts with one check and FactBatch 3 give requests of 3, 3 and 1 photos.
            foreach (var slice in batch.Chunk(Math.Max(1, profile.FactBatch)))
            {
                var prompt = new System.Text.StringBuilder("Check: ").Append(batch.Key).Append('\n');
                foreach (var (item, id) in slice)
                {
                    prompt.Append("\nPhoto ").Append(id).Append(":\n- ")
                        .Append("Description: ").Append(item.Description);
                    foreach (var line in item.Facts) prompt.Append("\n- ").Append(line);
                }
                var (raw, seconds) = await AskAsync(AiSteps.Facts, AiPrompts.Facts(profile, language),
                    prompt.ToString(), AiPrompts.FactsSchema(profile));
                // One timing sample is taken per request, so the average is per batch and not per
                // photo.
                factTimes.Add(seconds);
                var answers = raw is null
                    ? new Dictionary<long, (bool, string)>()
                    : AiSearchService.ReadFacts(raw, slice.Select(s => (long)s.id).ToHashSet());
                foreach (var (item, id) in slice)
                {
                    bool? said = answers.TryGetValue(id, out var got) ? got.Item1 : null;
                    bool? expected = item.Expected == "yes" ? true : item.Expected == "no" ? false : null;
                    if (said == expected)
                    {
                        factRight++;
                    }
                    else if (said is null)
                    {
                        factMissed++;
                    }
                    else
                    {
                        factWrong++;
                        failures.Add($"Facts: \"{item.Check}\" bei \"{item.Description}\" ⇒ {(said.Value ? "ja" : "nein")}, richtig: {item.Expected}");
                    }
                }
            }
        }
        var factScore = new Score(factRight, factWrong, factMissed, Average(factTimes));
        progress?.Invoke($"Fakten: {factRight}/{cases.Facts.Count} richtig, {factWrong} gefährlich, {factScore.Seconds:0.0} s");

        var imageRight = 0;
        var imageWrong = 0;
        var imageTimes = new List<double>();
        // Each picture gets its own request. Pictures in Yes expect true and pictures in No expect
        // false.
        foreach (var item in stages.Contains("images") ? cases.Images : [])
        {
            foreach (var (name, expected) in item.Yes.Select(x => (x, true))
                .Concat(item.No.Select(x => (x, false))))
            {
                var picture = MediaItem(name);
                var (raw, seconds) = await AskAsync(AiSteps.None, AiPrompts.Check(profile, language),
                    "Search: " + item.Check + "\n" +
                    "Question: " + item.Check + "",
                    AiPrompts.CheckSchema(profile), (picture, "image/jpeg"));
                imageTimes.Add(seconds);
                // This stage has no undecided category: a failed request, an unreadable reply or a
                // wrong answer all count as wrong.
                if (raw is not null && AiSearchService.ReadCheck(raw) is { } check
                    && check.Item1 == expected)
                {
                    imageRight++;
                    continue;
                }
                imageWrong++;
                failures.Add($"Image: \"{item.Check}\" bei {name} ⇒ falsch (richtig: {(expected ? "ja" : "nein")})");
            }
        }
        var imageScore = new Score(imageRight, imageWrong, 0, Average(imageTimes));
        progress?.Invoke($"Bilder: {imageRight}/{imageRight + imageWrong} richtig, {imageScore.Seconds:0.0} s pro Bild");

        // The recommendation holds only when no derive or fact verdict was wrong. Misses and
        // errors in the other stages do not affect it, and disabled stages pass it trivially.
        return new Result(model, profile.Id, AiProfile.Version, sameScore, deriveScore, factScore, imageScore,
            // Ein falsches Urteil wiegt schwerer als ein verpasster Vorschlag.
            deriveWrong == 0 && factWrong == 0, failures);

        // Captures address, model, key, profile, ct and failures from the enclosing call.
        async Task<(string? Raw, double Seconds)> AskAsync(
            AiSteps step, string system, string user, string schema,
            (byte[] bytes, string type)? picture = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Each request may take up to five minutes. The whole-user mode is used when the
                // profile's Quick flags include this step.
                var raw = await AiClient.ChatAsync(address, kind, model, key, system, user,
                    picture, jsonMode: true, timeout: TimeSpan.FromMinutes(5), ct: ct,
                    schema: schema, think: profile.Think, sampling: profile.Sampling,
                    wholeUser: profile.Quick.HasFlag(step));
                return (raw, stopwatch.Elapsed.TotalSeconds);
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
                or System.Text.Json.JsonException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                failures.Add("Request failed: " + exception.GetType().Name);
                return (null, stopwatch.Elapsed.TotalSeconds);
            }
        }
    }

    /// <summary>Fasst ein Ergebnis zu einer flachen Zusammenfassung zusammen.</summary>
    public static Ixvotix.Frontend.Shared.Services.AiEvaluationSummary Summary(Result result) => new(
        result.Profile, result.PromptVersion,
        result.Same.Correct, result.Same.Correct + result.Same.Wrong + result.Same.Undecided, result.Same.Wrong,
        result.Derive.Correct, result.Derive.Correct + result.Derive.Wrong + result.Derive.Undecided, result.Derive.Wrong,
        result.Facts.Correct, result.Facts.Correct + result.Facts.Wrong + result.Facts.Undecided, result.Facts.Wrong,
        result.Images.Correct, result.Images.Correct + result.Images.Wrong, result.Images.Seconds,
        Math.Round(new[] { result.Same.Seconds, result.Derive.Seconds, result.Facts.Seconds }
            .Where(x => x > 0).DefaultIfEmpty(0).Average(), 1),
        result.DeriveRecommended, result.Failures.Take(40).ToList(), DateTime.UtcNow);

    /// <summary>
    /// An empty list gives 0, the same value as a disabled stage.
    /// </summary>
    private static double Average(List<double> values) => values.Count == 0 ? 0 : Math.Round(values.Average(), 1);

    /// <summary>
    /// Ausführung von der Kommandozeile, etwa gegen einen Server auf einer anderen Maschine.
    /// Das Ergebnis wird als JSON auf die Konsole geschrieben.
    /// </summary>
    public static async Task<int> CommandAsync(string[] args)
    {
        // With fewer than two arguments, the usage line is printed and exit code 2 is returned.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("ai-evaluate <Adresse> <Modell> [Profil] [Ollama|vLLM|LlamaCpp]");
            return 2;
        }
        // Without a third argument, the profile is the one suggested for the model name.
        var profile = AiPrompts.Find(args.Length > 2 ? args[2] : AiPrompts.Suggest(args[1]));
        var kind = args.Length > 3 ? args[3] : "Ollama";
        Console.WriteLine($"Bewerte {args[1]} mit Profil {profile.Id} …");
        // The configuration is read only from environment variables, for the encoder. The encoder
        // is disposed when the command ends.
        var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
        using var encoder = new SemanticText(configuration, NullLogger<SemanticText>.Instance);
        // The key comes from the environment and may be null. Progress goes to the console, and
        // the run cannot be cancelled.
        var result = await RunAsync(args[0], kind, args[1],
            Environment.GetEnvironmentVariable("IXVOTIX_AI_KEY"), profile,
            Console.WriteLine, CancellationToken.None, encoder: encoder);
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result,
            new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        return 0;
    }

    /// <summary>
    /// Richtige, falsche und unentschiedene Urteile sind getrennte Zahlen.
    /// </summary>
    public sealed record Score(int Correct, int Wrong, int Undecided, double Seconds)
    {
        /// <summary>
        /// For example, 6 right, 1 wrong and 1 undecided give 0.75. An empty score gives 0 instead
        /// of dividing by zero.
        /// </summary>
        public double Rate => Correct + Wrong + Undecided == 0 ? 0 : Correct / (double)(Correct + Wrong + Undecided);
    }

    public sealed record Result(
        string Model, string Profile, int PromptVersion,
        Score Same, Score Derive, Score Facts, Score Images,
        bool DeriveRecommended, IReadOnlyList<string> Failures);

    /// <summary>
    /// Deserialized without options, so property names must match the JSON keys exactly.
    /// </summary>
    private sealed record Cases(List<SameCase> Same, List<DeriveCase> Derive, List<FactCase> Facts, List<ImageCase> Images);
    private sealed record SameCase(string New, string Earlier, bool Same);
    /// <summary>
    /// WhenYes and WhenNo hold "yes", "no" or any other text meaning no implied answer.
    /// </summary>
    private sealed record DeriveCase(string New, string Earlier, string WhenYes, string WhenNo);
    private sealed record FactCase(string Check, string Description, List<string> Facts, string Expected);
    /// <summary>
    /// Yes and No list resource names of pictures for which the check should be answered yes or no.
    /// </summary>
    private sealed record ImageCase(string Check, List<string> Yes, List<string> No);
}
