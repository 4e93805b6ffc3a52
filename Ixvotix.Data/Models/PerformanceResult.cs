using System;

namespace Ixvotix.Data.Models;

// Recorded per execution, once, when it started: what the system measured, what
// the tuner decided, and what the performance trial measured. The affected
// records are the trial rows the execution wrote.
public partial class PerformanceResult
{
    public long Id { get; set; }

    public long IdExecution { get; set; }

    public long IdTenant { get; set; }

    public long? IdExecutionEngine { get; set; }

    public string Profile { get; set; } = null!;

    public string Hardware { get; set; } = null!;

    public string? PreviousSettings { get; set; }

    public string? Settings { get; set; }

    // speed of the COMPARED setting before the trial (the outgoing one on a
    // retrial, the configured starting setting on a first trial); 0 = not measured
    public double SecondsPerImageBefore { get; set; }

    /// <summary>
    /// Speed measured by the trial; e.g. Before 0.8 and this 0.6 means 25% less time per image,
    /// unless Before is 0.
    /// </summary>
    public double SecondsPerImage { get; set; }

    public double? Recall { get; set; }

    public long? MemoryPeak { get; set; }

    public double? CpuAverage { get; set; }

    public int Images { get; set; }

    public bool Applied { get; set; }

    public DateTime CreationDate { get; set; }
}
