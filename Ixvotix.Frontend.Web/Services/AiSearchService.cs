/*
 * Answers a free-text picture search by having AI servers judge each candidate picture yes or no,
 * and stores every judgment as a row of a finding so later searches can reuse it. ExecuteAsync
 * registers a Job and runs RunAsync. RunAsync turns the text into a check, then FindingAsync picks
 * or creates the matching finding, AnswersAsync takes over stored answers, and FactsAsync settles
 * pictures from known descriptions and earlier answers. The remaining pictures then go to the
 * servers in parallel with the picture attached. Every result passes through StoreAsync, which
 * writes the row and keeps the job's Matches in step; Corrected edits those same Matches from
 * outside while a job runs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Finds pictures by content: the tenant's AI servers check the candidates against free
/// text (yes/no with reason), and earlier checks are consulted as facts before any server
/// meets a picture. A check whose question means the same as one asked earlier is no new
/// check, even when the words or the language differ. Checks run in parallel over the
/// pool, and hits are stored in the same table as the yes a user marked by hand, so later
/// checks reuse them without asking again.
/// </summary>
sealed internal class AiSearchService(IDbContextFactory<IxvotixDbContext> contexts, IServiceScopeFactory scopes, AiServerPool pool, SemanticText semantic, SemanticIndex index, ILogger<AiSearchService> logger)
{
    // Size the picture is sent to the models at.
    public const int MediaItemSize = 1024;

    // Earlier findings a new check is compared with.
    public const int KnownFindings = 100;

    // Pictures per facts request when no profile sets a size.
    public const int FactBatch = 10;

    /// <summary>
    /// Running jobs keyed by job id; an entry exists only while ExecuteAsync runs it, which is what
    /// lets Corrected reach a search in progress.
    /// </summary>
    readonly ConcurrentDictionary<string, Job> jobs = new();

    /// <summary>
    /// Routes a user's correction of a model answer to the check still running for that
    /// picture, so no slow server overrules it afterwards.
    /// </summary>
    public void Corrected(long tenant, long finding, long picture, bool answer, string reason)
    {
        // FindingId stays null until FindingAsync has returned, and null never equals finding, so
        // a job still understanding its text is not touched.
        foreach (Job job in jobs.Values.Where(x => x.Tenant == tenant && x.FindingId == finding))
        {
            if (answer)
            {
                // A user hit carries rank -1, since it has no place in the ranked queue.
                job.Matches[picture] = new Hit(-1, picture, reason, "User", DateTime.UtcNow);
                job.Timings.FirstHit();
            }
            else
            {
                // A no only drops the picture from the hits; nothing takes its place.
                job.Matches.TryRemove(picture, out _);
            }
        }
    }

    internal async Task ExecuteAsync(Job job, CancellationToken cancellation)
    {
        // Registered before running so Corrected can find the job from its start; an earlier entry
        // with the same id is replaced.
        jobs[job.Id] = job;
        try
        {
            await RunAsync(job, cancellation);
        }
        finally
        {
            // Removing the key and value as a pair removes the entry only while it still holds
            // this job, so a newer job under the same id stays.
            jobs.TryRemove(new KeyValuePair<string, Job>(job.Id, job));
        }
    }

    /// <summary>
    /// One think of a model about text, with the next configured server taking over
    /// when a server fails, so one broken answer never costs the whole search.
    /// </summary>
    private async Task<string?> TextAsync(Job job, IReadOnlyList<AiServer> servers, AiSteps step, Func<AiProfile, (string System, string Schema)> prompt, string user, CancellationToken ct, bool derive = false)
    {
        // Servers that failed during this one call; each call starts with all servers eligible
        // again.
        HashSet<long> excluded = [];
        // With derive set, only servers whose profile allows deriving rules are tried.
        IReadOnlyList<AiServer> usable = derive ? servers.Where(x => AiPrompts.Find(x.Profile).DeriveRules).ToList() : servers;
        // AcquireAsync yields a lease on a server not yet excluded, or null when none is left; the
        // lease is disposed after each attempt, whether it answered or failed.
        while (await pool.AcquireAsync(usable, excluded, ct) is { } lease)
        {
            using (lease)
            {
                try
                {
                    AiProfile profile = AiPrompts.Find(lease.Server.Profile);
                    (string system, string schema) = prompt(profile);
                    job.Timings.FirstModelRequest();
                    // The answer is returned unparsed; callers read it with the Read methods, and
                    // an unreadable answer is not retried here.
                    return await AiClient.ChatAsync(
                        lease.Server.Address, lease.Server.Interface, lease.Server.Model, lease.Server.ApiKey,
                        system, user, null, true, TextLimit, ct, schema, profile.Think, profile.Sampling, profile.Quick.HasFlag(step));
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    // The filter catches the four listed exception types only while the caller has
                    // not cancelled, so a user's cancellation propagates instead of cycling
                    // through the servers.
                    logger.LogWarning("AI server {Server} failed in step {Step} ({Error}); the next server is asked.", lease.Server.Id, step, exception.GetType().Name);
                    // Excluded for the rest of this call only; unlike the picture check in
                    // RunAsync, the pool is not told of the failure.
                    excluded.Add(lease.Server.Id);
                }
            }
        }

        // Null once every usable server has failed or none could be leased.
        return null;
    }

    internal static (string Description, string Question, string Check)? ReadUnderstanding(string answer)
    {
        // Null when the answer holds no JSON object that JsonAnswer accepts.
        JsonObject? json = AiClient.JsonAnswer(answer);
        if (json == null)
        {
            return null;
        }

        string? description = Text(json["description"], 500);
        string? question = Text(json["question"], 500);
        // check falls back to the question, so a model giving only description and question still
        // yields a result.
        string? check = Text(json["check"], 500) ?? question;
        // Each part is a trimmed, non-empty string of at most 500 characters, or the whole result
        // is null.
        return description != null && question != null && check != null ? (description, question, check) : null;
    }

    internal static (bool Matches, string Reason, string? Description)? ReadCheck(string answer)
    {
        JsonObject? json = AiClient.JsonAnswer(answer);
        // The match flag is required; a missing reason becomes an empty string, and the
        // description, up to 2000 characters, stays null when absent. For {"match":"yes"} the
        // result is (true, "", null).
        return json == null || Flag(json["match"]) is not bool match
            ? null
            : (match, Text(json["reason"], 300) ?? "", Text(json["description"], 2000));
    }

    /// <summary>
    /// The previously asked check for the same matter (if any) and derived consequences
    /// among the known open ones.
    /// </summary>
    internal static (long? Same, IReadOnlyList<(long Id, bool Condition, bool Outcome)> Checks) ReadRelations(string answer, HashSet<long> known)
    {
        JsonObject? json = AiClient.JsonAnswer(answer);
        if (json == null)
        {
            return (null, []);
        }

        // same is accepted only if it names one of the offered findings; any other id, or none,
        // gives null.
        long? same = Number(json["same"]) is long number && known.Contains(number) ? number : null;
        List<(long Id, bool When, bool Outcome)> checks = [];
        if (json["checks"] is JsonArray entries)
        {
            // At most KnownFindings entries are read, and non-object entries are skipped.
            foreach (JsonObject entry in entries.OfType<JsonObject>().Take(KnownFindings))
            {
                // Unknown ids and the finding judged the same are skipped, since a finding cannot
                // derive answers for itself.
                if (Number(entry["id"]) is not long id || !known.Contains(id) || id == same)
                {
                    continue;
                }

                // when_yes gives the outcome for pictures the earlier finding answered yes,
                // when_no for those it answered no; each present flag becomes its own tuple.
                if (Flag(entry["when_yes"]) is bool whenYes)
                {
                    checks.Add((id, true, whenYes));
                }

                if (Flag(entry["when_no"]) is bool whenNo)
                {
                    checks.Add((id, false, whenNo));
                }
            }
        }

        // If any id and condition got two different outcomes, as with entries {id:7,when_yes:true}
        // and {id:7,when_yes:false}, every derivation is dropped but same is kept; otherwise the
        // first 40 tuples are returned.
        return checks.GroupBy(x => (x.Id, x.When)).Any(x => x.Select(r => r.Outcome).Distinct().Count() > 1)
            ? (same, [])
            : (same, checks.Take(40).ToList());
    }

    /// <summary>
    /// The answers a model gave for the asked pictures, so these pictures are not asked
    /// about again.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<long, (bool Answer, string Reason)> ReadFacts(string answer, IReadOnlySet<long> asked)
    {
        Dictionary<long, (bool, string)> facts = [];
        // A missing or non-array answers property yields an empty dictionary.
        JsonArray? entries = AiClient.JsonAnswer(answer)?["answers"] as JsonArray;
        if (entries == null)
        {
            return facts;
        }

        foreach (JsonObject entry in entries.OfType<JsonObject>())
        {
            // Entries outside the asked batch or without a readable yes or no are skipped; a
            // repeated id keeps the last entry's answer.
            if (Number(entry["id"]) is not long id || !asked.Contains(id) || Flag(entry["answer"]) is not bool value)
            {
                continue;
            }

            facts[id] = (value, Text(entry["reason"], 300) ?? "");
        }

        return facts;
    }

    private static string? Text(JsonNode? node, int maximum)
    {
        try
        {
            // Only JSON strings count; numbers, booleans and objects give null rather than their
            // text.
            string? text = node?.GetValueKind() == JsonValueKind.String ? node.GetValue<string>().Trim() : null;
            // Trims, maps empty to null and cuts to maximum: a 600-character reason with maximum
            // 300 keeps its first 300 characters.
            return string.IsNullOrEmpty(text) ? null : text.Length > maximum ? text[..maximum] : text;
        }
        catch (InvalidOperationException)
        {
            // A node that cannot be read as a string yields null instead of failing the whole
            // answer.
            return null;
        }
    }

    /// <summary>
    /// Accepts JSON booleans and the strings true/false, yes/no and ja/nein in any case and with
    /// surrounding spaces; anything else, including 1 and 0, gives null.
    /// </summary>
    private static bool? Flag(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => node.GetValue<string>().Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "ja" => true,
            "false" or "no" or "nein" => false,
            _ => null
        },
        _ => null
    };

    private static long? Number(JsonNode? node)
    {
        try
        {
            // A JSON number is read as a long and a string is parsed, so both 42 and "42" give 42;
            // a value that cannot be read as a long ends in a caught exception and null.
            return node?.GetValueKind() switch
            {
                JsonValueKind.Number => node.GetValue<long>(),
                JsonValueKind.String when long.TryParse(node.GetValue<string>(), out long number) => number,
                _ => null
            };
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Understands the search text, finds or creates the finding, takes over the known
    /// answers, derives facts and lets the AI servers check the open pictures in parallel.
    /// Answers are stored as soon as a server gives them; the search is done when the
    /// queue is empty, fails when no server answers any more, and stops when the user
    /// cancels it.
    /// </summary>
    private async Task RunAsync(Job job, CancellationToken ct)
    {
        try
        {
            // This context serves only the setup queries; stores and descriptions open their own
            // contexts, because the parallel checks cannot share one.
            await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
            Dictionary<string, string> settings = await SearchSettings.LoadAsync(db, ct);
            List<AiServer> servers = await pool.UsableAsync(db, job.Tenant, ct);
            // Both flags come from the whole tenant server list; they decide whether FindingAsync
            // asks for derived rules and whether FactsAsync runs.
            job.Derive = servers.Any(x => AiPrompts.Find(x.Profile).DeriveRules);
            job.DeriveFacts = servers.Any(x => AiPrompts.Find(x.Profile).DeriveFacts);
            if (servers.Count == 0)
            {
                Fail(job, "AiServerUnavailable");
                return;
            }

            job.Gps = await db.Config.AnyAsync(x => x.Id == job.Tenant && x.ExtractGps, ct);
            (string? filters, string free) = TenantWorkspaceService.SplitQuery(job.Query);
            // The free text before names are resolved, for a translator that is set to receive
            // names.
            string withNames = free;
            (filters, free, _) = await TenantWorkspaceService.ResolveNamesAsync(db, job.Tenant, filters, free, ct);
            // A query made only of filters leaves nothing to ask a model and fails.
            if (free.Length == 0)
            {
                Fail(job, "AiNeedsText");
                return;
            }

            (IQueryable<MediaItem> owned, _, string? validation) = TenantWorkspaceService.ApplyFilters(
                db, db.MediaItem.AsNoTracking().Where(x => x.IdTenant == job.Tenant && (x.MediaType == "Image" || x.Duration != null)),
                filters, job.Gps);
            // Only the tenant's images and items with a duration are candidates; a filter that
            // fails validation ends the search with the returned code.
            if (validation != null)
            {
                Fail(job, validation);
                return;
            }

            // The translator turns the search text into a question and a check; the AI
            // servers are the fallback.
            (string description, string question, string check)? understanding = null;
            TranslationService? translation = SearchSettings.Translation(settings);
            if (translation != null)
            {
                job.Timings.FirstModelRequest();
                // Names are sent to the translator only when it is set up to receive them.
                understanding = await SearchTranslator.UnderstandAsync(
                    translation, translation.SendNames ? withNames : free, job.Language, ct);
            }

            // The servers are asked only when no translator is set or it returned nothing usable.
            understanding ??= await UnderstandAsync(job, servers, free, job.Language, ct);
            (string description, string question, string check) = understanding ?? (free, free, free);
            // From here on the understood question is the job's description; when nothing
            // understood the text, description, question and check are all the free text.
            job.Description = question;
            // Newest first, with id breaking ties, so the default queue order is chronological and
            // stable.
            List<long> allowed = await owned
                .OrderByDescending(x => x.CreationDate).ThenByDescending(x => x.Id).Select(x => x.Id)
                .ToListAsync(ct);
            HashSet<long> allowedSet = allowed.ToHashSet();

            // The check is matched against earlier findings, so answers stored for an
            // equivalent earlier check are reused.
            AiFinding finding = await FindingAsync(job, servers, translation, check, allowedSet, ct);
            // Set only now, so Corrected reaches this job from here on.
            job.FindingId = finding.Id;
            // Stored answers, including the rows FindingAsync has just derived, are in answered
            // and so leave the queue.
            HashSet<long> answered = await AnswersAsync(job, finding.Id, allowedSet, ct);
            job.State = "Candidates";
            int limit = SearchSettings.Candidates(settings);
            // With semantic search active the queue is ordered by similarity (asking
            // models about every picture of a large collection is hopeless); without the
            // encoder, or when everything is asked anyway, it stays chronological.
            List<long> ranked = [];
            // Ranking only matters when the limit cuts the collection: with 500 allowed and a
            // limit of 200 the 200 most similar are asked, with 150 allowed all are asked anyway.
            if (SearchSettings.IsOn(settings) && semantic.IsInstalled && allowed.Count > limit)
            {
                float[] vector = await semantic.EmbedAsync(finding.Question, ct);
                // Pictures are ranked by similarity to the finding's stored question, not to the
                // raw search text.
                ranked.AddRange(SemanticIndex.Rank(await index.GetAsync(job.Tenant, ct), vector, allowedSet, null, float.MinValue)
                    .Select(x => x.IdMediaItem));
            }

            HashSet<long> seen = ranked.ToHashSet();
            // Appends every allowed picture not ranked yet, in chronological order; seen.Add is
            // false for a repeat, so each id appears once. Ranked [5, 2] and allowed [9, 5, 2, 1]
            // give [5, 2, 9, 1].
            ranked.AddRange(allowed.Where(seen.Add));
            // Answered pictures are removed after the cut, so they still use up places: a limit of
            // 3 with picture 2 answered turns [5, 2, 9, 1] into open [5, 9].
            List<long> open = ranked.Take(limit).Where(id => !answered.Contains(id)).ToList();
            // Position in the full queue, which becomes the Rank of each hit stored later in this
            // search.
            Dictionary<long, int> rank = ranked.Select((id, position) => (id, position)).ToDictionary(x => x.id, x => x.position);
            // Counted before FactsAsync settles any picture; FactsAsync adds what it settles to
            // Checked, so progress still reaches Candidates.
            job.Candidates = open.Count;
            job.Timings.CandidatesReady();
            // Checked only after the finding has been chosen and saved.
            if (allowed.Count == 0)
            {
                Fail(job, "NoCandidates");
                return;
            }

            job.State = "Checking";
            // Pictures settled from facts are removed; the rest keep their queue order.
            open = await FactsAsync(job, servers, finding, check, open, rank, ct);
            using IServiceScope scope = scopes.CreateScope();
            // The engine connection comes from a scope held open for the whole parallel loop.
            EngineConnection engine = scope.ServiceProvider.GetRequiredService<EngineConnection>();
            // Servers that failed during this search, shared by all pictures, so a broken server
            // is left out for the rest of the run.
            ConcurrentDictionary<long, bool> excluded = new();
            // Set once no server can be leased; read and written with Volatile because all
            // parallel bodies share it.
            bool failed = false;
            // Each image request carries both the original text and the understood question.
            string request = "Search: " + free + "\nQuestion: " + question;
            // At most as many pictures run at once as the servers' MaxConcurrent values add up to,
            // and at least one.
            await Parallel.ForEachAsync(open,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, servers.Sum(x => x.MaxConcurrent)), CancellationToken = ct },
                async (picture, token) =>
                {
                    try
                    {
                        // After a failure the remaining pictures are passed over without loading;
                        // the finally still counts them.
                        if (Volatile.Read(ref failed))
                        {
                            return;
                        }

                        // The first answering server takes the picture, every further
                        // one works on other pictures; a server that stops answering is
                        // excluded and the picture goes on with the next one.
                        (byte[]? data, string? media, _) = await engine.OriginalAsync(job.Tenant, picture, job.User, token, false, MediaItemSize);
                        // A picture the engine cannot deliver is skipped without an answer but
                        // still counted as checked.
                        if (data == null || media == null)
                        {
                            return;
                        }

                        // Loops only to retry the same picture on another server after a failure;
                        // every other path returns.
                        while (!token.IsCancellationRequested)
                        {
                            using AiServerPool.Lease? lease = await pool.AcquireAsync(servers, excluded.Keys.ToHashSet(), token);
                            if (lease == null)
                            {
                                // No server left to lease fails the whole search, not just this
                                // picture.
                                Volatile.Write(ref failed, true);
                                return;
                            }

                            try
                            {
                                AiProfile profile = AiPrompts.Find(lease.Server.Profile);
                                job.Timings.FirstImageRequest();
                                string answer = await AiClient.ChatAsync(
                                    lease.Server.Address, lease.Server.Interface, lease.Server.Model, lease.Server.ApiKey,
                                    AiPrompts.Check(profile, job.Language), request, (data, media: media), jsonMode: true,
                                    timeout: CheckLimit, ct: token, schema: AiPrompts.CheckSchema(profile), think: profile.Think, sampling: profile.Sampling);
                                // An answer ReadCheck cannot read leaves the picture unanswered
                                // and is not retried.
                                if (ReadCheck(answer) is (bool result, string reason, var description))
                                {
                                    // Looked counts only readable image answers, unlike Checked.
                                    Interlocked.Increment(ref job.Looked);
                                    // rank[picture] always exists, because every open id came from
                                    // ranked.
                                    await StoreAsync(job, finding.Id, picture, result, reason, "Image", lease.Server.Model, rank[picture], token);
                                    if (description != null)
                                    {
                                        // A description returned with the answer replaces the
                                        // stored one, which later FactsAsync runs use as a fact.
                                        await DescribeAsync(job.Tenant, picture, description, lease.Server.Model, token);
                                    }
                                }

                                return;
                            }
                            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException or TaskCanceledException && !token.IsCancellationRequested)
                            {
                                // Same filter as in TextAsync, but here the pool is told of the
                                // failure and the server stays excluded for the whole search.
                                logger.LogWarning("AI server {Server} failed during a search ({Error}); another server takes over.", lease.Server.Id, exception.GetType().Name);
                                pool.ReportFailure(lease.Server.Id);
                                excluded[lease.Server.Id] = true;
                            }
                        }
                    }
                    finally
                    {
                        // Counts every picture whose body ends, answered, skipped or abandoned.
                        Interlocked.Increment(ref job.Checked);
                    }
                });

            if (failed)
            {
                Fail(job, "AiServerUnavailable");
                return;
            }

            job.State = "Done";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this job's token counts as cancelled; any other cancellation
            // falls to the next handler and becomes Unavailable.
            job.State = "Cancelled";
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "AI search {Search} failed.", job.Id);
            Fail(job, "Unavailable");
        }
        finally
        {
            (long? firstModelMs, long? candidatesMs, long? firstImageMs, long? firstHitMs, long totalMs) = job.Timings.Snapshot();
            // Logged for every outcome, including failure and cancellation.
            logger.LogInformation(
                "AI search {Search} {State}: first model request {FirstModelMs} ms, candidates ready {CandidatesMs} ms, first image request {FirstImageMs} ms, first hit {FirstHitMs} ms, total {TotalMs} ms from acceptance.",
                job.Id, job.State, firstModelMs, candidatesMs, firstImageMs, firstHitMs, totalMs);
        }
    }

    private static void Fail(Job job, string code)
    {
        // Code is written before State; both are volatile, so a reader that sees Failed also sees
        // the code.
        job.Code = code;
        job.State = "Failed";
    }

    private async Task<(string Description, string Question, string Check)?> UnderstandAsync(Job job, IReadOnlyList<AiServer> servers, string text, string language, CancellationToken ct)
    {
        // Two rounds, each of which may try every server; a readable answer ends the loop early.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string? answer = await TextAsync(job, servers, AiSteps.Understand,
                profile => (AiPrompts.Understand(profile, language), AiPrompts.UnderstandSchema(profile)), text, ct);
            if (answer != null && ReadUnderstanding(answer) is { } understanding)
            {
                return understanding;
            }
        }

        logger.LogWarning("No AI server understood a search text; the text itself is the check.");
        // Null makes RunAsync use the raw text as description, question and check.
        return null;
    }

    private async Task<AiFinding> FindingAsync(Job job, IReadOnlyList<AiServer> servers, TranslationService? translation, string check, IReadOnlySet<long> allowed, CancellationToken ct)
    {
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
        // Only the 100 most recently used findings are compared by meaning; older ones are found
        // only by the exact match below.
        List<AiFinding> known = await db.AiFinding
            .Where(x => x.IdTenant == job.Tenant)
            .OrderByDescending(x => x.LastUsed)
            .Take(KnownFindings)
            .ToListAsync(ct);
        // A case-insensitive match among the recent findings comes first; otherwise the database
        // is asked for an equal question, which also finds findings outside the recent window.
        AiFinding? exact = known.FirstOrDefault(x => string.Equals(x.Question, check, StringComparison.OrdinalIgnoreCase))
            ?? await db.AiFinding.FirstOrDefaultAsync(x => x.IdTenant == job.Tenant && x.Question == check, ct);
        // Added so the known.First lookups below can resolve it.
        if (exact != null && !known.Contains(exact))
        {
            known.Add(exact);
        }

        long? same = exact?.Id;
        IReadOnlyList<(long Id, bool Condition, bool Outcome)> checks = [];
        // With the encoder, up to three close earlier questions are confirmed one by one by a
        // model, and the first confirmed one becomes the finding.
        if (same == null && known.Count > 0 && semantic.IsInstalled)
        {
            foreach (long candidate in await NearestAsync(semantic, check, known.Select(x => (x.Id, x.Question)).ToList(), ct))
            {
                if (await EquivalentAsync(job, servers, translation, check, known.First(x => x.Id == candidate).Question, ct))
                {
                    same = candidate;
                    break;
                }
            }
        }

        // Reached with no same finding and not on a recheck. All earlier checks go in one prompt;
        // the model may name a same finding and, with derive on, rules from earlier answers.
        // Without derive this runs only when no encoder exists.
        if (same == null && known.Count > 0 && !job.Recheck && (job.Derive || !semantic.IsInstalled))
        {
            StringBuilder prompt = new StringBuilder("New check: ").Append(check).Append("\nEarlier checks:\n");
            foreach (AiFinding earlier in known)
            {
                // Each line carries the id the model must answer with, which ReadRelations checks
                // against the known ids.
                prompt.Append(earlier.Id).Append(": ").Append(earlier.Question).Append('\n');
            }

            if (translation != null)
            {
                job.Timings.FirstModelRequest();
            }

            // A configured translator answers with the Large profile's prompts; otherwise the
            // servers are asked, limited to rule-deriving servers when derive is on.
            string? answer = translation != null
                ? await SearchTranslator.AskAsync(translation, AiPrompts.Relate(AiPrompts.Large, job.Derive), prompt.ToString(), AiPrompts.RelateSchema(AiPrompts.Large), ct)
                : await TextAsync(job, servers, job.Derive ? AiSteps.Derive : AiSteps.Same,
                    profile => (AiPrompts.Relate(profile, job.Derive), AiPrompts.RelateSchema(profile)), prompt.ToString(), ct, job.Derive);
            if (answer != null)
            {
                (same, checks) = ReadRelations(answer, known.Select(x => x.Id).ToHashSet());
            }

            // With an encoder, sameness was already decided above, so a same proposed here is
            // dropped and only the derived rules are kept.
            if (semantic.IsInstalled)
            {
                same = null;
            }
            else if (same is long proposed && !await EquivalentAsync(job, servers, translation, check, known.First(x => x.Id == proposed).Question, ct))
            {
                // Without an encoder, a proposed same finding needs a pairwise confirmation before
                // it is used.
                same = null;
            }

            if (!job.Derive)
            {
                // Derived rules are used only when some server permits them.
                checks = [];
            }
        }

        AiFinding? finding = same is long id ? known.First(x => x.Id == id) : null;
        if (finding == null)
        {
            // A new finding stores the check cut to 500 characters and the first server's model.
            finding = db.AiFinding.Add(new AiFinding
            {
                IdTenant = job.Tenant,
                Question = check.Length > 500 ? check[..500] : check,
                Model = servers[0].Model,
                CreationDate = DateTime.UtcNow,
                LastUsed = DateTime.UtcNow
            }).Entity;
        }
        else
        {
            finding.LastUsed = DateTime.UtcNow;
            // A finding whose Model is "Startliste" takes the first server's model once a search
            // uses it.
            if (finding.Model == "Startliste")
            {
                finding.Model = servers[0].Model;
            }
        }

        if (!job.Recheck)
        {
            // Rechecks leave the trend record untouched.
            AiFindingTrends.Record(finding, DateTime.UtcNow, job.Description);
        }

        // Saved before the derivations, so a new finding has its Id when rows are stored against
        // it.
        await db.SaveChangesAsync(ct);
        foreach ((long earlierId, bool condition, bool outcome) in checks)
        {
            AiFinding earlier = known.First(x => x.Id == earlierId);
            // Pictures the earlier finding answered with the rule's condition, limited to this
            // search's allowed set.
            List<long> pictures = await db.AiFindingMediaItem.AsNoTracking()
                .Where(x => x.IdAiFinding == earlierId && x.Answer == condition && allowed.Contains(x.IdMediaItem))
                .Select(x => x.IdMediaItem)
                .ToListAsync(ct);
            string reason = Derivation(job.Language, earlier.Question, condition);
            foreach (long picture in pictures)
            {
                // onlyNew keeps any existing answer for the new finding, and Derived counts only
                // rows actually inserted; the rank is -1 because no queue exists yet.
                if (await StoreAsync(job, finding.Id, picture, outcome, reason, "Derived", servers[0].Model, -1, ct, onlyNew: true))
                {
                    Interlocked.Increment(ref job.Derived);
                }
            }
        }

        return finding;
    }

    internal static async Task<IReadOnlyList<long>> NearestAsync(SemanticText encoder, string check, IReadOnlyList<(long Id, string Question)> known, CancellationToken ct, int count = 3, float minimum = 0.5f)
    {
        // Embeds the check once and each known question in turn, scoring by dot product. With
        // scores 0.8, 0.4 and 0.6 and the defaults, the result is the ids scored 0.8 and 0.6, best
        // first.
        float[] vector = await encoder.EmbedAsync(check, ct);
        List<(long Id, float Score)> scored = [];
        foreach ((long id, string question) in known)
        {
            float[] other = await encoder.EmbedAsync(question, ct);
            scored.Add((id, SemanticText.Dot(vector, other)));
        }

        return scored.Where(x => x.Score >= minimum).OrderByDescending(x => x.Score).Take(count).Select(x => x.Id).ToList();
    }

    private async Task<bool> EquivalentAsync(Job job, IReadOnlyList<AiServer> servers, TranslationService? translation, string check, string earlier, CancellationToken ct)
    {
        string pair = "Question A: " + check + "\nQuestion B: " + earlier;
        if (translation != null)
        {
            job.Timings.FirstModelRequest();
        }

        string? answer = translation != null
            ? await SearchTranslator.AskAsync(translation, AiPrompts.Verify(AiPrompts.Large), pair, AiPrompts.VerifySchema(AiPrompts.Large), ct)
            : await TextAsync(job, servers, AiSteps.Same,
                profile => (AiPrompts.Verify(profile), AiPrompts.VerifySchema(profile)), pair, ct);
        // A failed request or an unreadable answer counts as not equivalent.
        return answer != null && ReadEquivalence(answer);
    }

    internal static bool ReadEquivalence(string answer)
    {
        JsonObject? json = AiClient.JsonAnswer(answer);
        // A missing or unreadable equivalent flag counts as false.
        return json != null && Flag(json["equivalent"]).GetValueOrDefault();
    }

    /// <summary>
    /// English for language "en", German for any other value.
    /// </summary>
    private static string Derivation(string language, string question, bool answer) =>
        language == "en"
            ? "Derived from an earlier finding: \"" + question + "\" = " + (answer ? "yes" : "no")
            : "Abgeleitet aus früherer Erkenntnis: „" + question + "“ = " + (answer ? "Ja" : "Nein");

    private async Task<HashSet<long>> AnswersAsync(Job job, long finding, IReadOnlySet<long> allowed, CancellationToken ct)
    {
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
        // On a recheck only user answers are taken over; model and derived answers are asked again
        // and overwritten by StoreAsync.
        var stored = await db.AiFindingMediaItem.AsNoTracking()
            .Where(x => x.IdAiFinding == finding && (!job.Recheck || x.Source == "User"))
            .Select(x => new { x.IdMediaItem, x.Answer, x.Reason, x.Source, x.CheckedAt })
            .ToListAsync(ct);
        HashSet<long> answered = [];
        // Answers for pictures outside the allowed set are ignored.
        foreach (var answer in stored.Where(x => allowed.Contains(x.IdMediaItem)))
        {
            answered.Add(answer.IdMediaItem);
            // Known counts answers from before this job started that were not derived.
            if (answer.CheckedAt < job.Started && answer.Source != "Derived")
            {
                Interlocked.Increment(ref job.Known);
            }

            // TryAdd keeps a hit already present, such as one StoreAsync added while deriving, and
            // FirstHit is marked only for a newly added hit.
            if (answer.Answer && job.Matches.TryAdd(answer.IdMediaItem, new Hit(-1, answer.IdMediaItem, answer.Reason ?? "", answer.Source, answer.CheckedAt)))
            {
                job.Timings.FirstHit();
            }
        }

        return answered;
    }

    private async Task<List<long>> FactsAsync(Job job, IReadOnlyList<AiServer> servers, AiFinding finding, string check, List<long> open, IReadOnlyDictionary<long, int> rank, CancellationToken ct)
    {
        // Nothing to do when no picture is open, on a recheck, or when no server may derive facts.
        if (open.Count == 0 || job.Recheck || !job.DeriveFacts)
        {
            return open;
        }

        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
        // Stored picture descriptions and answers to other findings are the facts a text model
        // judges from.
        Dictionary<long, string> descriptions = await db.MediaItemDescription.AsNoTracking()
            .Where(x => x.IdTenant == job.Tenant && open.Contains(x.IdMediaItem))
            .ToDictionaryAsync(x => x.IdMediaItem, x => x.Description, ct);
        var rows = await db.AiFindingMediaItem.AsNoTracking()
            .Where(x => x.IdTenant == job.Tenant && open.Contains(x.IdMediaItem) && x.IdAiFinding != finding.Id)
            .Select(x => new { x.IdMediaItem, x.Finding.Question, x.Answer })
            .ToListAsync(ct);
        ILookup<long, string> facts = rows.ToLookup(x => x.IdMediaItem, x => x.Question + " " + (x.Answer ? "yes" : "no"));
        // Only pictures with at least one fact are sent; the rest go straight to the image check.
        List<long> known = open.Where(id => descriptions.ContainsKey(id) || facts[id].Any()).ToList();
        HashSet<long> remaining = open.ToHashSet();
        List<AiServer> deriving = servers.Where(x => AiPrompts.Find(x.Profile).DeriveFacts).ToList();
        // The smallest FactBatch among deriving servers, so any of them can take every batch.
        int size = deriving.Select(x => AiPrompts.Find(x.Profile).FactBatch).DefaultIfEmpty(FactBatch).Min();
        foreach (long[] batch in known.Chunk(size))
        {
            StringBuilder prompt = new StringBuilder("Check: ").Append(check).Append('\n');
            foreach (long id in batch)
            {
                prompt.Append("\nPhoto ").Append(id).Append(':');
                if (descriptions.TryGetValue(id, out string? description))
                {
                    prompt.Append("\n- Description: ").Append(description);
                }

                // At most 30 earlier answers per picture, each as the question followed by yes or
                // no.
                foreach (string fact in facts[id].Take(30))
                {
                    prompt.Append("\n- ").Append(fact);
                }
            }

            string? answer = await TextAsync(job, deriving, AiSteps.Facts,
                profile => (AiPrompts.Facts(profile, job.Language), AiPrompts.FactsSchema(profile)), prompt.ToString(), ct);
            if (answer == null)
            {
                // A batch no server answered leaves its pictures open for the image check.
                continue;
            }

            // ReadFacts ignores ids outside this batch, so a model cannot settle pictures it was
            // not asked about.
            foreach (KeyValuePair<long, (bool Answer, string Reason)> fact in ReadFacts(answer, batch.ToHashSet()))
            {
                // The counters and remaining are updated whatever StoreAsync returns.
                await StoreAsync(job, finding.Id, fact.Key, fact.Value.Answer, fact.Value.Reason, "Derived", servers[0].Model, rank[fact.Key], ct);
                Interlocked.Increment(ref job.Derived);
                // Counted as checked, so Checked still totals the open pictures once the image
                // loop ends.
                Interlocked.Increment(ref job.Checked);
                remaining.Remove(fact.Key);
            }
        }

        // Keeps the original queue order.
        return open.Where(remaining.Contains).ToList();
    }

    private async Task<bool> StoreAsync(Job job, long finding, long picture, bool answer, string reason, string source, string model, int rank, CancellationToken ct, bool onlyNew = false)
    {
        // Own context per call, because stores run concurrently from the parallel checks.
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
        IQueryable<AiFindingMediaItem> answers = db.AiFindingMediaItem
            .Where(x => x.IdAiFinding == finding && x.IdMediaItem == picture && x.IdTenant == job.Tenant);
        DateTime checkedAt = DateTime.UtcNow;
        string storedReason = reason.Length > 500 ? reason[..500] : reason;
        if (await answers.AnyAsync(ct))
        {
            // onlyNew returns false at once. Otherwise only non-user rows are updated; a user's
            // row matches nothing, the count is 0, and false leaves both the row and the hits
            // untouched.
            if (onlyNew || await answers.Where(row => row.Source != "User").ExecuteUpdateAsync(set => set
                    .SetProperty(row => row.Answer, answer)
                    .SetProperty(row => row.Reason, storedReason)
                    .SetProperty(row => row.Source, source)
                    .SetProperty(row => row.Model, model)
                    .SetProperty(row => row.IdUser, (long?)null)
                    .SetProperty(row => row.CheckedAt, checkedAt), ct) != 1)
            {
                return false;
            }
        }
        else
        {
            db.AiFindingMediaItem.Add(new AiFindingMediaItem
            {
                IdAiFinding = finding,
                IdMediaItem = picture,
                IdTenant = job.Tenant,
                Answer = answer,
                Reason = storedReason,
                Source = source,
                Model = model,
                CheckedAt = checkedAt
            });
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // A failed insert where a row now exists means a concurrent store got there first,
                // which counts as not stored; any other failure is rethrown.
                if (await answers.AnyAsync(ct))
                {
                    return false;
                }

                throw;
            }
        }

        // Hits follow the stored answer: yes sets the hit with its rank and the uncut reason, no
        // removes any earlier hit.
        if (answer)
        {
            job.Matches[picture] = new Hit(rank, picture, reason, source, checkedAt);
            job.Timings.FirstHit();
        }
        else
        {
            job.Matches.TryRemove(picture, out _);
        }

        return true;
    }

    private async Task DescribeAsync(long tenant, long picture, string description, string model, CancellationToken ct)
    {
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
        // One description per picture: an existing row is overwritten with the latest model's
        // text.
        MediaItemDescription row = await db.MediaItemDescription.SingleOrDefaultAsync(x => x.IdMediaItem == picture, ct)
            ?? db.MediaItemDescription.Add(new MediaItemDescription { IdMediaItem = picture, IdTenant = tenant }).Entity;
        row.Description = description;
        row.Model = model;
        row.CreationDate = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Time allowed for one image check request.
    /// </summary>
    private static readonly TimeSpan CheckLimit = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Time allowed for one text request.
    /// </summary>
    private static readonly TimeSpan TextLimit = TimeSpan.FromMinutes(1);

    /// <summary>
    /// State of one search, shared between the running task and Corrected; the request fields are
    /// read-only views.
    /// </summary>
    internal sealed class Job(AiSearchJob request)
    {
        public string Id
        {
            get => request.Id;
        }

        public long User
        {
            get => request.UserId;
        }

        public long Tenant
        {
            get => request.TenantId;
        }

        public string Query
        {
            get => request.Query;
        }

        public string Language
        {
            get => request.Language;
        }

        public bool Recheck
        {
            get => request.Recheck;
        }

        public DateTime Started
        {
            get => request.CreatedAt;
        }

        /// <summary>
        /// Set once at the start of RunAsync from the tenant's servers.
        /// </summary>
        public bool Derive;
        public bool DeriveFacts;
        public readonly AiSearchTimings Timings = new();
        /// <summary>
        /// Moves through Understanding, Candidates and Checking, and ends as Done, Failed or
        /// Cancelled.
        /// </summary>
        public volatile string State = "Understanding";
        public volatile string? Code;
        public volatile string? Description;
        public long? FindingId;
        /// <summary>
        /// Progress counters, changed with Interlocked because the parallel checks share them.
        /// </summary>
        public int Checked;
        public int Candidates;
        public int Known;
        public int Derived;
        public int Looked;
        public bool Gps;
        /// <summary>
        /// Current hits keyed by picture id; StoreAsync, AnswersAsync and Corrected keep it in step
        /// with the stored answers.
        /// </summary>
        public readonly ConcurrentDictionary<long, Hit> Matches = new();
    }

    /// <summary>
    /// Rank is the picture's queue position, or -1 for hits from the user, from stored answers and
    /// from rules derived from earlier findings.
    /// </summary>
    internal sealed record Hit(int Rank, long Id, string Reason, string Source, DateTime CheckedAt);
}
