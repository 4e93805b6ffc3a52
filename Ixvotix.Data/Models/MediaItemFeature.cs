using System;

namespace Ixvotix.Data.Models;

// Intensive analysis of a media item's final image: the scalar
// picture-quality measurements plus face detection and per-face analysis.
// One row per media item.
// The per-face detail lives separately, in MediaItemFace.
public partial class MediaItemFeature
{
    public long Id { get; set; }

    public long IdMediaItem { get; set; }

    public long IdTenant { get; set; }

    // Version of the analysis that produced this row
    public sbyte AnalyzerVersion { get; set; }

    // image measurements
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// Non-nullable strings. The null! initializer only quiets the compiler until the row is loaded
    /// or the caller sets a value.
    /// </summary>
    public string Orientation { get; set; } = null!;

    public double Brightness { get; set; }

    public double Overexposed { get; set; }

    public double Underexposed { get; set; }

    public double Contrast { get; set; }

    public double Sharpness { get; set; }

    public double ColorCast { get; set; }

    public string ColorCastChannel { get; set; } = null!;

    public bool Uniform { get; set; }

    public bool Grayscale { get; set; }

    public int FaceCount { get; set; }

    // skipped while clustering is engaged: the embedding generation
    // redetects at full resolution
    public bool FaceDetectionSkipped { get; set; }

    /// <summary>
    /// Not one of the schema's local times, so it is written with Kind Unspecified and always read
    /// back as Utc. No time-zone shift is applied either way.
    /// </summary>
    public DateTime CreationDate { get; set; }
}
