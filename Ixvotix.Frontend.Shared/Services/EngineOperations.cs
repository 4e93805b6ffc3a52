namespace Ixvotix.Frontend.Shared.Services;

/// <summary>One compute backend a control-plane component can detect with.</summary>
public record EngineCapabilityInfo(string Kind, string Name, string? Version, bool Available);

/// <summary>
/// A compute engine as displayed by the management view: identity, the host it reported, and the
/// configuration, capability, and resource detail it published on its last check-in. Engines are
/// shared management resources, not tenant data.
/// </summary>
public record EngineInfo(
    long Id,
    string Name,
    string? Host,
    string? Version,
    bool Enabled,
    bool Draining,
    bool Online,
    DateTime? LastSeen,
    DateTime? StartedAt,
    string? Mode,
    long? TenantId,
    string? TenantName,
    int ParallelJobs,
    int Instances,
    int? Threads,
    IReadOnlyList<string> Providers,
    string? Cpu,
    int? LogicalCores,
    int? PhysicalCores,
    long? Memory,
    string? OperatingSystem,
    bool? Avx,
    bool? Avx2,
    string? ActivityType,
    string? ActivityTenant,
    int? MaxDetectionSize = null,
    DateTime? DetectionSizeCheckedAt = null,
    string? SemanticState = null,
    string? SemanticReason = null,
    double? SemanticSeconds = null)
{
    /// <summary>The engine detects on downsized images only, as its last check found.</summary>
    public bool LimitsDetection => MaxDetectionSize is not null;
}
