/*
 * Answers a free-text media search for one tenant by turning the description into vectors and
 * ranking stored vectors against them. The query is split into filter tokens and free text, names
 * are resolved, and the filters run in SQL to give the allowed ids and a page limit. Image and
 * description vectors are always ranked, and sound vectors too when the audio model is installed,
 * then the lists are fused into one ranking. A matched named finding reorders that ranking and
 * adds captions and origins. The requested slice is then turned into matches with scores and
 * coverage.
 */
using System.Security.Cryptography;

using Microsoft.EntityFrameworkCore;

using Ixvotix.Data;
using Ixvotix.Data.Models;

using Ixvotix.Frontend.Shared.Services;



namespace Ixvotix.Frontend.Web.Services;

internal sealed partial class TenantWorkspaceService
{
    /// <summary>
    /// Semantic search over a tenant's media items.
    /// </summary>
    public async Task<MediaItemSearchPage> SemanticSearchAsync(
        IxvotixDbContext db,
        long tenant,
        string text,
        bool gps,
        int skip,
        CancellationToken ct)
    {
        // Settings are loaded once and reused below to pick an optional translation service.
        Dictionary < string , string > settings = await SearchSettings.LoadAsync(db, ct).ConfigureAwait(false);
        if (!SearchSettings.IsOn(settings))
        {
            return new MediaItemSearchPage(
                "SemanticOff",
                gps,
                [],
                0,
                0,
                Mode: "Semantic");
        }

        (string filters, string free) = SplitQuery(text);
        (filters, free, _) = await ResolveNamesAsync(
                db,
                tenant,
                filters,
                free,
                ct)
            .ConfigureAwait(false);
        if (free.Length == 0)
        {
            // There is no description to find something by. Saying so beats sending a lone "*".
            return new MediaItemSearchPage(
                "SemanticNeedsText",
                gps,
                [],
                0,
                0,
                Mode: "Semantic");
        }

        IQueryable<MediaItem> query = db.MediaItem.AsNoTracking().Where(x => x.IdTenant == tenant);
        (query, int limit, string error) = ApplyFilters(
            db,
            query,
            filters,
            gps);
        if (error is not null)
        {
            // The GPS flag is reported as false for a "GpsDisabled" error and otherwise echoes the
            // request.
            return new MediaItemSearchPage(error, error != "GpsDisabled" && gps, [], 0, 0, Mode: "Semantic");
        }

        // This check comes after the filters, so a filter error is reported even when the text
        // model is missing.
        if (!semanticText.IsInstalled)
        {
            return new MediaItemSearchPage(
                "SemanticUnavailable",
                gps,
                [],
                0,
                0,
                Mode: "Semantic");
        }

        // This keeps the wording as typed, before any translation, for the finding match and the
        // trend record.
        string asked = free;
        TranslationService? translation = SearchSettings.Translation(settings);
        if (translation is not null)
        {
            string? english =
                await SearchTranslator.ToEnglishAsync(translation, free, ct).ConfigureAwait(false);
            // A failed translation degrades to the plain route, not to an error page.
            free = english ?? free;
        }

        // When a translation succeeded, this embeds the translated text rather than the typed one.
        float[] queryVector = await semanticText.EmbedAsync(free, ct)
                .ConfigureAwait(false);

        // The filters run in SQL, and the vectors below are scored against exactly those rows.
        HashSet<long>? allowed = filters.Length == 0
            ? null
            : (await query.Select(x => x.Id).ToListAsync(ct).ConfigureAwait(false)).ToHashSet();
        // These positions are filled in by the image and sound rankings (the description ranking
        // gets null) and are later passed to MatchesAsync.
        Dictionary<long, int> positions = new();

        SemanticIndex.Entry content = await semanticIndex.GetAsync(
                tenant,
                ct)
            .ConfigureAwait(false);
        // Passing float.MinValue means no similarity cutoff, so every allowed item with an image
        // vector is ranked.
        List<(long ItemId, float Cosine)> byImage = SemanticIndex.Rank(
            content,
            queryVector,
            allowed,
            positions,
            float.MinValue);
        SemanticIndex.Entry descriptions = await semanticIndex.GetDescriptionsAsync(
                tenant,
                ct)
            .ConfigureAwait(false);
        List<(long ItemId, float Cosine)> described = SemanticIndex.Rank(
            descriptions,
            queryVector,
            allowed,
            null,
            float.MinValue);
        List<(long ItemId, float Cosine)>? heard = null;
        // The sound search runs only if the audio model is installed and returns a vector for the
        // English form of the query text.
        if (clapText.IsInstalled && clapText.Embed(ClapText.English(free)) is { } queryAudio)
        {
            SemanticIndex.Entry sounds = await semanticIndex.GetSoundsAsync(tenant, ct)
                .ConfigureAwait(false);
            // Unlike the image ranking, sounds must reach SoundMinimum, and only the best 200 are
            // kept.
            heard =
            [
                .. SemanticIndex.Rank(sounds, queryAudio, allowed, positions, SoundMinimum).Take(200),
            ];
        }

        // The audio list is null when the audio search did not run.
        List<(long ItemId, float? Similarity)> ranked = SemanticKnowledge.Fuse(byImage, described, heard);

        // Named possessions are searched as names, on the wording as it was typed.
        List<AiFinding> findings = await db.AiFinding
            .AsNoTracking()
            .Where(x => x.IdTenant == tenant)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        (AiFinding Finding, string Name)? match = await SemanticKnowledge.MatchAsync(
                findings,
                asked,
                queryVector,
                name => semanticText.EmbedAsync(name, ct))
            .ConfigureAwait(false);
        Dictionary<long, string>? captions = null;
        Dictionary<long, (string Source, DateTime Checked)>? origins = null;
        if (match is { } matched)
        {
            Dictionary<long, SemanticKnowledge.Known> answers =
                await SemanticKnowledge.AnswersAsync(db, tenant, matched.Finding.Id, ct).ConfigureAwait(false);
            ranked = SemanticKnowledge.Apply(ranked, answers);
            // Every answer reorders the ranking, but only items whose answer is true get a caption
            // and an origin.
            List<KeyValuePair<long, SemanticKnowledge.Known>> known = [.. answers.Where(x => x.Value.Answer)];
            captions = known.ToDictionary(x => x.Key, x => matched.Name);
            origins = known.ToDictionary(x => x.Key, x => (x.Value.Source, x.Value.CheckedAt));
            // Recording only on the first page means that paging through the same results does not
            // count the encounter again.
            if (skip == 0)
            {
                // Only when somebody names the thing do we consider them encountered. This runs once per
                // search, not per candidate.
                AiFinding? stored = await db.AiFinding.FindAsync([matched.Finding.Id], ct).ConfigureAwait(false);
                // The findings list was loaded without tracking, so a tracked copy is fetched
                // here, which lets SaveChanges persist the change that Record makes.
                if (stored is not null)
                {
                    AiFindingTrends.Record(stored, DateTime.UtcNow, asked);
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
        }

        // A negative skip is treated as zero; with a skip of 40 and a limit of 20, fused items 41
        // to 60 are returned.
        IReadOnlyList<(long ItemId, float? Similarity)> page =
        [
            .. ranked.Skip(Math.Max(0, skip)).Take(limit),
        ];
        // Items without a similarity, such as items that come only from finding answers, get no
        // score entry.
        Dictionary<long, double> scores = page.Where(x => x.Similarity.HasValue)
            .ToDictionary(x => x.ItemId, x => (double)x.Similarity!.Value);

        IReadOnlyList<MediaItemMatch> matches = await MatchesAsync(
                db,
                tenant,
                [.. page.Select(x => x.ItemId)],
                gps,
                ct,
                captions,
                scores,
                origins,
                positions)
            .ConfigureAwait(false);
        // The total is the length of the whole fused ranking, not the size of this page.
        return new MediaItemSearchPage(
            "Ok",
            gps,
            matches,
            ranked.Count,
            limit,
            "Semantic",
            await CoverageAsync(db, tenant, ct).ConfigureAwait(false));
    }
}
