/*
 * Recurring schedule running an execution type at a time of day on selected weekdays, optionally
 * for one engine and user.
 */
namespace Ixvotix.Data.Models;

public class ExecutionSchedule {
  public long Id { get; set; }

  public long IdTenant { get; set; }

  public string ExecutionType { get; set; }

  public TimeOnly Time { get; set; }

  public byte Weekdays { get; set; } = 127;

  public bool IsEnabled { get; set; } = true;

  public long? IdExecutionEngine { get; set; }

  public long? IdUser { get; set; }

  public DateTime CreationDate { get; set; }
}
