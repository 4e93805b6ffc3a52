/*
 * Request to run an execution type for a tenant, optionally on a user's behalf, at a planned date,
 * with a parameters string, status, disabled flag, optional execution and engine ids, schedule key
 * and time zone, and the executions linked to it.
 */
namespace Ixvotix.Data.Models;

public class ExecutionRequest
{
    public long Id { get; set; }

    public long? IdUser { get; set; }

    public long IdTenant { get; set; }

    public string ExecutionType { get; set; } = null!;

    public DateTime PlannedExecutionDate { get; set; }

    public string ExecutionParameters { get; set; }

    public DateTime CreationDate { get; set; }

    public bool IsDisabled { get; set; }

    public string Status { get; set; }

    public long? IdExecution { get; set; }

    public long? IdExecutionEngine { get; set; }

    public string ScheduleKey { get; set; }

    public string TimeZone { get; set; }

    public virtual Tenant IdTenantNavigation { get; set; }

    public virtual User IdUserNavigation { get; set; }

    public virtual ICollection<Execution> Execution { get; set; } = new List<Execution>();
}
