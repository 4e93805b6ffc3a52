namespace Ixvotix.Frontend.Shared.Services;

/// <summary>Maps every application location to the handbook text that explains it. The slugs are
/// part of the handbook's contract with the chapter Markdown files.</summary>
public static class HelpLinks
{
    /// <summary>
    /// These German slugs must match the handbook's chapter files. Renaming one breaks every link
    /// built from it.
    /// </summary>
    public const string Handbook = "hilfe";
    public const string Adapters = "hilfe/speicheradapter";
    public const string Installation = "hilfe/installation";
    public const string Hardware = "hilfe/hardware";

    /// <summary>The English twin of a handbook page, or the German page itself.</summary>
    public static string InLanguage(string page, string language) =>
        language == "en" ? $"{page}/en" : page;

    /// <summary>
    /// The adapter section that explains one storage kind's fields, permissions and limits.
    /// Exclusive access lives on the write profile, so its profile has a section of its own.
    /// </summary>
    public static string StorageSection(StorageProfile profile, bool exclusive) => profile switch
    {
        StorageProfile.FileSystem or StorageProfile.Smb => "dateisystem-und-smb",
        StorageProfile.WebDav => "webdav-luckycloud-und-ionos-hidrive",
        StorageProfile.Rclone => exclusive
            ? "exklusive-rclone-schreibprofile" : "ftp-und-cloud-laufwerke-über-rclone",
        StorageProfile.Dropbox => "dropbox-mit-schreibzugriff",
        StorageProfile.OneDrive => "onedrive-personal-mit-schreibzugriff",
        StorageProfile.S3 => "amazon-s3",
        StorageProfile.Azure => "azure-blob-storage",
        StorageProfile.Gcs => "google-cloud-storage",
        _ => "speicheradapter-konfigurieren"
    };
}
