using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// The visual rule editor's view of the rule catalogue: operator metadata, value kinds and the native
/// placeholders a mask may use.
/// </summary>
public static partial class RuleFormat
{
    /// <summary>
    /// Known document fields and the value kind a new criterion on them starts with.
    /// </summary>
    public static IReadOnlyList<RuleField> Fields { get; } =
    [
        new("MediaItem.Name", RuleValueKind.Text),
        new("MediaItem.CreationDate", RuleValueKind.Date),
        new("MediaItem.Latitude", RuleValueKind.Number),
        new("MediaItem.Longitude", RuleValueKind.Number),
        new("MediaItem.MediaType", RuleValueKind.Text),
        new("MediaItem.Duration", RuleValueKind.Number),
        new("MediaItem.HasAudio", RuleValueKind.Number),
        new("MEDIATYPE", RuleValueKind.Text),
        new("Event.Name", RuleValueKind.Text),
        new("Event.DisplayName", RuleValueKind.Text),
        new("Event.StartTime", RuleValueKind.Date),
        new("Event.EndTime", RuleValueKind.Date),
        new("Event.ID", RuleValueKind.Number),
        new("Persons.Name", RuleValueKind.Text),
        new("Persons.DisplayName", RuleValueKind.Text),
        new("Persons.ID", RuleValueKind.Number),
        new("Tags.Name", RuleValueKind.Text),
        new("Tags.ID", RuleValueKind.Number),
        new("Tags.Color", RuleValueKind.Text),
        new("Features.Orientation", RuleValueKind.Text),
        new("Features.FaceCount", RuleValueKind.Number),
        new("Features.Width", RuleValueKind.Number),
        new("Features.Height", RuleValueKind.Number),
        new("Features.Sharpness", RuleValueKind.Number),
        new("Features.Brightness", RuleValueKind.Number),
        new("Features.Contrast", RuleValueKind.Number),
        new("Features.Overexposed", RuleValueKind.Number),
        new("Features.Underexposed", RuleValueKind.Number),
        new("Features.ColorCast", RuleValueKind.Number),
        new("Features.Grayscale", RuleValueKind.Number),
        new("Features.Uniform", RuleValueKind.Number),
        new("Faces.EyesClosed", RuleValueKind.Number),
        new("Faces.Smiling", RuleValueKind.Number),
        new("Faces.LookingAway", RuleValueKind.Number),
        new("Faces.Cropped", RuleValueKind.Number),
        new("Faces.ID_Person", RuleValueKind.Number),
        new("Problems.Code", RuleValueKind.Text),
        new("Problems.Acknowledged", RuleValueKind.Number),
        new("Job.SubjectLocation", RuleValueKind.Text),
        new("ExecutionRequest.ExecutionType", RuleValueKind.Text),
        new("Execution.StartTime", RuleValueKind.Date),
        new("Config.ExtractGps", RuleValueKind.Number),
        new("ExecutionContext.Persons.Name", RuleValueKind.Text),
        new("ExecutionContext.Events.Name", RuleValueKind.Text),
        new("ExecutionContext.Tags.Name", RuleValueKind.Text)
    ];

    /// <summary>Filter operators the cloud evaluator accepts, in display order.</summary>
    public static IReadOnlyList<string> Operators { get; } =
        ["eq", "ne", "in", "contains", "contains_all", "exists", "gte", "lte"];

    /// <summary>The root objects a criterion field may start with.</summary>
    public static IReadOnlyList<string> Roots { get; } =
    [
        "MediaItem", "Event", "Persons", "Tags", "Features", "Faces", "Problems", "Job",
        "Execution", "ExecutionRequest", "Config", "ExecutionContext",
        "YEAR", "DATE",
        "extension", "MEDIATYPE"
    ];

    /// <summary>
    /// Fields that exist on the unflattened document but are dropped before a cloud rule evaluates:
    /// listed here so the visual editor rejects the same names the server rejects.
    /// </summary>
    private static readonly Dictionary<string, string[]> PrivateFields = new(StringComparer.Ordinal)
    {
        ["Persons"] = ["FaceVector"],
        ["MediaItem"] = ["ContentHash"],
        ["Features"] = ["Thumbnail"],
        ["Job"] = ["SourceConfig", "SourceIdentity", "UndoState", "FaceVector"],
        ["Execution"] = ["OwnerToken", "RuleSnapshot"]
    };

