/*
 * Per-tenant settings: detection size or original-size flag, GPS extraction, nightly maintenance,
 * thumbnails, AI background work with an optional time window, time zone, sound analysis and
 * transcription, plus the config's output folders and job source configs.
 */
namespace Ixvotix.Data.Models;

public class Config {
    public long Id { get; set; }

    public int DetectionWidth { get; set; }

    public int DetectionHeight { get; set; }

    public bool DetectionUseOriginalSize { get; set; }

    public bool ExtractGps { get; set; }

    public bool NightlyMaintenance { get; set; }

    public bool Thumbnails { get; set; }

    /// <summary>
    /// Enabled by default, unlike the other switches here.
    /// </summary>
    public bool AiBackground { get; set; } = true;

    public TimeOnly? AiBackgroundFrom { get; set; }

    public TimeOnly? AiBackgroundTo { get; set; }

    public string TimeZone { get; set; }

    public bool SoundAnalysis { get; set; }

    public bool Transcription { get; set; }

    public virtual Tenant IdNavigation { get; set; } = null!;

    public virtual ICollection<BaseOutputFolder> BaseOutputFolder { get; set; } = new List<BaseOutputFolder>();

    public virtual ICollection<JobSourceConfig> JobSourceConfig { get; set; } = new List<JobSourceConfig>();
}
