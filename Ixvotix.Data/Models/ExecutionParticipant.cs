/*
 * Tracks an engine's part in an execution for a tenant: role, state, GUID token, join, last-seen
 * and leave times, counts of jobs done and failed, and a message.
 */
namespace Ixvotix.Data.Models;

public class ExecutionParticipant {
  public long Id { get; set; }

  public long IdExecution { get; set; }
  public long IdTenant { get; set; }

  public long? IdExecutionEngine { get; set; }

  public string Role { get; set; }

  public string State { get; set; }

  public Guid Token { get; set; }

  public DateTime CreationDate { get; set; }

  public DateTime? JoinedAt { get; set; }

  public DateTime? LastSeen { get; set; }

  public DateTime? LeftAt { get; set; }

  public int JobsDone { get; set; }

  public int JobsFailed { get; set; }

  public string Message { get; set; }
}
