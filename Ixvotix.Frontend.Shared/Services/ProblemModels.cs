/*
 * Immutable data records: a page of problem media items with permission flags, a set of selected
 * item ids, and measured image features per item.
 */
using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Total is kept apart from MediaItems, so nothing here ties it to the list's Count.
/// </summary>
public record ProblemPage(
    bool CanDelete,
    bool CanAcknowledge,
    int Total,
    IReadOnlyList<ProblemMediaItem> MediaItems);

public record MediaItemSelection(IReadOnlyList<long> Ids);

public record MediaItemFeatureInfo(
    int Width, int Height, string Orientation,
    double Brightness, double Overexposed, double Underexposed,
    double Contrast, double Sharpness,
    double ColorCast, string ColorCastChannel,
    bool Uniform, bool Grayscale,
    int FaceCount, bool FaceDetectionSkipped);
