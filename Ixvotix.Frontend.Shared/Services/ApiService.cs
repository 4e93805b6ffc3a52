/*
 * Immutable records that carry performance-tuning results, per-source image counts and problem
 * media entries as plain data. SourceImageCheck works out from its counts whether any source
 * reaches PerformanceAdjustment.RequiredImages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvotix.Frontend.Shared.Services
{
    /// <summary>
    /// Engine and PreferredEngine default to null, so callers may leave them out.
    /// </summary>
    public record PerformanceSummary(
        DateTime? Finished,
        string? Profile,
        PerformanceHardware? Hardware,
        PerformanceSettingsInfo? Previous,
        PerformanceSettingsInfo? Settings,
        double? SecondsBefore,
        double? SecondsAfter,
        double? Recall,
        bool Applied,
        bool HardwareChanged,
        PerformanceHardware? CurrentHardware,
        IReadOnlyList<PerformanceTrialInfo> Trials,
        string? RunState,
        long? RunRequestId,
        string? Engine = null,
        long? PreferredEngine = null);

    public record SourceImageCount(
        int Number,
        int? Images,
        string? Error = null);

    public record SourceImageCheck(
        bool Ok,
        string Code,
        IReadOnlyList<SourceImageCount> Sources)
    {
        /// <summary>
        /// A null Images value compares false with &gt;=, so unknown counts never qualify. An empty
        /// Sources list gives false.
        /// </summary>
        public bool Enough => Sources.Any(source => source.Images >= PerformanceAdjustment.RequiredImages);
    }

    public record ProblemMediaItem(
        long Id,
        string Name,
        DateTime Date,
        string Event,
        IReadOnlyList<string> Problems,
        string? Thumbnail,
        bool Deleting);
}
