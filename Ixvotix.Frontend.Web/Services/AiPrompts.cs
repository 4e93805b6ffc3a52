/*
 * Builds the instruction prompts and matching JSON response schemas that a model uses for photo
 * search, and picks a per-model profile that adjusts them. Suggest maps a model name to a profile
 * id, and Find turns that id back into a profile; an unknown id falls back to General. Each prompt
 * method has a schema method with the same fields in the same order. Answer and Schema both put a
 * "reasoning" field first when profile.Reasoning is set, so the prompt and its schema agree.
 * profile.Examples decides whether Relate and Facts include worked examples, and Relate's derive
 * flag switches between asking for implications and asking for an empty checks list.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Everything the model talks - prompts, schemas, sampling settings - in one place.</summary>
internal static class AiPrompts
{
    /// <summary>
    /// General is the fallback for both Find and Suggest, so it must stay in All for its id to
    /// resolve.
    /// </summary>
    public static readonly AiProfile General = new("General", false, false, true, true, false, 10, null, false, AiSteps.None);
    /// <summary>
    /// Suggest returns this profile's id for names that look like large models, so it is kept as a
    /// field as well as listed in All.
    /// </summary>
    public static readonly AiProfile Large = new("Large", true, false, false, true, true, 30, AiSampling.Thinking, true, AiSteps.None);
    /// <summary>
    /// Find returns the first profile whose Id matches, so ids must stay distinct. The literal ids
    /// here must also match the strings that Suggest returns.
    /// </summary>
    public static readonly IReadOnlyList<AiProfile> All = new[]
    {
        new AiProfile("Qwen3VL", false, false, true, true, false, 10, null, false, AiSteps.None),
        new AiProfile("Qwen3VLThinking", true, false, true, true, true, 5, AiSampling.Thinking, false, AiSteps.Understand),
        new AiProfile("Gemma3", false, true, true, true, false, 10, null, false, AiSteps.None),
        new AiProfile("MistralSmall", false, false, true, true, true, 10, null, false, AiSteps.None),
        Large,
        General
    };

    /// <summary>
    /// The Id comparison is exact and case-sensitive, so Find("gemma3") or a null id gives General
    /// rather than Gemma3.
    /// </summary>
    public static AiProfile Find(string id) => All.FirstOrDefault(profile => profile.Id == id) ?? General;

    /// <summary>
    /// The tests run in order and the first hit wins. A large Qwen3-VL name therefore gets Large,
    /// not a Qwen profile.
    /// </summary>
    public static string Suggest(string model)
    {
        // A null name becomes an empty string, which matches no test and so yields General's id.
        var lower = (model ?? "").ToLowerInvariant();
        // Matches a parameter size such as 70b at the start or after a non-digit. For example,
        // "llama3.1:70b" matches because of the ':' before 70, while "x170b" does not because a
        // digit precedes 70. Names containing "gpt-oss", "maverick", "scout" or "-large" also
        // match.
        if (Regex.IsMatch(lower, @"(^|[^\d])(70|72|90|110|120|123|235|405)b|gpt-oss|maverick|scout|-large"))
            return Large.Id;
        // For example, "qwen3-vl:8b-thinking" gives Qwen3VLThinking, and "qwen3-vl:8b" gives
        // Qwen3VL.
        if (lower.Contains("qwen3-vl") || lower.Contains("qwen3vl"))
            return lower.Contains("thinking") ? "Qwen3VLThinking" : "Qwen3VL";
        // Qwen2.5-VL names reuse the Qwen3VL profile; no Qwen2.5 profile exists in All.
        if (lower.Contains("qwen2.5vl") || lower.Contains("qwen2.5-vl"))
            return "Qwen3VL";
        // Gemma 3 names with or without the hyphen map to the Gemma3 profile.
        if (lower.Contains("gemma3") || lower.Contains("gemma-3"))
            return "Gemma3";
        // Mistral Small names written with a hyphen or an underscore map to MistralSmall.
        if (lower.Contains("mistral-small") || lower.Contains("mistral_small"))
            return "MistralSmall";
        // Anything not recognised above gets the General profile.
        return General.Id;
    }

    /// <summary>
    /// Only "en" gives English; any other code, including null or an empty string, gives German.
    /// </summary>
    static string LanguageName(string language) => language == "en" ? "English" : "German";

    // Appended to every JSON prompt. Only profiles with reasoning are asked for a reasoning field.
    static string Answer(AiProfile profile, string fields) =>
        $"Reply only with a JSON object {{{(profile.Reasoning ? "\"reasoning\": \"your short step-by-step reasoning\", " : "")}{fields}}}.";

    /// <summary>
    /// Only the question field follows the user's language; description and check are always
    /// requested in English. The fields requested here are description, question and check, the
    /// same as UnderstandSchema.
    /// </summary>
    public static string Understand(AiProfile profile, string language) =>
        "You prepare a photo search. The user describes the photos they are looking for. " +
        Answer(profile, "\"description\": \"a short English description of what such a photo shows, for an image-text similarity model\", " +
            "\"question\": \"one yes/no question in " + LanguageName(language) + " that decides whether a photo matches\", " +
            "\"check\": \"the same yes/no question in plain English, present tense, numbers as digits, without names\"") +
        " Write check in the shortest standard form, so that the same search always gets the same check:" +
        " \"Is/Are <subject> visible in the photo?\" for things that can be seen, otherwise \"Is/Does <subject> <verb> in the photo?\"." +
        " Keep every condition of the search: subjects, places, colors, numbers and negations." +
        " Use the singular with \"a\" unless the search asks for a number; write numbers as \"at least N\", \"exactly N\" or \"more than N\" (\"N or more\" is \"at least N\");" +
        " people doing something are \"Is someone <verb>ing in the photo?\"." +
        " Examples: \"pictures of red cars\" -> \"Is a red car visible in the photo?\";" +
        " \"Fotos, auf denen jemand Fahrrad fährt\" -> \"Is someone riding a bicycle in the photo?\";" +
        " \"Pferde, die keinen Sattel tragen\" -> \"Is a horse without a saddle visible in the photo?\";" +
        " \"drei Kinder im Schnee\" -> \"Are exactly 3 children in the snow visible in the photo?\"";

    // Compares a new check with checks that are already stored: whether it is the same question
    // in other words, and what each answer to a stored check implies for the new one.
    public static string Relate(AiProfile profile, bool derive) =>
        "You compare yes/no checks of a photo search. You get a new check and earlier checks with their id." +
        " \"same\" is the id of an earlier check that asks exactly the same about a photo, only in other words or another language, so that every photo gets the same answer to both; otherwise null." +
        " Numbers, negations, quantities and subjects must match exactly: \"exactly 2 cars\" differs from \"at least 2 cars\" and from \"any car\"; \"is it raining\" differs from \"is the street wet\"; \"holds an umbrella\" differs from \"an umbrella is visible\"." +
        (derive
            ? " For every other earlier check decide two cases independently: when_yes = if a photo was answered YES for the earlier check, the answer to the new check is then certainly \"yes\", certainly \"no\", or \"unknown\"; when_no = the same for a photo answered NO. Say \"yes\" or \"no\" only when it holds for every possible photo, otherwise \"unknown\". " +
              (profile.Examples
                  ? "Examples: new \"Is any hat visible?\", earlier \"Is a red hat visible?\": when_yes yes, when_no unknown. " +
                    "New \"Are exactly 2 bicycles visible?\", earlier \"Is any bicycle visible?\": when_yes unknown, when_no no. " +
                    "New \"Are exactly 2 bicycles visible?\", earlier \"Are exactly 5 bicycles visible?\": when_yes no, when_no unknown. " +
                    "New \"Is the street empty?\", earlier \"Are cars on the street?\": when_yes no, when_no unknown. "
                  : "")
            : " Return an empty checks list. ") +
        Answer(profile, "\"same\": id or null, \"checks\": [{\"id\": id, \"when_yes\": \"yes\", \"no\" or \"unknown\", \"when_no\": \"yes\", \"no\" or \"unknown\"}]");

    // A second opinion on whether two differently worded checks are equivalent.
    public static string Verify(AiProfile profile) =>
        "You check whether two yes/no questions about a photo are equivalent, as an ordinary person would answer them when looking at a real photo. " +
        "They are equivalent when they ask about the same thing with the same count, negation and condition, even in other words or another language: " +
        "\"visible\", \"in the picture\", \"can you see\" and \"shows\" mean the same; synonyms such as \"car\"/\"automobile\" or \"sofa\"/\"couch\" mean the same. " +
        "They are not equivalent when a realistic, everyday photo would get different answers, for example because one asks about an action and the other about an object, " +
        "about a count and the other about any amount, or about the weather and the other about the ground. Wearing, holding or using something differs from it being visible: " +
        "\"Does someone wear glasses?\" and \"Are glasses visible?\" differ, because glasses can lie on a table. Ignore far-fetched edge cases such as hidden or invisible things. " +
        Answer(profile, "\"counterexample\": \"a short description of a photo where the answers differ, or empty\", \"equivalent\": true or false");

    /// <summary>
    /// Answers are listed per photo id and rated yes, no or unknown, matching FactsSchema and its
    /// Choice enum. The prompt biases toward unknown: a description that merely omits something
    /// must not yield "no". Worked examples are appended only when profile.Examples is set.
    /// </summary>
    public static string Facts(AiProfile profile, string language) =>
        "You answer a yes/no check for photos you cannot see, only from stored facts about each photo: a description and earlier checks with their answers. " +
        "Answer \"yes\" only when a fact states it explicitly. Answer \"no\" only when a fact explicitly excludes it, for example an earlier check about the same subject answered no or a description that says it is not there. " +
        "A description that simply does not mention something is NOT a reason for \"no\": then answer \"unknown\". " +
        "Counts must match exactly and count only things of exactly the kind asked for; never add up different things. " +
        "When in doubt answer \"unknown\". " +
        (profile.Examples ? "Example: check \"Is a bicycle visible?\", description \"A man reads a newspaper in a garden.\": unknown. Check \"Is a vehicle visible?\", fact \"Is a bus visible? yes\": yes. " : "") +
        Answer(profile, "\"answers\": [{\"id\": photo id, \"answer\": \"yes\", \"no\" or \"unknown\", \"reason\": \"one short sentence in " + LanguageName(language) + "\"}]");

    /// <summary>
    /// Judges a single photo against a search and also asks for an English description. The fields
    /// match, reason and description appear in the same order as in CheckSchema. Only the reason
    /// sentence follows the chosen language.
    /// </summary>
    public static string Check(AiProfile profile, string language) =>
        "You check whether a photo matches a search. Judge only what is clearly visible in the photo. " +
        Answer(profile, "\"match\": true or false, " +
            "\"reason\": \"one short sentence in " + LanguageName(language) + " that names what in the photo matches or does not match\", " +
            "\"description\": \"a factual description of the photo in English, at most 60 words: persons and what they do, objects with counts, place, time of day; only what is clearly visible\"");

    /// <summary>
    /// Checks are referred to by their numbers. A check the photo cannot decide appears in neither
    /// the yes nor the no array, so an absent number means undecided, not no. This prompt takes no
    /// language because its answer contains no prose besides the optional reasoning.
    /// </summary>
    public static string CheckList(AiProfile profile) =>
        "You look at one photo and decide each numbered yes/no check of the list. " +
        "Put the number of a check into yes when it clearly applies to the photo, into no when it clearly does not; leave it out when the photo does not show enough to decide. " +
        Answer(profile, "\"yes\": [numbers], \"no\": [numbers]");

    /// <summary>
    /// The limit of 15 findings and the 60-word limit exist only in the prompt text. OverviewSchema
    /// sets no size limits, so longer replies still fit the schema.
    /// </summary>
    public static string Overview(AiProfile profile) =>
        "You describe one photo for a photo search. Only what is clearly visible. " +
        Answer(profile, "\"description\": \"a factual description in English, at most 60 words: persons and what they do, objects with counts, place, occasion, time of day and weather\", " +
            "\"findings\": [\"up to 15 short English phrases of notable things someone might search for, e.g. 'birthday cake with candles', 'two children on a beach', 'red car'\"]");

    // --- Response schemas for structured output. Profiles with reasoning get a required
    // reasoning field in front of the others.

    static string Schema(AiProfile profile, params (string Name, JsonNode Node)[] fields)
    {
        // Properties are inserted in order, so the serialized schema lists reasoning before the
        // task fields.
        var properties = new JsonObject();
        var required = new JsonArray();
        if (profile.Reasoning)
        {
            properties["reasoning"] = new JsonObject { ["type"] = "string" };
            required.Add("reasoning");
        }
        // Every field passed in becomes required; none of these schemas has an optional field.
        foreach (var (name, node) in fields)
        {
            // A System.Text.Json node can belong to only one parent, so each field is cloned
            // before it is attached here. The caller's node therefore stays unattached.
            properties[name] = node.DeepClone();
            required.Add(name);
        }
        // Example: UnderstandSchema for a profile with Reasoning yields required
        // ["reasoning","description","question","check"]; without Reasoning, the first entry is
        // missing.
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required }.ToJsonString();
    }

    /// <summary>
    /// Each call creates a new node, so one result can be passed into a schema tree without sharing
    /// it.
    /// </summary>
    static JsonObject Type(string type) => new() { ["type"] = type };

    // The three answers a check can get.
    static readonly JsonObject Choice = new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray("yes", "no", "unknown")
    };

    /// <summary>
    /// The three string fields correspond one to one to the fields named in the Understand prompt.
    /// </summary>
    public static string UnderstandSchema(AiProfile profile) => Schema(profile,
        ("description", Type("string")), ("question", Type("string")), ("check", Type("string")));

    // "same" is the id of an earlier check that this one repeats in other words (or another
    // language), with the same count, negation and condition; otherwise null. The checks list
    // states what each answer to an earlier check implies for the new one.
    public static string RelateSchema(AiProfile profile) => Schema(profile,
        ("same", new JsonObject { ["type"] = new JsonArray("integer", "null") }),
        ("checks", new JsonObject
        {
            ["type"] = "array",
            ["items"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["id"] = Type("integer"), ["when_yes"] = Choice.DeepClone(), ["when_no"] = Choice.DeepClone() },
                ["required"] = new JsonArray("id", "when_yes", "when_no")
            }
        }));

    /// <summary>
    /// Counterexample precedes equivalent in both the schema and the prompt text, so the model
    /// writes a differing photo before it gives its verdict.
    /// </summary>
    public static string VerifySchema(AiProfile profile) => Schema(profile,
        ("counterexample", Type("string")), ("equivalent", Type("boolean")));

    /// <summary>
    /// Choice is a single static node, so each use is a DeepClone; attaching Choice itself twice
    /// would fail because a node can have only one parent.
    /// </summary>
    public static string FactsSchema(AiProfile profile) => Schema(profile,
        ("answers", new JsonObject
        {
            ["type"] = "array",
            ["items"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject { ["id"] = Type("integer"), ["answer"] = Choice.DeepClone(), ["reason"] = Type("string") },
                ["required"] = new JsonArray("id", "answer", "reason")
            }
        }));

    /// <summary>
    /// Both arrays hold check numbers as integers. The schema does not stop a number from appearing
    /// in both arrays or in neither.
    /// </summary>
    public static string CheckListSchema(AiProfile profile) => Schema(profile,
        ("yes", new JsonObject { ["type"] = "array", ["items"] = Type("integer") }),
        ("no", new JsonObject { ["type"] = "array", ["items"] = Type("integer") }));

    /// <summary>
    /// Findings is an array of plain strings with no item limit, unlike the prompt's request for at
    /// most 15 phrases.
    /// </summary>
    public static string OverviewSchema(AiProfile profile) => Schema(profile,
        ("description", Type("string")), ("findings", new JsonObject { ["type"] = "array", ["items"] = Type("string") }));

    /// <summary>
    /// Match is a boolean here rather than the three-way Choice, so a single-photo check cannot
    /// answer unknown.
    /// </summary>
    public static string CheckSchema(AiProfile profile) => Schema(profile,
        ("match", Type("boolean")), ("reason", Type("string")), ("description", Type("string")));
}
