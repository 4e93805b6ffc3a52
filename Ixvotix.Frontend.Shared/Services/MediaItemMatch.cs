/*
 * Immutable value record for one media item, with optional match details.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Trailing members default to null, except MediaType, which defaults to "Image".
/// </summary>
public record MediaItemMatch(
    long Id,
    string Name,
    DateTime Date,
    string Event,
    string Path,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> People,
    double? Latitude,
    double? Longitude,
    string? Thumbnail = null,
    string? Reason = null,
    double? Score = null,
    string? Source = null,
    DateTime? CheckedAt = null,
    string MediaType = "Image",
    int? Duration = null,
    int? Position = null);
