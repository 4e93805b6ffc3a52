namespace Ixvotix.Frontend.Web.Services;

/// <summary>One model's row — its identity plus the recipe its chosen language earned on the bench.</summary>
/// <param name="Think">The model safely parses the shared strict reasoning JSON (the
/// /no_think/non-thinking slot reads it as its native format); one that stumbles on this
/// codebase's few-shot examples is a think-slot model and stays off.</param>
/// <param name="Reasoning">The model writes reasoning BEFORE the JSON (Phi-4-mini, the
/// DeepSeek distills — one pass): stated in the prompt's TOP house rules and reserved
/// output headroom.</param>
/// <param name="Examples">The main/few-shot question earned its accuracy on this model; off
/// for one measured slower AND less accurate with the examples than without — fewer tokens
/// and no lost rules.</param>
/// <param name="Verify">The opt-in checker earned its cost on this model's designated
/// slot (it catches most misses, keeps most of its catches) — never promoted to the
/// verify action's own advisory lane; off means the model stays off that lane.</param>
/// <param name="Sampling">The decoding recipe its measured generation ran — pass null where
/// the doc records no sampler measurement (the card then says the runtime default);
/// <see cref="AiSampling.Exact"/> or <see cref="AiSampling.Thinking"/> where one was.</param>
sealed record AiProfile(
    string Id, bool Think, bool Reasoning, bool Examples, bool Verify,
    bool DeriveRules, int FactBatch, AiSampling? Sampling = null,
    bool DeriveFacts = false, AiSteps Quick = AiSteps.None)
{
    /// <summary>Every tag in this file is cut against this serving contract. Raise it
    /// exactly when the generation contract changes (the prompt's wording, a prepended
    /// user-turn directive, the advisory parser) — never for a measurement, never for a
    /// bench-default tweak (those are per-feature overrides at the call sites). A pull
    /// from a host still serving the previous contract surfaces as stale (amber in
    /// Settings) instead of silently measuring two things as one.</summary>
    public const int Version = 5;

    /// <summary>True when the bench earned this model either generator slot — the rules
    /// adding-form's "Derive with this model" gate (a fact-able model derives facts too).</summary>
    public bool Derive => DeriveRules || DeriveFacts;
}

/// <summary>A model's measured decoding recipe — every knob the options object of the Ollama chat request (built in AiClient.ChatAsync)
/// carries, named once (Exact and Thinking are the two cuts the bench ships).</summary>
sealed record AiSampling(double Temperature, double? TopP = null, int? TopK = null, int? MaxTokens = null)
{
    /// <summary>Run-to-run invariance at 0 — the measured config for the qwen/gemma slot
    /// models through 2026-08-12.</summary>
    public static readonly AiSampling Exact = new(0);

    /// <summary>The thinking slot's essay cut — the model writes a reasoning section
    /// before the JSON and samples outside its native regime; the
    /// checker-validated setting (2026-09).</summary>
    public static readonly AiSampling Thinking = new(0.6, TopP: 0.95, TopK: 20, MaxTokens: 3000);
}
