/*
 * Carries the engine list page, one engine's details, per-engine disk space, and the settings sent
 * when an engine is changed.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record EnginePage(
	bool CanEdit,
	IReadOnlyList<EngineInfo> Engines,
	string? WebVersion = null,
	IReadOnlyList<EngineDisk>? Disks = null,
	bool SemanticEnabled = false);

public record EngineDisk(long EngineId, long FreeBytes, long TotalBytes)
{
	/// <summary>
	/// Low means free space under 2 GiB or under a tenth of the total; for example, 50 GiB free of
	/// 1000 GiB is low, since 50 is under 100.
	/// </summary>
	public bool Low => FreeBytes < 2L * 1024 * 1024 * 1024 || FreeBytes < TotalBytes / 10;
}

public record EngineDetails(bool CanEdit, EngineInfo Engine, IReadOnlyList<EngineCapabilityInfo> Capabilities, IReadOnlyList<TenantOption> Tenants);

public record EngineChange(string Name, bool Enabled, bool Draining, string Mode, long? TenantId, int ParallelJobs, int Instances, int? Threads, string[] Providers);
