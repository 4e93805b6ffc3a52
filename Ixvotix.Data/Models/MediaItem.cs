using System;
using System.Collections.Generic;

namespace Ixvotix.Data.Models;

public partial class MediaItem
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long? IdEvent { get; set; }

    public string Name { get; set; } = null!;

    public string RelativeLocation { get; set; } = null!;

    public DateTime CreationDate { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    /// <summary>
    /// Null until a perceptual hash has been computed for the item.
    /// </summary>
    public long? PerceptualHash { get; set; }

    /// <summary>
    /// New items count as "Image" unless the caller sets another type.
    /// </summary>
    public string MediaType { get; set; } = "Image";

    public virtual MediaItemThumbnail? MediaItemThumbnail { get; set; }

    /// <summary>
    /// Null until the content has been hashed.
    /// </summary>
    public byte[]? ContentHash { get; set; }

    // timing
    public DateTime? CaptureTimeUtc { get; set; }

    public int? UtcOffset { get; set; }

    public string? TimeZoneName { get; set; }

    public string? TimeSource { get; set; }

    /// <summary>
    /// Not nullable, so a new item starts with a correction of 0.
    /// </summary>
    public int TimeCorrection { get; set; }

    public string? DeviceMake { get; set; }

    public string? DeviceModel { get; set; }

    public string? DeviceSerial { get; set; }

    /// <summary>
    /// GPS and clock readings are kept apart from CaptureTimeUtc; each stays null when that source
    /// gave nothing.
    /// </summary>
    public DateTime? GpsTimeUtc { get; set; }

    public DateTime? ClockTimeUtc { get; set; }

    // video properties
    public int? Duration { get; set; }

    public double? FrameRate { get; set; }

    public string? Codec { get; set; }

    public bool? HasAudio { get; set; }

    public int? Rotation { get; set; }

    // packed perceptual frame-hash sequence (clip search)
    public byte[]? FrameHashes { get; set; }

    // when the frame-level intensive analysis persisted its results (null =
    // not analyzed); drives resume-after-crash and "analyzed" search
    public DateTime? IntensiveAnalysisTime { get; set; }

    // when the sound analysis persisted (null = not analyzed); independent of the
    // intensive pass so each can resume and re-run on its own
    public DateTime? SoundAnalysisTime { get; set; }

    public virtual ICollection<MediaItemEmbedding> MediaItemEmbedding { get; set; } = new List<MediaItemEmbedding>();

    public virtual ICollection<MediaItemSound> MediaItemSound { get; set; } = new List<MediaItemSound>();

    public virtual ICollection<MediaItemTranscript> MediaItemTranscript { get; set; } = new List<MediaItemTranscript>();

    public virtual ICollection<Job> Job { get; set; } = new List<Job>();

    public virtual Event? IdEventNavigation { get; set; }

    public virtual Tenant IdTenantNavigation { get; set; } = null!;

    public virtual ICollection<PersonMediaItem> PersonMediaItem { get; set; } = new List<PersonMediaItem>();
    /// <summary>
    /// One row per output folder the file belongs in; see MediaItemBaseOutputFolder below.
    /// </summary>
    public virtual ICollection<MediaItemBaseOutputFolder> MediaItemBaseOutputFolder { get; set; } = new List<MediaItemBaseOutputFolder>();
    public virtual ICollection<MediaItemTag> MediaItemTag { get; set; } = new List<MediaItemTag>();
}

// A media file's presence in one output folder (base output folder x subfolder).
// Maintained by the sorting execution (expected) and the health check (present/missing).
public partial class MediaItemBaseOutputFolder
{
    public long Id { get; set; }

    public long IdTenant { get; set; }

    public long IdMediaItem { get; set; }

    public long IdBaseOutputFolder { get; set; }

    /// <summary>
    /// Location inside this output folder, kept apart from the item's own RelativeLocation.
    /// </summary>
    public string RelativeLocation { get; set; } = null!;

    // true = the file was last seen on disk at this location; false = missing;
    // null = not yet checked for this location.
    public bool? Present { get; set; }

    /// <summary>
    /// Goes with Present: stays null as long as this location was never checked.
    /// </summary>
    public DateTime? CheckedAt { get; set; }

    public virtual BaseOutputFolder? BaseOutputFolder { get; set; }

    public virtual MediaItem? MediaItem { get; set; }
    public virtual Tenant? IdTenantNavigation { get; set; }
}
