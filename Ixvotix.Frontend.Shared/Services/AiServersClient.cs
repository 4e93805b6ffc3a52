/*
 * Defines the data shapes for AI servers in the admin catalogue: each server's settings, live
 * state, tenant links and role profile, plus its latest embedded evaluation result. Profile and
 * SuggestedProfile default to General, and Evaluation and Evaluating default to null.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>A KI-Server out of the admin catalogue with its live state.</summary>
public record AiServerItem(
    long Id,
    string Name,
    string Address,
    string Interface,
    string Model,
    bool HasKey,
    bool Enabled,
    int MaxConcurrent,
    string State,
    string? Reason,
    DateTime? CheckedAt,
    IReadOnlyList<long> TenantIds,
    IReadOnlyList<string> TenantNames,
    int Active,
    string Profile = AiProfiles.General,
    string SuggestedProfile = AiProfiles.General,
    bool Derives = false,
    AiEvaluationSummary? Evaluation = null,
    string? Evaluating = null);

/// <summary>Rollenprofile.</summary>
public static class AiProfiles
{
    /// <summary>
    /// Serves as the default for both profile parameters of AiServerItem.
    /// </summary>
    public const string General = "General";
    public const string Large = "Large";

    /// <summary>
    /// Holds six profile names, with General last; Large and General come from the constants above,
    /// so those two entries always match them.
    /// </summary>
    public static readonly IReadOnlyList<string> All = ["Qwen3VL", "Qwen3VLThinking", "Gemma3", "MistralSmall", Large, General];
}

/// <summary>Letzte Eignungsmessung eines Servers (eingebettet).</summary>
public record AiEvaluationSummary(
    string Profile,
    int PromptVersion,
    int Same, int SameTotal, int SameDangerous,
    int Derive, int DeriveTotal, int DeriveDangerous,
    int Facts, int FactsTotal, int FactsDangerous,
    int Images, int ImagesTotal,
    double SecondsPerImage,
    double SecondsPerText,
    bool DeriveRecommended,
    IReadOnlyList<string> Failures,
    DateTime At);
