/*
 * Log line of an execution: creation time, message text and a separate message-data string.
 */
namespace Ixvotix.Data.Models;

public class ExecutionLog {
  public long Id { get; set; }

  public long IdExecution { get; set; }

  public DateTime CreationDate { get; set; }

  public string Message { get; set; }

  public string MessageData { get; set; }

  public virtual Execution IdExecutionNavigation { get; set; } = null!;
}
