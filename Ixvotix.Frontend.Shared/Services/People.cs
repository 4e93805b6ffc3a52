namespace Ixvotix.Frontend.Shared.Services;

/// A cluster of mutually similar faces.
public record FaceGroup(
    int Cluster,
    int Count,
    IReadOnlyList<FaceSample> Samples);

/// One face with a thumbnail of its crop.
public record FaceSample(
    long FaceId,
    long MediaItemId,
    PersonAvatar Avatar);

/// A naming decision: label a cluster with a (new or existing) person.
public record FaceNaming(
    int? Cluster,
    long? FaceId,
    string Name,
    long? PersonId);
