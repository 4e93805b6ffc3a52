/*
 * Holds fixed names and limits for performance adjustment.
 */
namespace Ixvotix.Frontend.Shared.Services;

public static class PerformanceAdjustment
{
    public const string ExecutionType = "PerformanceAdjustment";
    public const int RequiredImages = 500;
    public const string DefaultProfile = "Balanced";
    public const int MaximumInstances = 32;
    public const int MaximumThreads = 256;

    public static IReadOnlyList<string> Profiles { get; } = ["Gentle", "Balanced", "Maximum"];

    /// <summary>
    /// Matching is exact and case-sensitive, so "balanced" or null returns false.
    /// </summary>
    public static bool IsProfile(string? profile) => profile is not null && Profiles.Contains(profile);
}
