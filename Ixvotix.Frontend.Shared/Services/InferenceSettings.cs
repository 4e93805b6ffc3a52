namespace Ixvotix.Frontend.Shared.Services;

/// <summary>One ONNX Runtime inference provider the administrator may request. Providers make
/// sense per machine (a GPU server, a Core ML Mac), so the administration can name all the
/// engine's hosts at once and the AI processing people install the matching one only.</summary>
public sealed record InferenceProvider(string Id, string DisplayName);

/// <summary>
/// Inference execution providers and detection sizes the administration may name per engine.
/// Only providers a release build of ONNX Runtime actually ships circulate, and CPU always
/// stays available as the universal fallback, so a setting naming an uninstalled provider
/// cannot break detection.
/// </summary>
public static class InferenceSettings
{
    /// <summary>Default detection input size, right for typical images.</summary>
    public const int DefaultDetectionSize = 640;

    /// <summary>The model accepts any size that is a multiple of 32.</summary>
    public const int MinimumDetectionSize = 32;

    /// <summary>
    /// 4096 is itself a multiple of 32, so both bounds are valid sizes.
    /// </summary>
    public const int MaximumDetectionSize = 4096;
    /// <summary>
    /// ValidSize requires size % 32 == 0 on top of the range.
    /// </summary>
    public const int DetectionSizeStep = 32;

    /// <summary>CPU and Core ML are called out in the hosts form's why-notes. CPU is named
    /// instead of hardcoded so the note keeps naming the real fallback if this ever changes.</summary>
    public const string CpuProvider = "CPUExecutionProvider";

    /// <summary>
    /// Must stay equal to the Id of the Core ML entry in Providers.
    /// </summary>
    public const string CoreMLProvider = "CoreMLExecutionProvider";

    /// <summary>Returns a message key when either detection size is unusable.</summary>
    public static string? ValidateDetection(int width, int height) =>
        ValidSize(width) && ValidSize(height) ? null : "DetectionSizeInvalid";

    /// <summary>
    /// 640 passes. 0 and 4128 fail the range, and 100 fails the step because 100 % 32 = 4.
    /// </summary>
    private static bool ValidSize(int value) =>
        value is >= MinimumDetectionSize and <= MaximumDetectionSize && value % DetectionSizeStep == 0;

    /// <summary>The requested providers without repeats, or a message key when one of them is not offered.</summary>
    public static (string[] Providers, string? Error) ValidateProviders(IEnumerable<string>? names)
    {
        // Null counts as no request. Repeats are dropped case-sensitively, and the first
        // occurrence keeps its place.
        var chosen = (names ?? []).Distinct(StringComparer.Ordinal).ToArray();
        // All is true on an empty list, so requesting no providers succeeds with an empty array. A
        // single unknown name rejects the whole request and returns no providers.
        return chosen.All(name => Providers.Any(x => x.Id == name)) ? (chosen, null) : ([], "ProviderUnknown");
    }

    /// <summary>Offered in this order, most powerful ecosystems first. Backends without an
    /// ONNX Runtime package (MetaCoreEx, XCM, InspireFace) cannot ever apply a provider, so
    /// they are absent by design rather than left to the engine to ignore.</summary>
    public static IReadOnlyList<InferenceProvider> Providers { get; } =
    [
        new("TensorrtExecutionProvider", "NVIDIA TensorRT"),
        new("NvTensorRTRTXExecutionProvider", "NVIDIA TensorRT RTX"),
        new("CUDAExecutionProvider", "NVIDIA CUDA"),
        new("MIGraphXExecutionProvider", "AMD MIGraphX"),
        new("ROCMExecutionProvider", "AMD ROCm"),
        new("OpenVINOExecutionProvider", "Intel OpenVINO"),
        new("DmlExecutionProvider", "DirectML (Windows)"),
        new("CoreMLExecutionProvider", "Apple Core ML"),
        new("QNNExecutionProvider", "Qualcomm QNN"),
        new("CANNExecutionProvider", "Huawei CANN"),
        new("VitisAIExecutionProvider", "AMD Vitis AI"),
        new("ACLExecutionProvider", "Arm Compute Library"),
        new("XnnpackExecutionProvider", "XNNPACK"),
        new("CPUExecutionProvider", "CPU")
    ];
}
