/*
 * Log message not tied to any tenant, with creation time and optional MessageData.
 */
using System;

namespace Ixvotix.Data.Models;

public partial class SystemLog
{
    public long Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string Message { get; set; } = null!;

    public string? MessageData { get; set; }
}
