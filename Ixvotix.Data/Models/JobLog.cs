/*
 * One timestamped job log message, with optional extra data in MessageData, tied to its job
 * through IdJob.
 */
using System;

namespace Ixvotix.Data.Models;

public partial class JobLog
{
    public long Id { get; set; }

    public long IdJob { get; set; }

    public DateTime CreationDate { get; set; }

    public string Message { get; set; } = null!;

    public string? MessageData { get; set; }

    public virtual Job IdJobNavigation { get; set; } = null!;
}
