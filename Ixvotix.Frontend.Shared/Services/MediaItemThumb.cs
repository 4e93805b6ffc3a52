/*
 * Immutable record holding an id, name, date, event and thumbnail string, compared by value.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record MediaItemThumb(long Id, string Name, DateTime Date, string Event, string Thumbnail);