    /// <summary>Placeholders the native tokenizer resolves, offered as autocomplete.</summary>
    public static IReadOnlyList<string> Placeholders { get; } =
    [
        "${YEAR}", "${DATE}", "${MediaItem.Name}", "${extension}", "${MediaItem.CreationDate:%Y-%m}",
        "${Event.Name}", "${Event.DisplayName}", "${Event.StartTime:%Y-%m-%d}", "${Persons.Name}",
        "${Tags.Name}", "${Features.Orientation}", "${MEDIATYPE}"
    ];

    /// <summary>Sample values for the path preview; chosen to exercise lists and dates at once.</summary>
    private static readonly Dictionary<string, object> Samples = new(StringComparer.Ordinal)
    {
        ["YEAR"] = "2026",
        ["DATE"] = "2026-07-14",
        ["extension"] = ".jpg",
        ["MediaItem.Name"] = "IMG_0815",
        ["MediaItem.CreationDate"] = new DateTime(2026, 7, 14, 10, 30, 0),
        ["Event.Name"] = "Italien",
        ["Event.DisplayName"] = "Sommerurlaub Italien",
        ["Event.StartTime"] = new DateTime(2026, 7, 10),
        ["Event.EndTime"] = new DateTime(2026, 7, 24),
        ["Persons.Name"] = new[] { "Anna", "Bob" },
        ["Persons.DisplayName"] = new[] { "Anna", "Bob" },
        ["Tags.Name"] = new[] { "Familie" },
        ["Features.Orientation"] = "Landscape",
        ["Features.FaceCount"] = "2",
        ["Problems.Code"] = new[] { "Blurry" },
        ["MEDIATYPE"] = "Fotos",
        ["MediaItem.MediaType"] = "Image",
        ["MediaItem.Duration"] = "0"
    };

    /// <summary>The value kind a criterion starts with: a list for in/contains_all, a flag for exists, else the field's kind.</summary>
    public static RuleValueKind SuggestedKind(string field, string op)
    {
        // List and flag operators override the field's own kind, so "in" on MediaItem.CreationDate
        // still starts as a list.
        if (op is "in" or "contains_all") return RuleValueKind.List;
        if (op == "exists") return RuleValueKind.Boolean;
        // A field outside the catalogue starts as Text rather than failing; CheckField reports it
        // later.
        return Fields.FirstOrDefault(f => f.Path == field)?.Kind ?? RuleValueKind.Text;
    }

    /// <summary>Reads the rules JSON (an array or an object with a Rules array) into drafts; malformed input yields null and a problem id.</summary>
    public static List<RuleDraft>? Parse(string json, out string? problem)
    {
        problem = null;
        // Blank input is an empty rule set, not a problem.
        if (string.IsNullOrWhiteSpace(json)) return [];
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { problem = "JsonInvalid"; return null; }
        // An object is read only through its Rules array; an object whose Rules is missing or not
        // an array ends up as RulesList.
        var array = (root as JsonObject)?["Rules"] as JsonArray ?? root as JsonArray;
        if (array is null) { problem = "RulesList"; return null; }

        List<RuleDraft> rules = [];
        foreach (var node in array)
        {
            // One malformed rule aborts the whole parse, so a partial list is never returned.
            if (node is not JsonObject obj) { problem = "RuleObject"; return null; }
            // A missing or non-string Name or PathMask becomes "", which Validate then reports as
            // NameRequired or MaskRequired.
            RuleDraft draft = new() { Name = Text(obj["Name"]) ?? "", PathMask = Text(obj["PathMask"]) ?? "" };
            if (obj["Criteria"] is JsonArray criteria)
            {
                foreach (var item in criteria)
                {
                    if (item is not JsonObject c) { problem = "CriterionObject"; return null; }
                    // An absent Operator defaults to "eq"; an absent Value and a JSON null both
                    // arrive here as a null node.
                    draft.Criteria.Add(FromValue(Text(c["Field"]) ?? "", Text(c["Operator"]) ?? "eq", c.TryGetPropertyValue("Value", out var value) ? value : null));
                }
            }
            else if (obj["Criteria"] != null)
            {
                // Criteria may be absent, but if present it must be an array.
                problem = "CriteriaList";
                return null;
            }
            rules.Add(draft);
        }
        return rules;
    }

