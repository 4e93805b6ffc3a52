/*
 * Lists the storage adapters the setup offers and a catalog of input fields for each storage
 * profile. Find looks up an adapter by id, Backend maps an rclone-reached adapter to its rclone
 * back end, and Visible combines the two to pick the fields for an adapter in a given profile.
 * Visible also filters those fields by the conditions the current settings meet. The remaining
 * helpers decide, from the profile alone, when an exclusive area or a path is needed. Adapters,
 * back ends and catalog entries are linked only by matching strings, so a renamed key must change
 * in every place that uses it.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// How an engine reaches a storage: a local path, a native protocol or SDK, or rclone. The handbook's
/// names FileSystem, Azure and Gcs are the same profiles as Local, AzureBlob and GoogleCloudStorage.
/// </summary>
public enum StorageProfile
{
    /// <summary>
    /// Members are numbered by position, from Local as 0 to GoogleCloudStorage as 8, so inserting a
    /// member shifts the numbers of every member after it.
    /// </summary>
    Local, Smb, WebDav, Rclone, Dropbox, OneDrive, S3, AzureBlob, GoogleCloudStorage,
    /// <summary>
    /// Each alias has the same number as its target, so no comparison can tell FileSystem from
    /// Local, and a switch that lists both as separate cases does not compile.
    /// </summary>
    FileSystem = Local, Azure = AzureBlob, Gcs = GoogleCloudStorage
}

/// <summary>Where a setting is kept: the plain adapter configuration or the stored credential.</summary>
public enum StorageTarget { Config, Secrets }

/// <summary>How a setting is entered and checked.</summary>
public enum StorageFieldKind { Text, Password, Multiline, Checkbox, Choice, Integer, Decimal, Url }

/// <summary>
/// The storage back ends the setup offers, and the settings each profile asks for. Keys are the names the
/// engine's library for that profile uses; rclone fields carry the rclone back end they belong to.
/// </summary>
public static class StorageAdapters
{
    /// <summary>
    /// The first value of each adapter is the Id that Find and the Backends map look up. Dropbox
    /// and OneDrive list StorageProfile.Rclone and then a profile of their own, and the catalog has
    /// fields for both, so Visible shows different fields depending on which profile is passed.
    /// Every adapter listed with Rclone has a Backends entry, and a new one needs one too.
    /// Otherwise Backend returns null, and Visible for Rclone finds no fields, because every Rclone
    /// entry names a back end. FileSystem has no catalog entries, so Visible returns nothing for
    /// Local.
    /// </summary>
    public static IReadOnlyList<StorageAdapter> All { get; } =
    [
        new("FileSystem", "", StorageProfile.Local),
        new("SMB", "SMB", StorageProfile.Smb),
        new("WebDAV", "WebDAV", StorageProfile.WebDav),
        new("S3", "Amazon S3", StorageProfile.S3),
        new("AzureBlob", "Azure Blob Storage", StorageProfile.AzureBlob),
        new("GoogleCloudStorage", "Google Cloud Storage", StorageProfile.GoogleCloudStorage),
        new("Dropbox", "Dropbox", StorageProfile.Rclone, StorageProfile.Dropbox),
        new("OneDrive", "OneDrive", StorageProfile.Rclone, StorageProfile.OneDrive),
        new("GoogleDrive", "Google Drive", StorageProfile.Rclone),
        new("ICloudDrive", "iCloud Drive", StorageProfile.Rclone),
        new("ProtonDrive", "Proton Drive", StorageProfile.Rclone),
        new("Internxt", "Internxt", StorageProfile.Rclone),
        new("MEGA", "MEGA", StorageProfile.Rclone),
        new("PCloud", "pCloud", StorageProfile.Rclone),
        new("FTP", "FTP", StorageProfile.Rclone),
        new("SCP", "SCP/SFTP", StorageProfile.Rclone)
    ];

    /// <summary>The rclone back end behind each adapter reached through rclone.</summary>
    private static readonly Dictionary<string, string> Backends = new(StringComparer.Ordinal)
    {
        ["Dropbox"] = "dropbox", ["OneDrive"] = "onedrive", ["GoogleDrive"] = "drive",
        ["ICloudDrive"] = "iclouddrive", ["ProtonDrive"] = "protondrive", ["Internxt"] = "internxt",
        ["MEGA"] = "mega", ["PCloud"] = "pcloud", ["FTP"] = "ftp", ["SCP"] = "sftp"
    };

    /// <summary>A profile's field; shown only while the setting WhenKey has the value WhenValue.</summary>
    private sealed record Entry(StorageProfile Profile, StorageField Field, string? WhenKey = null, string? WhenValue = null);

    /// <summary>
    /// Within one profile and back end, the order here is the order in which Visible returns the
    /// fields. The same key, such as token, password or pass, appears for several rclone back ends,
    /// and only the Backend value tells the entries apart. The conditional S3 entries name provider
    /// as WhenKey, and the provider field's Example AWS serves as the default when the setting is
    /// unset. Credentials are marked StorageTarget.Secrets so they are kept apart from the plain
    /// configuration.
    /// </summary>
    private static readonly Entry[] Catalog =
    [
        new(StorageProfile.Smb, new("Host", "StorageField_Host", Required: true, Example: "nas.local")),
        new(StorageProfile.Smb, new("Share", "StorageField_Share", Required: true, Example: "fotos")),
        new(StorageProfile.Smb, new("Username", "StorageField_Username")),
        new(StorageProfile.Smb, new("Password", "StorageField_Password", StorageFieldKind.Password, Target: StorageTarget.Secrets)),
        new(StorageProfile.Smb, new("Domain", "StorageField_Domain", Advanced: true)),
        new(StorageProfile.Smb, new("Port", "StorageField_Port", StorageFieldKind.Integer, Example: "445", Maximum: 65535, Advanced: true)),
        new(StorageProfile.Smb, new("Encrypt", "StorageField_Encrypt", StorageFieldKind.Checkbox, Advanced: true, DefaultChecked: true)),

        new(StorageProfile.WebDav, new("webdav_hostname", "StorageField_Address", StorageFieldKind.Url, true, "https://cloud.example.com/remote.php/webdav")),
        new(StorageProfile.WebDav, new("webdav_login", "StorageField_Username")),
        new(StorageProfile.WebDav, new("webdav_password", "StorageField_Password", StorageFieldKind.Password, Target: StorageTarget.Secrets)),

        new(StorageProfile.S3, new("bucket", "StorageField_Bucket", Required: true, Example: "fotos")),
        new(StorageProfile.S3, new("provider", "StorageField_Provider", StorageFieldKind.Choice, Example: "AWS", Choices: ["AWS", "Other"])),
        new(StorageProfile.S3, new("region_name", "StorageField_Region", Example: "eu-central-1"), "provider", "AWS"),
        new(StorageProfile.S3, new("endpoint_url", "StorageField_Endpoint", StorageFieldKind.Url, true, "https://s3.example.com"), "provider", "Other"),
        new(StorageProfile.S3, new("aws_access_key_id", "StorageField_AccessKey", Required: true, Target: StorageTarget.Secrets)),
        new(StorageProfile.S3, new("aws_secret_access_key", "StorageField_SecretKey", StorageFieldKind.Password, true, Target: StorageTarget.Secrets)),

        new(StorageProfile.AzureBlob, new("container", "StorageField_Container", Required: true, Example: "fotos")),
        new(StorageProfile.AzureBlob, new("connection_string", "StorageField_ConnectionString", StorageFieldKind.Password, true, Target: StorageTarget.Secrets)),

        new(StorageProfile.GoogleCloudStorage, new("bucket", "StorageField_Bucket", Required: true, Example: "fotos")),
        new(StorageProfile.GoogleCloudStorage, new("service_account", "StorageField_ServiceAccount", StorageFieldKind.Multiline, true, Target: StorageTarget.Secrets, Json: true)),

        new(StorageProfile.Dropbox, new("app_key", "StorageField_AppKey", Required: true)),
        new(StorageProfile.Dropbox, new("app_secret", "StorageField_AppSecret", StorageFieldKind.Password, true, Target: StorageTarget.Secrets)),
        new(StorageProfile.Dropbox, new("refresh_token", "StorageField_RefreshToken", StorageFieldKind.Password, true, Target: StorageTarget.Secrets)),

        new(StorageProfile.OneDrive, new("client_id", "StorageField_ClientId", Required: true)),
        new(StorageProfile.OneDrive, new("refresh_token", "StorageField_RefreshToken", StorageFieldKind.Password, true, Target: StorageTarget.Secrets)),

        new(StorageProfile.Rclone, new("token", "StorageField_Token", StorageFieldKind.Multiline, true, Target: StorageTarget.Secrets, Hint: "StorageHint_RcloneToken", Backend: "dropbox", Json: true)),
        new(StorageProfile.Rclone, new("token", "StorageField_Token", StorageFieldKind.Multiline, true, Target: StorageTarget.Secrets, Hint: "StorageHint_RcloneToken", Backend: "onedrive", Json: true)),
        new(StorageProfile.Rclone, new("drive_type", "StorageField_DriveType", StorageFieldKind.Choice, Example: "personal", Choices: ["personal", "business", "documentLibrary"], Backend: "onedrive")),
        new(StorageProfile.Rclone, new("drive_id", "StorageField_DriveId", Advanced: true, Backend: "onedrive")),
        new(StorageProfile.Rclone, new("token", "StorageField_Token", StorageFieldKind.Multiline, true, Target: StorageTarget.Secrets, Hint: "StorageHint_RcloneToken", Backend: "drive", Json: true)),
        new(StorageProfile.Rclone, new("root_folder_id", "StorageField_RootFolderId", Advanced: true, Backend: "drive")),
        new(StorageProfile.Rclone, new("apple_id", "StorageField_AppleId", Required: true, Backend: "iclouddrive")),
        new(StorageProfile.Rclone, new("password", "StorageField_Password", StorageFieldKind.Password, true, Target: StorageTarget.Secrets, Backend: "iclouddrive")),
        new(StorageProfile.Rclone, new("trust_token", "StorageField_TrustToken", StorageFieldKind.Password, Advanced: true, Target: StorageTarget.Secrets, Backend: "iclouddrive")),
        new(StorageProfile.Rclone, new("username", "StorageField_Username", Required: true, Backend: "protondrive")),
        new(StorageProfile.Rclone, new("password", "StorageField_Password", StorageFieldKind.Password, true, Target: StorageTarget.Secrets, Backend: "protondrive")),
        new(StorageProfile.Rclone, new("email", "StorageField_Email", Required: true, Backend: "internxt")),
        new(StorageProfile.Rclone, new("password", "StorageField_Password", StorageFieldKind.Password, true, Target: StorageTarget.Secrets, Backend: "internxt")),
        new(StorageProfile.Rclone, new("user", "StorageField_Username", Required: true, Backend: "mega")),
        new(StorageProfile.Rclone, new("pass", "StorageField_Password", StorageFieldKind.Password, true, Target: StorageTarget.Secrets, Backend: "mega")),
        new(StorageProfile.Rclone, new("token", "StorageField_Token", StorageFieldKind.Multiline, true, Target: StorageTarget.Secrets, Hint: "StorageHint_RcloneToken", Backend: "pcloud", Json: true)),
        new(StorageProfile.Rclone, new("hostname", "StorageField_Region", StorageFieldKind.Choice, Example: "api.pcloud.com", Advanced: true, Choices: ["api.pcloud.com", "eapi.pcloud.com"], Backend: "pcloud")),
        new(StorageProfile.Rclone, new("host", "StorageField_Host", Required: true, Example: "ftp.example.com", Backend: "ftp")),
        new(StorageProfile.Rclone, new("user", "StorageField_Username", Backend: "ftp")),
        new(StorageProfile.Rclone, new("pass", "StorageField_Password", StorageFieldKind.Password, Target: StorageTarget.Secrets, Backend: "ftp")),
        new(StorageProfile.Rclone, new("port", "StorageField_Port", StorageFieldKind.Integer, Example: "21", Maximum: 65535, Advanced: true, Backend: "ftp")),
        new(StorageProfile.Rclone, new("explicit_tls", "StorageField_ExplicitTls", StorageFieldKind.Checkbox, Advanced: true, DefaultChecked: true, Backend: "ftp")),
        new(StorageProfile.Rclone, new("host", "StorageField_Host", Required: true, Example: "server.example.com", Backend: "sftp")),
        new(StorageProfile.Rclone, new("user", "StorageField_Username", Required: true, Backend: "sftp")),
        new(StorageProfile.Rclone, new("pass", "StorageField_Password", StorageFieldKind.Password, Target: StorageTarget.Secrets, Backend: "sftp")),
        new(StorageProfile.Rclone, new("key_pem", "StorageField_PrivateKey", StorageFieldKind.Multiline, Advanced: true, Target: StorageTarget.Secrets, Backend: "sftp")),
        new(StorageProfile.Rclone, new("port", "StorageField_Port", StorageFieldKind.Integer, Example: "22", Maximum: 65535, Advanced: true, Backend: "sftp"))
    ];

    /// <summary>
    /// The match is exact and case-sensitive; a null or unknown id gives null, and only the first
    /// adapter with that id is returned.
    /// </summary>
    public static StorageAdapter? Find(string? id) => All.FirstOrDefault(adapter => adapter.Id == id);

    /// <summary>The rclone back end of an adapter, or null when it is not reached through rclone.</summary>
    public static string? Backend(StorageAdapter adapter) => Backends.GetValueOrDefault(adapter.Id);

    /// <summary>
    /// The fields to fill for an adapter in a profile: those of the profile, of the adapter's rclone back end,
    /// and whose condition the current settings meet (an unset choice counts as its first example).
    /// </summary>
    public static IEnumerable<StorageField> Visible(StorageAdapter adapter, StorageProfile profile, IReadOnlyDictionary<string, string> settings)
    {
        // Only the Rclone profile looks up a back end. Example: the Dropbox adapter with
        // StorageProfile.Dropbox gets null and so the native app_key, app_secret and refresh_token
        // fields, but with StorageProfile.Rclone it gets "dropbox" and only the token field.
        var backend = profile == StorageProfile.Rclone ? Backend(adapter) : null;
        // The list is built once here because the condition below searches it again to find a
        // default value.
        var entries = Catalog.Where(entry => entry.Profile == profile && entry.Field.Backend == backend).ToList();
        // The condition uses the setting's value, or, when the key is missing, the Example of the
        // field with that key in the same list. Example for S3: with no provider set, the default
        // "AWS" shows region_name and hides endpoint_url; with "Other", only endpoint_url is
        // shown. A provider stored as "" is not missing, so it hides both fields.
        return entries
            .Where(entry => entry.WhenKey is null || (settings.GetValueOrDefault(entry.WhenKey)
                ?? entries.FirstOrDefault(other => other.Field.Key == entry.WhenKey)?.Field.Example) == entry.WhenValue)
            .Select(entry => entry.Field);
    }

    /// <summary>Profiles that may only write, or delete sources, inside an area that belongs to Ixvotix alone.</summary>
    public static bool UsesExclusiveArea(StorageProfile profile) =>
        profile is StorageProfile.Rclone or StorageProfile.Dropbox or StorageProfile.OneDrive;

    /// <summary>An output on such a profile is always written in the exclusive area.</summary>
    public static bool NeedsExclusiveArea(StorageProfile profile, bool output) => output && UsesExclusiveArea(profile);

    /// <summary>A local root is always a path; elsewhere the account root serves unless an exclusive area is claimed.</summary>
    public static bool NeedsPath(StorageProfile profile, bool exclusive) => profile == StorageProfile.Local || exclusive;
}
