using System.Collections.Immutable;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
///     The AI servers page: every configured server plus the tenants that can
///     be assigned to them.
/// </summary>
public record AiServerPage(
    IReadOnlyList<AiServerItem> Servers,
    IReadOnlyList<TenantOption> Tenants);

/// <summary>
///     The shape the editor submits.  <c>ApiKey</c> blank means "keep the
///     stored key"; <c>RemoveKey</c> clears it.  No engine field (address
///     only); <c>Profile</c> is an optional external profile name.
/// </summary>
public record AiServerInput(
    string Name,
    string Address,
    string Interface,
    string Model,
    string ApiKey,
    bool RemoveKey,
    bool Enabled,
    int MaxConcurrent,
    IReadOnlyList<long> TenantIds,
    string? Profile = null);

/// <summary>The Test button's answer.</summary>
public record AiServerTestResult(bool Ok, string Code, string? Detail = null);

/// <summary>
///     One runtime-toggleable AI dependency's live state — the reason is
///     already a sentence, ready to display.
/// </summary>
public record SemanticEngineState(
    string Name,
    bool Enabled,
    string State,
    string Reason,
    double? Seconds);

/// <summary>
///     AI semantic classification settings, page-scoped (AI Servers page
///     only): the AI toggle, the web state, the engine list, and candidate
///     count.
/// </summary>
public record SemanticSettings(
    bool Enabled,
    bool CanEnable,
    string WebState,
    string WebReason,
    IReadOnlyList<SemanticEngineState> Engines,
    int MaxCandidates);
