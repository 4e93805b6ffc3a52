/*
 * Defines immutable records describing a media item, with its video metadata and flagged problems,
 * plus mutable draft classes for editing rules made of criteria. In MediaItemDetails, the trailing
 * parameters are optional: MediaType defaults to "Image", and MissingLocations, Capture and Video
 * default to null. The drafts expose settable properties, and their Clone methods return copies
 * whose lists can be edited without changing the source.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record MediaItemVideoInfo(int Duration,
    double? FrameRate,
    string? Codec,
    bool HasAudio,
    int Rotation,
    string? StreamAddress,
    DateTime? IntensiveAnalysisTime,
    DateTime? SoundAnalysisTime,
    IReadOnlyList<MediaItemSoundInfo> Sounds,
    IReadOnlyList<MediaItemTranscriptInfo> Transcript);

public record MediaItemProblemInfo(string Code, double? Value, bool Acknowledged);

public record MediaItemDetails(long Id,
    string Name,
    DateTime Date,
    string? Event,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> People,
    IReadOnlyList<string> Locations,
    double? Latitude,
    double? Longitude,
    MediaItemFeatureInfo? Features,
    IReadOnlyList<MediaItemFaceInfo> Faces,
    IReadOnlyList<MediaItemProblemInfo> Problems,
    string? Thumbnail,
    IReadOnlyList<string>? MissingLocations = null,
    string MediaType = "Image",
    MediaItemCaptureTime? Capture = null,
    MediaItemVideoInfo? Video = null);

public sealed class CriterionDraft
{
    public bool NumericItems { get; set; }

    /// <summary>
    /// Copies Items into a new list, so adding or removing items on the clone leaves the original's
    /// list untouched; the other members are strings, bools and an enum, which copy by value or are
    /// immutable.
    /// </summary>
    public CriterionDraft Clone()
    {
        return new CriterionDraft
        {
            Field = Field,
            Operator = Operator,
            Kind = Kind,
            Text = Text,
            Flag = Flag,
            Items = Items.ToList(),
            NumericItems = NumericItems
        };
    }

    public string Field { get; set; } = "";

    public string Operator { get; set; } = "eq";

    public RuleValueKind Kind { get; set; } = RuleValueKind.Text;

    public string Text { get; set; } = "";

    public bool Flag { get; set; } = true;

    public List<string> Items { get; set; } = new();
}

public sealed class RuleDraft
{
    /// <summary>
    /// Clones each criterion through CriterionDraft.Clone into a new list, so the copy shares no
    /// criterion objects or item lists with the source.
    /// </summary>
    public RuleDraft Clone()
    {
        return new RuleDraft
        {
            Name = Name,
            PathMask = PathMask,
            Criteria = Criteria.Select(x => x.Clone()).ToList()
        };
    }

    public string Name { get; set; } = "";

    public List<CriterionDraft> Criteria { get; set; } = new();

    public string PathMask { get; set; } = "";
}
