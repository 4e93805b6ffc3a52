/*
 * Immutable record with value equality that pairs a position and duration with text and a language
 * string.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record MediaItemTranscriptInfo(
	int Position,
	int Duration,
	string Text,
	string Language);