    /// <summary>
    /// Only JSON strings count; a number or boolean in a text slot reads as null, not as its
    /// digits.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    private static CriterionDraft FromValue(string field, string op, JsonNode? value)
    {
        CriterionDraft criterion = new() { Field = field, Operator = op };
        switch (value?.GetValueKind())
        {
            case null or JsonValueKind.Null:
                criterion.Kind = RuleValueKind.None;
                break;
            case JsonValueKind.String:
                criterion.Text = value.GetValue<string>();
                // A string matching IsoDate becomes a Date, so "2026-07-14" is Date while
                // "2026-7-14" stays Text.
                criterion.Kind = IsoDate().IsMatch(criterion.Text) ? RuleValueKind.Date : RuleValueKind.Text;
                break;
            case JsonValueKind.Number:
                criterion.Kind = RuleValueKind.Number;
                // The number keeps its JSON text; Number reparses it when saving.
                criterion.Text = value.ToJsonString();
                break;
            case JsonValueKind.True or JsonValueKind.False:
                criterion.Kind = RuleValueKind.Boolean;
                criterion.Flag = value.GetValue<bool>();
                break;
            // An empty array also lands here, since All and the distinct-kind count of zero both
            // hold.
            case JsonValueKind.Array when value is JsonArray items && items.All(x => x is JsonValue v && (v.GetValueKind() is JsonValueKind.String or JsonValueKind.Number))
                && items.Select(x => x!.GetValueKind()).Distinct().Count() <= 1:
                // A mixed array keeps its structure: coercing it to one side would invent decimals or strip
                // string quotes and store a different block than the one that was read.
                criterion.Kind = RuleValueKind.List;
                // An empty list counts as a text list.
                criterion.NumericItems = items.Count > 0 && items[0]!.GetValueKind() == JsonValueKind.Number;
                // Strings are held unquoted and numbers as their JSON text, so ["a","b"] becomes
                // items a and b.
                criterion.Items = items.Select(x => x!.GetValueKind() == JsonValueKind.String ? x.GetValue<string>() : x.ToJsonString()).ToList();
                break;
            default:
                // Structured or mixed values are carried untouched: the node is stored and written back verbatim,
                // so saving an un-edited rule does not corrupt it.
                criterion.Kind = RuleValueKind.Json;
                // The null-forgiving operator holds because the null case is handled above.
                criterion.Text = value!.ToJsonString();
                break;
        }
        return criterion;
    }

    /// <summary>Converts a draft value into its stored node; an unparseable value becomes a problem.</summary>
    public static JsonNode? ToValue(CriterionDraft criterion, out string? problem)
    {
        problem = null;
        switch (criterion.Kind)
        {
            case RuleValueKind.None:
                return null;
            case RuleValueKind.Text:
                // Text is stored untrimmed, unlike Date and Number.
                return JsonValue.Create(criterion.Text);
            case RuleValueKind.Date:
                // The trimmed text is still returned with the problem, so the entered value is
                // kept.
                if (!IsoDate().IsMatch(criterion.Text.Trim())) problem = "DateInvalid";
                return JsonValue.Create(criterion.Text.Trim());
            case RuleValueKind.Number:
                return Number(criterion.Text, ref problem);
            case RuleValueKind.Boolean:
                return JsonValue.Create(criterion.Flag);
            case RuleValueKind.List:
                JsonArray array = [];
                // Blank items are dropped; a bad item in a numeric list adds a null entry and sets
                // NumberInvalid.
                foreach (var item in criterion.Items.Where(x => x.Trim().Length > 0))
                    array.Add(criterion.NumericItems ? Number(item, ref problem) : JsonValue.Create(item));
                return array;
            default:
                try
                {
                    // Empty text throws and reports JsonValueInvalid; the text "null" yields a
                    // null node with no problem.
                    return JsonNode.Parse(criterion.Text);
                }
                catch (JsonException) { problem = "JsonValueInvalid"; return null; }
        }
    }

    /// <summary>Long when the text is integral so rule thresholds stay exact, Double otherwise, never both.</summary>
    private static JsonNode? Number(string text, ref string? problem)
    {
        // A decimal comma is accepted: "1,5" becomes 1.5.
        text = text.Trim().Replace(',', '.');
        // "42" is stored as long 42, while "42.0" falls through to a double.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer)) return integer;
        // Non-finite results are rejected because JSON has no literal for them.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && double.IsFinite(real)) return real;
        problem = "NumberInvalid";
        return null;
    }

