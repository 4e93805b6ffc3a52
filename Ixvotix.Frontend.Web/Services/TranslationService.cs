namespace Ixvotix.Frontend.Web.Services;

/// <summary>The translation service as configured: an OpenAI-compatible address, its model and key.</summary>
internal sealed record TranslationService(string Address, string Model, string? ApiKey, bool SendNames);
