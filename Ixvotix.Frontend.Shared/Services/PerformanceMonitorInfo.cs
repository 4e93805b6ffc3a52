namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Immutable settings row for a performance monitor trial.
/// </summary>
/// <param name="Providers">Configured ONNX Runtime execution providers.</param>
/// <param name="Width">Configured model input width.</param>
/// <param name="Height">Configured model input height.</param>
/// <param name="Instances">Configured concurrent AI instances.</param>
/// <param name="Threads">Configured CPU threads per instance.</param>
/// <param name="Jobs">Configured concurrent image jobs.</param>
public record PerformanceSettingsInfo(
    IReadOnlyList<string> Providers,
    int? Width,
    int? Height,
    int Instances,
    int? Threads,
    int Jobs);

/// <summary>
/// Plain-text performance trial row for the monitor UI.
/// </summary>
/// <param name="Number">Trial number.</param>
/// <param name="Phase">Owning tuning phase.</param>
/// <param name="Settings">Settings used for this row.</param>
/// <param name="SecondsPerImage">Average seconds per evaluated image, when completed.</param>
/// <param name="CpuAverage">Average CPU percentage during the trial, when completed.</param>
/// <param name="MemoryPeak">Process-family peak memory in bytes, when completed.</param>
/// <param name="Recall">Measured face recall, when completed.</param>
/// <param name="Status">Lifecycle status.</param>
/// <param name="Reason">Failure or planner note.</param>
public record PerformanceTrialInfo(
    int Number,
    string Phase,
    PerformanceSettingsInfo Settings,
    double? SecondsPerImage,
    double? CpuAverage,
    long? MemoryPeak,
    double? Recall,
    string Status,
    string? Reason);

/// <summary>
/// CPU features relevant to ONNX Runtime execution.
/// </summary>
/// <param name="Cpu">CPU model name.</param>
/// <param name="LogicalCores">Logical core count.</param>
/// <param name="Memory">System memory in bytes.</param>
/// <param name="Avx">Whether AVX is supported.</param>
/// <param name="Avx2">Whether AVX2 is supported.</param>
public record PerformanceHardware(
    string Cpu,
    int LogicalCores,
    long Memory,
    bool? Avx,
    bool? Avx2);
