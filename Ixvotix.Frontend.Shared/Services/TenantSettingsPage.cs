/*
 * Immutable record bundling tenant preferences with storage, engine and tag lists.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Performance may be omitted and then is null.
/// </summary>
public record TenantSettingsPage(
    bool CanEdit,
    TenantPreferences Preferences,
    IReadOnlyList<StorageSummary> Sources,
    IReadOnlyList<StorageSummary> Outputs,
    IReadOnlyList<EngineOption> Engines,
    IReadOnlyList<string> Tags,
    PerformanceSummary? Performance = null);
