/*
 * Defines immutable records for a shared event, with its time span and list of media items.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Services;

public record SharedEvent(
    string EventName,
    DateTime Start,
    DateTime End,
    IReadOnlyList<SharedMediaItem> MediaItems
);

/// <summary>
/// Each item carries only metadata; HasThumbnail is just a flag.
/// </summary>
public record SharedMediaItem(
    long Id,
    string Name,
    DateTime Date,
    bool HasThumbnail
);
