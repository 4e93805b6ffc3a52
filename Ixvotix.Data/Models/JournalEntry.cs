namespace Ixvotix.Data.Models;

// Write-ahead undo journal: one row per file movement, recorded BEFORE the move and
// finalised right after. A "started" row is what reconciliation uses to decide that a
// crashed move actually happened; "reverted" marks a manual undo.
public partial class JournalEntry
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdExecution { get; set; }

    /// <summary>
    /// Optional: a journal row always names an execution but not necessarily a job.
    /// </summary>
    public long? IdJob { get; set; }

    public string Token { get; set; } = null!;

    public string Operation { get; set; } = null!;

    /// <summary>
    /// Holds state strings such as "started" and "reverted", which reconciliation reads.
    /// </summary>
    public string State { get; set; } = null!;

    public string Details { get; set; } = null!;

    public virtual Execution? Execution { get; set; }
}
