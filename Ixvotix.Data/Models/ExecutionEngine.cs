/*
 * Registered processing engine, identified by an instance GUID, with host and API access data,
 * enabled, draining and running flags, start and last-seen times, a detection size limit, hardware
 * inventory, semantic check results and parallelism settings, plus its capability list.
 */
namespace Ixvotix.Data.Models;

public class ExecutionEngine {
  public long Id { get; set; }

  public Guid InstanceKey { get; set; }

  public string Name { get; set; }

  public string Host { get; set; }

  /// <summary>
  /// Nullable, so an engine need not belong to a tenant.
  /// </summary>
  public long? IdTenant { get; set; }

  public int? ApiPort { get; set; }

  public string ApiKey { get; set; }

  public string Version { get; set; }

  public bool IsEnabled { get; set; }

  public bool IsDraining { get; set; }

  public bool IsRunning { get; set; }

  public DateTime? StartedAt { get; set; }

  public DateTime? LastSeen { get; set; }

  public int? MaxDetectionSize { get; set; }

  public DateTime? DetectionSizeCheckedAt { get; set; }

  public string Cpu { get; set; }

  public int? LogicalCores { get; set; }

  public int? PhysicalCores { get; set; }

  public long? Memory { get; set; }

  public long? FreeDiskBytes { get; set; }

  public long? TotalDiskBytes { get; set; }

  public string OperatingSystem { get; set; }

  /// <summary>
  /// Nullable, so unknown instruction support stays distinct from false.
  /// </summary>
  public bool? Avx { get; set; }

  public bool? Avx2 { get; set; }

  public string Hardware { get; set; }

  /// <summary>
  /// The Semantic fields together hold one check's state, reason, model, seconds, memory, hardware
  /// and check time.
  /// </summary>
  public string SemanticState { get; set; }

  public string SemanticReason { get; set; }

  public string SemanticModel { get; set; }

  public double? SemanticSeconds { get; set; }

  public long? SemanticMemory { get; set; }

  public string SemanticHardware { get; set; }

  public DateTime? SemanticCheckedAt { get; set; }

  public int ParallelJobCount { get; set; }

  public int InferenceInstances { get; set; }

  public int? InferenceThreads { get; set; }

  public string ExecutionProviders { get; set; }

  public string Mode { get; set; }

  public DateTime CreationDate { get; set; }

  public virtual ICollection<ExecutionEngineCapability> Capabilities { get; set; } = new List<ExecutionEngineCapability>();
}
