/*
 * One run of an execution request in a tenant: type, start and optional end, pause, discovery and
 * cleanup flags, recovery version and state, owner token, rule snapshot, optional engine and
 * shared flag, with its logs, jobs and journal entries.
 */
namespace Ixvotix.Data.Models;

public class Execution {
  public long Id { get; set; }

  public long IdTenant { get; set; }

  public long IdExecutionRequest { get; set; }

  public string ExecutionType { get; set; }

  public DateTime StartTime { get; set; }

  public DateTime? EndTime { get; set; }

  public bool IsPaused { get; set; }

  public bool DiscoveryComplete { get; set; }

  /// <summary>
  /// This sbyte is mapped to a smallint column on PostgreSQL and SQL Server by Schema.
  /// </summary>
  public sbyte RecoveryVersion { get; set; }

  public string OwnerToken { get; set; }

  public bool CleanupComplete { get; set; }

  public string RecoveryState { get; set; }

  public string RuleSnapshot { get; set; }

  public long? IdExecutionEngine { get; set; }

  public bool Shared { get; set; }

  public virtual ExecutionRequest ExecutionRequest { get; set; }

  public virtual Tenant IdTenantNavigation { get; set; } = null!;

  public virtual ICollection<ExecutionLog> ExecutionLog { get; set; } = new List<ExecutionLog>();

  public virtual ICollection<Job> Job { get; set; } = new List<Job>();

  public virtual ICollection<JournalEntry> JournalEntry { get; set; } = new List<JournalEntry>();
}
