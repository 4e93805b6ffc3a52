/*
 * Pairs a list of media item ids with one tag id.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record MediaItemTagging(IReadOnlyList<long> MediaItemIds, long TagId);
