/*
 * Ranks AI findings by a search score that halves every HalfLifeDays, grouping them first into
 * tiers (pinned, trending, starter, other) and then ordering by score, position and id. Record
 * adds one to the decayed score on each search and notes the time in a per-process map that Recent
 * reads. Starter questions come from an embedded JSON resource that is loaded once.
 * EnsureStartersAsync adds them to a tenant's findings, and Name uses them for localized display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Decayed plausibility score used by the AI finding screen. Hidden findings are left out of the ranking.
/// </summary>
internal static class AiFindingTrends
{
    public const int TopCount = 100;
    public const double HalfLifeDays = 30;
    public const int MinimumSearches = 2;
    public const string StarterModel = "Startliste";

    public static IReadOnlyList<Starter> Starters => List.Value;

    /// <summary>
    /// A score of 4 stamped 30 days ago reads 2, and 60 days ago reads 1. A ScoreAt in the future
    /// is clamped to no decay, and a null ScoreAt returns the raw score.
    /// </summary>
    public static double Current(AiFinding finding, DateTime now) =>
        finding.ScoreAt is { } at
            ? finding.Score * Math.Pow(0.5, Math.Max(0, (now - at).TotalDays) / HalfLifeDays)
            : finding.Score;

    public static void Record(AiFinding finding, DateTime now, string label)
    {
        // Findings with Id 0 are left out of LastSearched, so Recent never reports them.
        if (finding.Id != 0) LastSearched[finding.Id] = now;
        // The score decays to now before one is added, so Score and ScoreAt stay paired: a score
        // of 2 from 30 days ago becomes 1 + 1 = 2.
        finding.Score = Current(finding, now) + 1;
        finding.ScoreAt = now;
        finding.Searches++;
        // The label is set only while empty, trimmed and cut to at most 200 characters.
        if (string.IsNullOrWhiteSpace(finding.Label) && !string.IsNullOrWhiteSpace(label))
            finding.Label = label.Trim().Length > 200 ? label.Trim()[..200] : label.Trim();
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, DateTime> LastSearched = new();

    /// <summary>Searched within the last day (in this process).</summary>
    public static bool Recent(long finding, DateTime now) =>
        LastSearched.TryGetValue(finding, out var at) && now - at < TimeSpan.FromDays(1);

    private static int Tier(AiFinding finding, DateTime now)
    {
        if (finding.Pinned) return 3;
        // Trending needs at least MinimumSearches and a decayed score of at least 0.5, so a
        // finding searched only once never trends.
        if (finding.Searches >= MinimumSearches && Current(finding, now) >= 0.5) return 2;
        return finding.Starter ? 1 : 0;
    }

    public static string TierName(AiFinding finding, DateTime now) => Tier(finding, now) switch
    {
        3 => "Pinned",
        2 => "Trend",
        1 => "Starter",
        _ => "Other"
    };

    public static List<AiFinding> Ranked(IEnumerable<AiFinding> findings, DateTime now) => findings
        .Where(x => !x.Hidden)
        .OrderByDescending(x => Tier(x, now))
        .ThenByDescending(x => Math.Round(Current(x, now), 6))
        .ThenBy(x => x.Position ?? int.MaxValue)
        .ThenBy(x => x.Id)
        .ToList();

    public static List<AiFinding> Top(IEnumerable<AiFinding> findings, DateTime now) => Ranked(findings, now).Take(TopCount).ToList();

    public sealed record Starter(string Check, string De, string En);

    private static readonly Lazy<IReadOnlyList<Starter>> List = new(() =>
    {
        using var stream = typeof(AiFindingTrends).Assembly.GetManifestResourceStream("Ixvotix.Ai.StarterFindings.json")!;
        var items = JsonSerializer.Deserialize<List<JsonElement>>(stream)!;
        return items.Select(item => new Starter(item.GetProperty("check").GetString()!, item.GetProperty("de").GetString()!,
            item.GetProperty("en").GetString()!)).ToList();
    });
    private static readonly Lazy<Dictionary<string, Starter>> ByCheck = new(() => List.Value.ToDictionary(item => item.Check, StringComparer.OrdinalIgnoreCase));

    public static string Name(AiFinding finding, string language) => ByCheck.Value.TryGetValue(finding.Question, out var starter)
        ? language == "en" ? starter.En : starter.De
        : finding.Label ?? finding.Question;

    public static async Task EnsureStartersAsync(IxvotixDbContext db, long tenant, System.Threading.CancellationToken ct)
    {
        // Seeding stops if the tenant already has any starter.
        if (await db.AiFinding.AnyAsync(x => x.IdTenant == tenant && x.Starter, ct)) return;
        var items = await db.AiFinding.Where(x => x.IdTenant == tenant).ToListAsync(ct);
        // Questions are matched case-insensitively, and among duplicates only the first is used.
        var existing = items.GroupBy(x => x.Question, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        for (var i = 0; i < Starters.Count; i++)
        {
            var starter = Starters[i];
            // A question that matches a starter is flagged and takes the list index as its
            // Position rather than being added a second time.
            if (existing.TryGetValue(starter.Check, out var old)) { old.Starter = true; old.Position = i; }
            else db.AiFinding.Add(new AiFinding { IdTenant = tenant, Question = starter.Check, Model = StarterModel, CreationDate = now, LastUsed = now, Starter = true, Position = i });
        }
        await db.SaveChangesAsync(ct);
    }
}