    /// <summary>Serializes the drafts: ordered keys, indentation, stored as typed.</summary>
    public static string Serialize(IReadOnlyList<RuleDraft> rules)
    {
        JsonArray root = [];
        foreach (var rule in rules)
        {
            JsonArray criteria = [];
            foreach (var criterion in rule.Criteria)
            {
                JsonObject item = new() { ["Field"] = criterion.Field.Trim(), ["Operator"] = criterion.Operator };
                // A None criterion omits the Value key, which Parse reads back as None.
                if (criterion.Kind != RuleValueKind.None) item["Value"] = ToValue(criterion, out _);
                criteria.Add(item);
            }
            // Keys are written in this fixed order: Name, Criteria, PathMask.
            root.Add(new JsonObject { ["Name"] = rule.Name.Trim(), ["Criteria"] = criteria, ["PathMask"] = rule.PathMask.Trim() });
        }
        // Output is always the object form with Rules, even when the input was a bare array; Parse
        // accepts both.
        return new JsonObject { ["Rules"] = root }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Problems keyed by message-catalog id; the UI translates them. Mask placeholders are checked with the
    /// same rules as plain criterion fields, so ${Location.City} or ${Persons.FaceVector} never leave the
    /// editor as a path that would quietly render something else at sorting time.
    /// </summary>
    public static IReadOnlyList<RuleProblem> Validate(IReadOnlyList<RuleDraft> rules)
    {
        List<RuleProblem> problems = [];
        for (var index = 0; index < rules.Count; index++)
        {
            RuleDraft rule = rules[index];
            if (rule.Name.Trim().Length == 0) problems.Add(new(index, null, "NameRequired", null, false));
            // A blank mask skips CheckMask, so it reports only MaskRequired.
            if (rule.PathMask.Trim().Length == 0)
                problems.Add(new(index, null, "MaskRequired", null, false));
            else
                problems.AddRange(CheckMask(rule.PathMask.Trim()).Select(x => new RuleProblem(index, null, x.Key, x.Argument, false)));

            for (var c = 0; c < rule.Criteria.Count; c++)
            {
                CriterionDraft criterion = rule.Criteria[c];
                var field = CheckField(criterion.Field.Trim());
                if (field is not null) problems.Add(new(index, c, field.Value.Key, field.Value.Argument, false));
                // An unknown operator skips the kind checks; a Json value is accepted for list
                // operators only when it parses to an array.
                if (!Operators.Contains(criterion.Operator))
                    problems.Add(new(index, c, "OperatorUnknown", criterion.Operator, false));
                else if ((criterion.Operator is "in" or "contains_all") && criterion.Kind != RuleValueKind.List &&
                         !(criterion.Kind == RuleValueKind.Json && ToValue(criterion, out _) is JsonArray))
                    problems.Add(new(index, c, "ListRequired", null, false));
                else if (criterion.Operator == "exists" && criterion.Kind is not (RuleValueKind.None or RuleValueKind.Boolean))
                    problems.Add(new(index, c, "BooleanRequired", null, false));

                // The value is checked whatever the operator outcome, so one criterion can report
                // several problems.
                ToValue(criterion, out var valueProblem);
                if (valueProblem is not null) problems.Add(new(index, c, valueProblem, null, false));
            }
            // A rule without criteria is reported only when another rule follows it, and it is the
            // only problem built with the final flag set.
            if (rule.Criteria.Count == 0 && index < rules.Count - 1)
                problems.Add(new(index, null, "CatchAllNotLast", null, true));
        }
        return problems;
    }

    /// <summary>
    /// Checks a field path: no empty or underscore-led segment, a known root, no private member.
    /// Returns the catalogue message-id and its argument, or null when valid.
    /// </summary>
    private static (string Key, string Argument)? CheckField(string field)
    {
        // The null argument is never read by CheckMask, which remaps FieldRequired and substitutes
        // the field.
        if (field.Length == 0) return ("FieldRequired", null!);
        string[] parts = field.Split('.');
        // "MediaItem..Name" or "Tags._x" are rejected before the root lookup.
        if (parts.Any(x => x.Length == 0 || x.StartsWith('_')))
            return ("FieldInvalid", field);
        // The root lookup is case-sensitive, so "Location.City" gives UnknownRoot with "Location".
        if (!Roots.Contains(parts[0])) return ("UnknownRoot", parts[0]);
        // Only the second segment is compared, so "Persons.FaceVector.X" is private too.
        if (parts.Length > 1 && PrivateFields.TryGetValue(parts[0], out var members) && members.Contains(parts[1]))
            return ("PrivateField", field);
        return null;
    }

    /// <summary>Every ${placeholder} of a mask plus the leftover literal text, each critique carrying its catalogue id.</summary>
    private static IEnumerable<(string Key, string Argument)> CheckMask(string mask)
    {
        foreach (Match match in Placeholder().Matches(mask))
        {
            // The format after the first colon is dropped: "Event.StartTime:%Y-%m-%d" checks
            // "Event.StartTime".
            string field = match.Groups[1].Value.Split(':', 2)[0];
            // "${:%Y}" yields an empty field, reported as FieldInvalid rather than FieldRequired.
            if (CheckField(field) is { } bad) yield return (bad.Key == "FieldRequired" ? "FieldInvalid" : bad.Key, bad.Argument ?? field);
        }
        // Each placeholder becomes "x" so the path checks see a plain segment:
        // "${YEAR}/${Event.Name}" becomes "x/x".
        string literal = Placeholder().Replace(mask, "x");
        // Any "${" left over was not closed, as in "${YEAR" or "${a{b}".
        if (literal.Contains("${", StringComparison.Ordinal))
        {
            yield return ("MaskUnclosed", null!);
            yield break;
        }
        // Both separators are treated alike, so "a\..\b" is caught as ".." too.
        literal = literal.Replace('\\', '/');
        // "C:foo" counts as absolute even without a slash after the drive.
        if (literal.StartsWith('/') || DrivePrefix().IsMatch(literal))
        {
            yield return ("MaskAbsolute", null!);
            yield break;
        }
        // Only the first bad segment is reported; a trailing or doubled slash yields an empty
        // segment.
        foreach (string part in literal.Split('/'))
        {
            // Trailing spaces or dots and device names with any extension, such as "con.txt", are
            // rejected.
            if (part is "" or "." or ".." || InvalidCharacters().IsMatch(part) || part.EndsWith(' ') || part.EndsWith('.') || ReservedName().IsMatch(part))
            {
                yield return ("MaskInvalidPart", part);
                break;
            }
        }
    }

    /// <summary>Rendered path for a sample item: placeholders substituted, formats honoured; null while the mask is invalid.</summary>
    public static string? Preview(string mask)
    {
        // Any mask problem, even one only in the literal text, suppresses the preview.
        if (CheckMask(mask.Trim()).Any()) return null;
        return Placeholder().Replace(mask.Trim(), match =>
        {
            string[] parts = match.Groups[1].Value.Split(':', 2);
            // A field without a sample renders as ‹field› rather than failing.
            if (!Samples.TryGetValue(parts[0], out var raw)) return "‹" + parts[0] + "›";
            // A date without a format renders as yyyy-MM-dd; a format on a non-date sample is
            // ignored.
            if (raw is DateTime date) return parts.Length == 2 ? Strftime(date, parts[1]) : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Lists join with "_": ${Persons.Name} renders "Anna_Bob".
            return raw is string[] list ? string.Join("_", list) : (string)raw;
        }).Replace('\\', '/');
    }

    /// <summary>
    /// Only the listed tokens are replaced, "%%" gives "%" and others such as "%j" stay literal;
    /// "%Y-%m" on the sample CreationDate gives "2026-07".
    /// </summary>
    private static string Strftime(DateTime value, string format) =>
        Regex.Replace(format, "%[YmdHMSyBb%]", match => match.Value switch
        {
            "%Y" => value.ToString("yyyy", CultureInfo.InvariantCulture),
            "%y" => value.ToString("yy", CultureInfo.InvariantCulture),
            "%m" => value.ToString("MM", CultureInfo.InvariantCulture),
            "%d" => value.ToString("dd", CultureInfo.InvariantCulture),
            "%H" => value.ToString("HH", CultureInfo.InvariantCulture),
            "%M" => value.ToString("mm", CultureInfo.InvariantCulture),
            "%S" => value.ToString("ss", CultureInfo.InvariantCulture),
            "%B" => value.ToString("MMMM", CultureInfo.InvariantCulture),
            "%b" => value.ToString("MMM", CultureInfo.InvariantCulture),
            _ => "%"
        });

    /// <summary>
    /// Braces inside a placeholder stop a match, so nested placeholders are never matched.
    /// </summary>
    [GeneratedRegex(@"\$\{([^{}]+)\}")] private static partial Regex Placeholder();
    /// <summary>
    /// A time part is optional but a zone suffix is not allowed: "2026-07-14T10:30Z" fails.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?$")] private static partial Regex IsoDate();
    /// <summary>Drive root: escapes the target folder even when it is not preceded by a slash.</summary>
    [GeneratedRegex(@"^[A-Za-z]:")] private static partial Regex DrivePrefix();
    /// <summary>
    /// The colon is included, so "a:b" fails here as well as a drive prefix failing above.
    /// </summary>
    [GeneratedRegex(@"[<>:""|?*\x00-\x1f]")] private static partial Regex InvalidCharacters();
    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();
}
