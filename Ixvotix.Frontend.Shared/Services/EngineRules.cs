namespace Ixvotix.Frontend.Shared.Services;

/// <summary>Modes and limits that apply to engine jobs.</summary>
public static class EngineRules
{
    public const string Exclusive = "Exclusive";
    public const string Shared = "Shared";

    public const int StaleSeconds = 60;
    public const int MaximumParallelJobs = 64;
    public const int MaximumNameLength = 100;
    public const string MaintenanceType = "Maintenance";

    public const int JobsPerCore = 2;

    public static IReadOnlyList<string> Modes { get; } = [Exclusive, Shared];

    /// <summary>True unless both releases are known and differ.</summary>
    public static bool SameVersion(string? first, string? second)
    {
        var a = Release(first);
        var b = Release(second);
        // An unknown release on either side counts as a match.
        return a is null || b is null || a == b;
    }

    /// <summary>
    /// Whether the task's work fits the cores given to it.
    /// </summary>
    public static bool? FitsCores(int? cores, int jobs, int instances, int? threads)
    {
        // Null means the cores cannot be judged, which is distinct from false (does not fit).
        if (cores is null || cores < 1)
        {
            return null;
        }

        // With 4 cores, up to 8 jobs fit. Without threads, only one instance fits; with 2 threads
        // each, 2 instances fit.
        return jobs <= JobsPerCore * cores
            && (threads is null ? instances == 1 : instances * threads <= cores);
    }

    /// <summary>Whether the host's service runs and was seen within <see cref="StaleSeconds"/>.</summary>
    public static bool IsOnline(bool running, DateTime? lastSeen, DateTime utcNow)
        => running && lastSeen is { } seen && (utcNow - seen).TotalSeconds < StaleSeconds;

    /// <summary>The release out of a version line, or null when it is unknown.</summary>
    internal static string? Release(string? version)
    {
        return string.IsNullOrWhiteSpace(version)
            || version.StartsWith("unknown", StringComparison.Ordinal)
            ? null
            : version.Split(' ', 2)[0].TrimEnd('+');
    }
}
