/*
 * Turns an engine message stored as JSON into display text, or returns the caller's fallback when
 * the data is blank, not valid JSON, or not an object with a string "t". The "t" text is used as a
 * key into an embedded English table when the language starts with "en". Then {name} placeholders
 * are filled from the "a" object, and nested messages are rendered the same way. RenderLog puts a
 * bracketed, localized level from "l" in front of the rendered text.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Language-neutral engine messages render through fixed, reviewed translations. Technical
/// values, file names, rule names, URLs and other user content stay as placeholders.
/// </summary>
public static partial class EngineText
{
    /// <summary>
    /// Built once, on first use. If the resource is missing, the table is empty, so every "t" text
    /// shows as it is.
    /// </summary>
    private static readonly Lazy<System.Collections.Frozen.FrozenDictionary<string, string>> English
        = new(() => Load("Ixvotix.EngineText.en.json"));

    /// <summary>Renders one structured text or the fallback historical/plain-language text.</summary>
    public static string Render(string fallback, string data, string language)
    {
        var message = Parse(data);
        return message is null ? fallback : Render(message.Value, language);
    }

    /// <summary>Adds a localized log-level prefix to a rare engine-authored log message.</summary>
    public static string RenderLog(string fallback, string data, Appearance look)
    {
        var message = Parse(data);
        if (message is null)
        {
            return fallback;
        }
        var text = Render(message.Value, look.Language);
        // When Appearance.Text has no entry for the level, the raw level string is shown, e.g.
        // "[Warning] text".
        return message.Value.TryGetProperty("l", out var level) && level.ValueKind == JsonValueKind.String
            ? $"[{look.Text("LogLevel_" + level.GetString()) ?? level.GetString()}] {text}"
            : text;
    }

    private static JsonElement? Parse(string data)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(data);
            // Clone is needed because the document is disposed when this block ends, and the
            // returned element must outlive it.
            var root = document.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("t", out var type)
                && type.ValueKind == JsonValueKind.String ? root : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Render(JsonElement message, string language)
    {
        var text = message.GetProperty("t").GetString() ?? "";
        // "en-GB" or "EN" get the translation. Any other language, or a key absent from the table,
        // shows the "t" text itself.
        var translated = language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            && English.Value.TryGetValue(text, out var english) ? english : text;
        if (!message.TryGetProperty("a", out var args) || args.ValueKind != JsonValueKind.Object)
        {
            return translated;
        }
        // Names not found in "a" stay as written. For example, "Copied {file} to {dir}" with a =
        // {"file":"x.jpg"} gives "Copied x.jpg to {dir}".
        return Placeholder().Replace(translated, match => args.TryGetProperty(match.Groups[1].Value, out var value)
            ? Value(value, language) : match.Value);
    }

    /// <summary>
    /// Numbers, booleans and arrays are shown as their raw JSON, so 3 becomes "3" and true becomes
    /// "true".
    /// </summary>
    private static string Value(JsonElement value, string language) => value.ValueKind switch
    {
        JsonValueKind.Object when value.TryGetProperty("t", out _) => Render(value, language),
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Null => "",
        _ => value.GetRawText()
    };

    private static System.Collections.Frozen.FrozenDictionary<string, string> Load(string name)
    {
        using var stream = typeof(EngineText).Assembly.GetManifestResourceStream(name);
        // Keys are compared ordinally, so a translation must match the "t" text exactly, including
        // case.
        return stream is null ? System.Collections.Frozen.FrozenDictionary<string, string>.Empty
            : (JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [])
            .ToFrozenDictionary(StringComparer.Ordinal);
    }

    [GeneratedRegex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}")]
    private static partial Regex Placeholder();
}
