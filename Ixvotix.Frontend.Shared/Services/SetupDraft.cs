namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// The installation the setup wizard assembles before it talks to the server: one administrator, the
/// roots photos live under, and the sorting targets.
/// </summary>
public sealed class SetupDraft
{
    public SetupAccount? Account { get; set; }
    public string TenantName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Both sizes start at 640, which passes InferenceSettings.ValidateDetection.
    /// </summary>
    public int DetectionWidth { get; set; } = InferenceSettings.DefaultDetectionSize;
    public int DetectionHeight { get; set; } = InferenceSettings.DefaultDetectionSize;
    public bool DetectionUseOriginalSize { get; set; }
    public bool Thumbnails { get; set; }

    public List<SetupSource> Sources { get; set; } = [];
    public List<SetupOutput> Outputs { get; set; } = [];
    public string PerformanceProfile { get; set; }
}

public sealed class SetupAccount
{
    /// <summary>
    /// Shortest password the wizard's administrator account may have.
    /// </summary>
    public const int MinimumPasswordLength = 10;

    public string Username { get; set; } = "";
    public string Firstname { get; set; } = "";
    public string Lastname { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>One root the wizard assembled, either a source or an output.</summary>
public abstract class SetupStorage
{
    /// <summary>
    /// Matches the Id of the FileSystem entry in StorageAdapters.All, so new roots start on the
    /// local file system.
    /// </summary>
    public string AdapterType { get; set; } = "FileSystem";
    /// <summary>
    /// May stay empty where StorageAdapters.NeedsPath is false, so the account root serves.
    /// </summary>
    public string Path { get; set; } = "";
    /// <remarks>Keys compare ordinally; absent entries follow the configuration file.</remarks>
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Register a native path instead of uploading bytes.</summary>
    public bool UseNative { get; set; }
    /// <summary>
    /// Only meaningful on profiles where StorageAdapters.UsesExclusiveArea holds. An output there
    /// always needs it, and setting it makes Path required.
    /// </summary>
    public bool ExclusiveIxvotixArea { get; set; }
}

public sealed class SetupSource : SetupStorage
{
    /// <summary>
    /// On exclusive-area profiles, sources may only be deleted inside the area that belongs to
    /// Ixvotix alone.
    /// </summary>
    public bool DeleteSourceFiles { get; set; }
}

public sealed class SetupOutput : SetupStorage
{
    public string Name { get; set; } = "";
}
