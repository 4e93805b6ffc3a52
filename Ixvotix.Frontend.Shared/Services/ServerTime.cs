namespace Ixvotix.Frontend.Shared.Services;

/// <summary>The server's current UTC instant, in Unix milliseconds.</summary>
public record ServerTime(long UnixMilliseconds);

/// <summary>A server-computed camera-time correction with its evidence.</summary>
/// <param name="Kind">clock-skew or timezone-shift.</param>
/// <param name="Seconds">Shift to add to the camera time.</param>
/// <param name="Evidence">Number of confirmed app-camera pairs.</param>
/// <param name="Pairs">The pairs used, when sent.</param>
public record TimeSuggestion(string Kind, int Seconds, int Evidence,
    IReadOnlyList<SuggestionPair>? Pairs = null);

/// <summary>Confirmed pictures from which a time correction was calculated.</summary>
public record SuggestionPair(long CameraMediaItem, long AppMediaItem, int Seconds);
