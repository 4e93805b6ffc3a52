namespace Ixvotix.Data.Models;

// One detected face on a media item: box plus the face analysis,
// and the embedding vector. IdPerson stays null until a
// face is assigned - confirmed by the user or by an auto-clustering pass.
public partial class MediaItemFace
{
    public long Id { get; set; }

    public long IdMediaItem { get; set; }

    // Redundant with the item's tenant, but kept on the row so the vectors
    // stay filterable even if the item's own tenant ever changes scheme.
    public long IdTenant { get; set; }

    /// <summary>
    /// Kept apart from Position, which holds the display order within the item.
    /// </summary>
    public int FaceIndex { get; set; }

    public double BoxLeft { get; set; }

    public double BoxTop { get; set; }

    public double BoxWidth { get; set; }

    public double BoxHeight { get; set; }

    public double DetectionScore { get; set; }

    public long? IdPerson { get; set; }

    // face analysis
    public double? EyeBlink { get; set; }

    /// <summary>
    /// The yes/no results are nullable like the scores beside them, so null stays distinct from
    /// false.
    /// </summary>
    public bool? EyesClosed { get; set; }

    public double? Smile { get; set; }

    public bool? Smiling { get; set; }

    public double? MouthOpen { get; set; }

    // head pose, degrees; Yaw = turned left/right, Pitch = up/down, Roll = tilted
    public double? Yaw { get; set; }

    public double? Pitch { get; set; }

    public double? Roll { get; set; }

    public bool? LookingAway { get; set; }

    public bool Cropped { get; set; }

    public double Sharpness { get; set; }

    public double Brightness { get; set; }

    /// <summary>
    /// Raw embedding bytes. Nothing in this class fixes their length or element type.
    /// </summary>
    public byte[]? Vector { get; set; }

    // facial-identity cluster (per tenant); NULL = unclustered
    public int? Cluster { get; set; }

    // position in the loaded collection = display order within the item
    public int? Position { get; set; }

    // video track-pass chain (spell): faces of consecutive keyframes -> one
    // person occurrence; distinct per spell even when both claim the same person
    public int? Track { get; set; }
}
