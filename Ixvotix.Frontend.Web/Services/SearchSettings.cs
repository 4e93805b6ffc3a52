/*
 * Reads and writes the system setting rows under the Semantic., Search. and Translation. prefixes
 * and turns their text values into typed settings. LoadAsync fetches them as a name-to-value
 * dictionary, which IsOn, Candidates and Translation then read; SetAsync only stages changes, and
 * the caller saves them.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>The search's rows of the system settings (<c>Semantic.*</c>, <c>Search.*</c>, <c>Translation.*</c>).</summary>
internal static class SearchSettings
{
    /// <summary>
    /// The AI search's candidate count: 60 when unset or not a number, otherwise clamped between 10
    /// and 500, so a stored "5" gives 10 and "900" gives 500.
    /// </summary>
    public const int DefaultCandidates = 60;
    public const int MinimumCandidates = 10;
    public const int MaximumCandidates = 500;

    /// <summary>
    /// A null value is read back as "", so callers can test for an empty string rather than for
    /// null.
    /// </summary>
    public static async Task<Dictionary<string, string>> LoadAsync(IxvotixDbContext db, CancellationToken ct) =>
        await db.SystemSetting.AsNoTracking()
            .Where(x => x.Name.StartsWith("Semantic.") || x.Name.StartsWith("Search.") || x.Name.StartsWith("Translation."))
            .ToDictionaryAsync(x => x.Name, x => x.Value ?? "", ct);

    /// <summary>Sets a row; the caller saves.</summary>
    public static async Task SetAsync(IxvotixDbContext db, string name, string? value, CancellationToken ct)
    {
        // The context's local rows are checked first, so setting one name twice before a save
        // changes the same row rather than adding a second one.
        var row = db.SystemSetting.Local.FirstOrDefault(x => x.Name == name)
            ?? await db.SystemSetting.FirstOrDefaultAsync(x => x.Name == name, ct)
            ?? db.SystemSetting.Add(new SystemSetting { Name = name }).Entity;
        row.Value = value;
    }

    /// <summary>
    /// The round-trip "O" form keeps the UTC kind, which Time restores with RoundtripKind.
    /// </summary>
    public static string Format(DateTime utc) => utc.ToString("O", CultureInfo.InvariantCulture);

    public static DateTime? Time(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;

    /// <summary>Semantic search is switched on.</summary>
    public static bool IsOn(IReadOnlyDictionary<string, string> settings) =>
        settings.GetValueOrDefault("Semantic.Enabled") == "1";

    /// <summary>How many pictures an AI search checks at most.</summary>
    public static int Candidates(IReadOnlyDictionary<string, string> settings) =>
        int.TryParse(settings.GetValueOrDefault("Search.MaxCandidates"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
            ? Math.Clamp(count, MinimumCandidates, MaximumCandidates)
            : DefaultCandidates;

    /// <summary>The translation service, when it is switched on and complete.</summary>
    public static TranslationService? Translation(IReadOnlyDictionary<string, string> settings)
    {
        var address = settings.GetValueOrDefault("Translation.Address")?.Trim();
        var model = settings.GetValueOrDefault("Translation.Model")?.Trim();
        // Translation counts as available only when it is enabled with "1" and both the trimmed
        // address and model are non-empty; an empty key is passed on as null.
        return settings.GetValueOrDefault("Translation.Enabled") == "1" && !string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(model)
            ? new TranslationService(address, model, settings.GetValueOrDefault("Translation.ApiKey") is { Length: > 0 } key ? key : null,
                settings.GetValueOrDefault("Translation.SendNames") == "1")
            : null;
    }
}
