/*
 * Edits one side's storage in a Blazor component: the adapter, the access mode (native or rclone),
 * the path and the adapter-specific fields, plus a connection test through the injected client.
 * The adapter, profile, visible fields, path label and warning key are recomputed from the bound
 * Storage on every read, so they follow edits without cached state. Changing the adapter or the
 * access mode clears the settings, the exclusive-area flag, source deletion and the last test
 * result, then raises Changed so the parent re-renders. TestMessage turns a stored test result
 * into localized text.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
///     Chooses the storage adapter and connection details of a side (Source or Output), renders
///     the fields declared by the adapter, and can test the connection.
/// </summary>
public partial class StorageEditor
{
    /// <summary>
    /// Blocks overlapping test runs. It is reset in the finally block even when the client throws.
    /// </summary>
    private bool testing;

    /// <summary>
    /// Null means there is no result to show. Every settings change sets it back to null so a stale
    /// outcome is never displayed.
    /// </summary>
    private StorageTestResult? testResult;

    /// <summary>
    ///     Identifies the rendered fields.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Id { get; set; } = "";

    /// <summary>
    ///     The setup side this control edits.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public SetupStorage Storage { get; set; } = null!;

    /// <summary>
    ///     Link to the adapter instructions, if available.
    /// </summary>
    [Parameter]
    public string? DocumentationUrl { get; set; }

    [CascadingParameter]
    private Appearance Look { get; set; } = null!;

    /// <summary>
    ///     Notifies the setup after storage changes with visible fields effect.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    [Inject]
    private IIxvotixClient Client { get; set; } = null!;

    /// <summary>
    ///     Server-supported adapters. Limits selectable adapters.
    /// </summary>
    [Parameter]
    public EngineSupport? Support { get; set; }

    private bool IsOutput => Storage is SetupOutput;

    /// <summary>
    /// An unknown or empty AdapterType falls back to the first entry of StorageAdapters.All.
    /// </summary>
    private StorageAdapter Adapter =>
        StorageAdapters.Find(Storage.AdapterType) ?? StorageAdapters.All[0];

    /// <summary>
    /// Native access uses the adapter's native profile when it has one; otherwise it uses the same
    /// profile as rclone.
    /// </summary>
    private StorageProfile Profile => Storage.UseNative
        ? Adapter.NativeProfile ?? Adapter.Profile
        : Adapter.Profile;

    private string Access => Storage.UseNative ? "native" : "rclone";

    private IReadOnlyList<StorageField> Fields =>
        StorageAdapters.Visible(Adapter, Profile, Storage.Settings).ToList();

    private bool IsWriting => IsOutput || Storage is SetupSource { DeleteSourceFiles: true };

    /// <summary>
    /// Deletion is allowed when the profile has no exclusive area, or when the exclusive area has
    /// been turned on.
    /// </summary>
    private bool CanDelete => !StorageAdapters.UsesExclusiveArea(Profile) || Storage.ExclusiveIxvotixArea;

    private bool PathRequired => StorageAdapters.NeedsPath(
        Profile,
        Storage.ExclusiveIxvotixArea
            || StorageAdapters.NeedsExclusiveArea(Profile, IsOutput));

    /// <summary>
    /// Yields a text key. Local storage gets a key for its side, GCS, Azure and S3 get a prefix
    /// key, and all others get a relative folder key.
    /// </summary>
    private string PathLabel =>
        Profile is StorageProfile.Local
            ? (IsOutput ? "OutputPath" : "SourcePath")
            : Profile is StorageProfile.GoogleCloudStorage or StorageProfile.AzureBlob
                or StorageProfile.S3
                ? "StoragePrefix"
                : "StorageRelativeFolder";

    private string PathExample => Profile is StorageProfile.Local
        ? IsOutput ? "/srv/fotos/sortiert" : "/srv/fotos/eingang"
        : IsOutput ? "Fotos/Ablage" : "Fotos/Eingang";

    /// <summary>
    /// For example, MEGA used as the output yields "StorageWarning_MEGA", but MEGA used as a source
    /// that keeps its files yields null.
    /// </summary>
    private string? ProviderNotice =>
        Adapter.Id switch
        {
            "SMB" or "FTP" or "SCP" or "GoogleDrive"
                or "ICloudDrive" or "ProtonDrive" or "Internxt" => "StorageWarning_" + Adapter.Id,
            "MEGA" or "PCloud" when IsWriting => "StorageWarning_" + Adapter.Id,
            "OneDrive" when !Storage.UseNative => "StorageWarning_OneDriveRclone",
            _ => null,
        };

    private async Task ChangeAdapter(ChangeEventArgs args)
    {
        var adapter = StorageAdapters.Find(args.Value?.ToString());
        // Reselecting the current adapter returns early, so its settings are not wiped.
        if (adapter is null || adapter.Id == Storage.AdapterType)
        {
            return;
        }

        Storage.AdapterType = adapter.Id;
        // The old path and access mode belong to the previous adapter, so the new one starts on
        // rclone with an empty path.
        Storage.UseNative = false;
        Storage.Path = "";
        ResetSettings();
        await Changed.InvokeAsync();
    }

    private async Task ChangeAccess(ChangeEventArgs args)
    {
        // Any value other than "native" means rclone, matching Access.
        var native = args.Value?.ToString() == "native";
        if (native == Storage.UseNative)
        {
            return;
        }

        Storage.UseNative = native;
        ResetSettings();
        await Changed.InvokeAsync();
    }

    private async Task TestAsync()
    {
        if (testing)
        {
            return;
        }

        testing = true;
        testResult = null;
        try
        {
            // If the client throws, the exception propagates and testResult stays null.
            testResult = await Client.TestStorageAsync(StorageTestRequest.From(Storage));
        }
        finally
        {
            testing = false;
        }
    }

    private string TestMessage(StorageTestResult result)
    {
        if (result.Code == "Invalid" && result.Detail is { } field)
        {
            // For Invalid, Detail is a text key that is formatted with the localized field name,
            // or with an empty string when Field is null.
            return Look.Format(field, result.Field is null ? "" : Look[result.Field]);
        }

        if (result.Code == "DeleteDenied" && result.Detail is { Length: > 0 } deny)
        {
            return Look.Format("StorageTest_DeleteDenied", deny);
        }

        var message = Look.Text("StorageTest_" + result.Code) ?? Look["StorageTest_Unavailable"];
        // The engine detail is appended only for connection, rejection and write failures.
        if (result.Detail is { Length: > 0 } detail
            && result.Code is "ConnectionFailed" or "Rejected" or "WriteDenied")
        {
            message += " " + Look.Format("StorageTestDetail",
                EngineText.Render(detail, result.DetailData, Look.Language));
        }

        foreach (var note in result.Notes ?? [])
        {
            message += " " + Look.Text("StorageTestNote_" + note);
        }

        // Trim removes the leading space left when a note's text is empty.
        return message.Trim();
    }

    private void ResetTest() => testResult = null;

    private void ResetSettings()
    {
        testResult = null;
        Storage.Settings.Clear();
        Storage.ExclusiveIxvotixArea = false;
        if (Storage is SetupSource source)
        {
            source.DeleteSourceFiles = false;
        }
    }

    private void ChangeExclusiveArea(ChangeEventArgs args)
    {
        // Only a boolean true enables the area.
        Storage.ExclusiveIxvotixArea = args.Value is true;
        if (!Storage.ExclusiveIxvotixArea && Storage is SetupSource source)
        {
            // Source deletion depends on the exclusive area, so turning the area off also turns
            // deletion off.
            source.DeleteSourceFiles = false;
        }
    }
}
