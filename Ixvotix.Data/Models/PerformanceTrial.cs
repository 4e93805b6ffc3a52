/*
 * Each row records one run of the trial, with its Number, Phase, the Settings tried, the image
 * count and elapsed seconds, plus CPU, memory and swap readings; Status and Reason give the
 * outcome.
 */
using System;

namespace Ixvotix.Data.Models;

// One warmup pass or timed candidate of an execution's performance trial.
public partial class PerformanceTrial
{
    public long Id { get; set; }

    public long IdExecution { get; set; }

    public long IdTenant { get; set; }

    public int Number { get; set; }

    public string Phase { get; set; } = null!;

    public string? Settings { get; set; }

    public int Images { get; set; }

    public double Seconds { get; set; }

    /// <summary>
    /// Nullable, so a row can carry Seconds and Images without a per-image rate.
    /// </summary>
    public double? SecondsPerImage { get; set; }

    public double? CpuAverage { get; set; }

    public double? CpuPeak { get; set; }

    public long? MemoryPeak { get; set; }

    public long? MemoryAvailableMin { get; set; }

    public long? SwapGrowth { get; set; }

    // collection quality checksums, compared against the warmup's
    public int? Faces { get; set; }

    /// <summary>
    /// Grouped with Faces as the quality checksums, and null when not measured.
    /// </summary>
    public double? Recall { get; set; }

    public double? Similarity { get; set; }

    public string Status { get; set; } = null!;

    public string? Reason { get; set; }

    public DateTime CreationDate { get; set; }
}
