namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Camera and photo library of the device the app runs on. Only a phone host registers it; the media page
/// shows its device section when the service is present.
/// </summary>
public interface IDevicePhotoTools
{
    /// <summary>
    /// PrepareAsync's capture flag chooses taking a photo over picking one.
    /// </summary>
    bool CanCapture { get; }

    /// <summary>Takes (or picks) photos, tags them and files them into the album; the result key names the outcome.</summary>
    Task<string?> PrepareAsync(bool capture, string[] tags, bool gps, string album, Func<Task<DateTime?>> serverTime);

    /// <summary>Records a video and files it like a photo.</summary>
    Task<string?> RecordVideoAsync(string[] tags, bool gps, string album, Func<Task<DateTime?>> serverTime);
}
