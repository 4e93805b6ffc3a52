using System.Globalization;
using System.Resources;
using System.Text.Json.Serialization;
namespace Ixvotix.Frontend.Shared.Services;
/// <summary>The frontend's editable translation settings.</summary>
/// <param name="Enabled">Translation is on.</param>
/// <param name="Address">OpenAI-compatible endpoint, e.g. "https://api.groq.com/openai/v1".</param>
/// <param name="Model">e.g. "llama-3.1-8b-instant".</param>
/// <param name="ApiKey">The key as typed for this send.</param>
/// <param name="HasKey">A key is stored.</param>
/// <param name="SendNames">Names may be sent to the translation service.</param>
public record TranslationSettings(bool Enabled, string Address, string Model,
    string ApiKey, bool HasKey, bool SendNames);
/// <summary>The local semantic switch.</summary>
/// <param name="Enabled">Semantic batch on this PC.</param>
public record SemanticSwitch(bool Enabled);

/// <summary>
/// The user-facing wording of a folder-name reason.
/// A reason is a code, optionally followed by '|' and a detail.
/// </summary>
public static class SearchTexts
{
    /// <summary>The sentence for a local semantic reason (code|files).</summary>
    public static string SemanticReason(Appearance look, string reason)
        => Render(look, "SemanticReason_", reason);

    /// <summary>The sentence for a translated reason (code|detail).</summary>
    public static string ServerReason(Appearance look, string reason)
        => Render(look, "AiServerReason_", reason);

    private static string Render(Appearance look, string prefix, string reason)
    {
        if (string.IsNullOrEmpty(reason)) return "";
        // A null or empty reason shows nothing instead of falling back to the raw reason.
        string[] parts = reason.Split('|', 2);
        string detail = parts.Length > 1 ? parts[1] : "";
        string? format = look.Text(prefix + parts[0]);
        // For an unknown code, the raw reason is shown with each '|' turned into a space, so
        // "x|a|b" reads "x a b".
        return format is null ? reason.Replace('|', ' ')
            : string.Format(look.Culture, format, detail);
    }
}

/// <summary>
/// Theme and language, remembered for the next start.
/// </summary>
public sealed class Appearance
{
    private static readonly ResourceManager Strings = new(
        "Ixvotix.Frontend.Shared.Resources.Strings",
        typeof(Appearance).Assembly);

    /// <summary>The visual skins, in the order the names appear in.</summary>
    public static IReadOnlyList<string> Themes { get; } = Array.AsReadOnly(new[]
    {
        "joy", "friendly", "modern", "girly", "matrix", "family", "leisure", "football", "beer"
    });

    /// <summary>The selected theme.</summary>
    public string Theme { get; private set; } = "modern";

    /// <summary>The selected language.</summary>
    public string Language => Culture.Name;

    /// <summary>The culture used by translations and formats.</summary>
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("de");

    /// <summary>The translation for <paramref name="key"/>, or the key when unknown.</summary>
    public string this[string key] => Strings.GetString(key, Culture) ?? key;

    /// <summary>Like the indexer, but null when <paramref name="key"/> is unknown — for
    /// strings supplied by the server, which may name individual keys.</summary>
    public string? Text(string key) => Strings.GetString(key, Culture);

    /// <summary>The server-supplied timestamps in the effective local time.</summary>
    public LocalClock Clock { get; } = new();

    /// <summary>Raised after a change; the flag tells whether to save the preferences.</summary>
    public event Action<bool>? Changed;

    /// <summary>Applies and optionally announces a remembered choice.</summary>
    public void Apply(string? theme, string? language, bool persist = true)
    {
        // An unknown or missing theme resets to "modern", while a blank language keeps the current
        // culture.
        Theme = theme is not null && Themes.Contains(theme) ? theme : "modern";
        if (!string.IsNullOrWhiteSpace(language))
            Culture = CultureInfo.GetCultureInfo(Supported(language));
        // This is raised even when neither theme nor culture actually changed.
        Changed?.Invoke(persist);
    }

    /// <summary>German for a German tag, English for anything else.</summary>
    public static string Supported(string language)
        => language.Trim().Split('-', 2)[0].Equals("de", StringComparison.OrdinalIgnoreCase)
            ? "de" : "en";

    /// <summary>Extracts the browser's highest-weighted supported language.</summary>
    public static string FromAcceptLanguage(string? header)
    {
        // Only a blank header defaults to German. A header naming no supported language falls to
        // English at the end.
        if (string.IsNullOrWhiteSpace(header)) return "de";
        var entries = header.Split(',', StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries)
            .Select((entry, index) =>
            {
                // The first part is the language tag. The parts after ';' are parameters.
                string[] parts = entry.Split(';', StringSplitOptions.TrimEntries);
                double weight = 1;
                // An entry without a parseable q keeps weight 1, and the last valid q wins.
                // Entries with q=0 are dropped below.
                foreach (string parameter in parts.Skip(1))
                    if (parameter.StartsWith("q=", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(parameter[2..], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double value))
                        weight = value;
                // The index keeps header order among equal weights.
                return (parts[0], weight, index);
            })
            .Where(entry => entry.weight > 0 && entry.Item1.Length > 0 && entry.Item1 != "*")
            .OrderByDescending(entry => entry.weight)
            .ThenBy(entry => entry.index);
        // The highest-ranked entry whose primary subtag is de or en wins. For example, "fr-CH,
        // en;q=0.8, de;q=0.9" yields "de".
        foreach ((string language, _, _) in entries)
        {
            string primary = language.Split('-', 2)[0];
            if (primary.Equals("de", StringComparison.OrdinalIgnoreCase) ||
                primary.Equals("en", StringComparison.OrdinalIgnoreCase))
                return primary.ToLowerInvariant();
        }
        return "en";
    }

    /// <summary>Formats a localized string with current culture placeholders.</summary>
    public string Format(string key, params object?[] values)
        => string.Format(Culture, this[key], values);

    /// <summary>The fixed local timestamp form.</summary>
    public string Time(DateTime utc) => Clock.Format(utc, Culture);

    /// <summary>The fixed local timestamp form, or an en-dash when absent.</summary>
    public string Time(DateTime? utc) => Clock.Format(utc, Culture, "–");

    /// <summary>Switches the clock's time zone and announces a real change.</summary>
    public void UseTimeZone(string name)
    {
        string before = Clock.Zone.Id;
        // A switch that leaves the zone id unchanged is not announced. A real one passes false, so
        // the preferences are not saved for it.
        if (Clock.Use(name) && Clock.Zone.Id != before) Changed?.Invoke(false);
    }
}
