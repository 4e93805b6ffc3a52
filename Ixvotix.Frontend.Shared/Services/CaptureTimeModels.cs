namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// The capture moment of a media item. Offset is null when not known; Zone is
/// the time zone name the shown times belong to.
/// </summary>
public record MediaItemCaptureTime(
    DateTime? Utc,
    int? Offset,
    string? Zone,
    string Source,
    int Correction,
    string Device);
