/*
 * Immutable record with value equality that pairs a position and duration with a class string and
 * a score.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record MediaItemSoundInfo(
	int Position,
	int Duration,
	string Class,
	double Score);
