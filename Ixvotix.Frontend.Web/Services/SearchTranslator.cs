using System.Text.Json;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Asks the translation service (OpenAI-compatible chat API). A failure is no error for the
/// search: the callers then go on without it.
/// </summary>
internal static class SearchTranslator
{
    /// <summary>
    /// Each request to the translation service may take at most 30 seconds.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    // Not one of the AI server kinds: the plain OpenAI-compatible API without vLLM's extras.
    private const string Kind = "OpenAI";

    /// <summary>
    /// Null when the request fails. Otherwise the structured answer is read by
    /// AiSearchService.ReadUnderstanding.
    /// </summary>
    public static async Task<(string Description, string Question, string Check)?> UnderstandAsync(
        TranslationService translation, string text, string language, CancellationToken ct) =>
        await AskAsync(translation, AiPrompts.Understand(AiPrompts.Large, language), text,
            AiPrompts.UnderstandSchema(AiPrompts.Large), ct) is { } answer
            ? AiSearchService.ReadUnderstanding(answer)
            : null;

    /// <summary>
    /// Sends the caller's own system prompt and JSON schema. Null on failure, like every call here.
    /// </summary>
    public static Task<string?> AskAsync(TranslationService translation, string system, string user, string schema, CancellationToken ct) =>
        SendAsync(translation, system, user, schema, ct);

    /// <summary>The search text in English, for the English-only image-text model.</summary>
    public static async Task<string?> ToEnglishAsync(TranslationService translation, string text, CancellationToken ct) =>
        (await SendAsync(translation,
            "Translate the user's photo search into English. Keep names as they are. Reply only with the translation.",
            text, null, ct))?.Trim().Trim('"');

    private static async Task<string?> SendAsync(TranslationService translation, string system, string user, string? schema, CancellationToken ct)
    {
        // Failures become null so the search goes on without translation. The filter applies only
        // while the caller's token is not cancelled: a caller's cancellation propagates, while a
        // TaskCanceledException from the time limit returns null.
        try
        {
            return await AiClient.ChatAsync(translation.Address, Kind, translation.Model, translation.ApiKey,
                system, user, null, schema is not null, Limit, ct, schema);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or JsonException
            or TaskCanceledException or UriFormatException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
