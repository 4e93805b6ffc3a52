/*
 * Entity row for one job run under an execution in a tenant, with its status, timing, lease and
 * optional produced media item; its log lines hang off it through JobLog.
 */
using System;
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public partial class Job
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdExecution { get; set; }

    /// <summary>
    /// Holds the id of the produced media item; ResultingMediaItemNavigation is that loaded row,
    /// and both stay null when the job produced none.
    /// </summary>
    public long? ResultingMediaItem { get; set; }

    public sbyte Status { get; set; }

    public string SubjectLocation { get; set; } = null!;

    public DateTime LastChangeTime { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    public string? SourceConfig { get; set; }

    public string? UndoState { get; set; }

    public byte[]? FaceVector { get; set; }

    public string? SourceIdentity { get; set; }

    public long? IdExecutionEngine { get; set; }

    /// <summary>
    /// Nullable alongside IdExecutionEngine, so a job can exist without an engine lease.
    /// </summary>
    public DateTime? LeaseUntil { get; set; }

    public virtual Execution Execution { get; set; } = null!;

    public virtual Tenant IdTenantNavigation { get; set; } = null!;

    public virtual ICollection<JobLog> JobLog { get; set; } = new List<JobLog>();

    public virtual MediaItem? ResultingMediaItemNavigation { get; set; }
}
