namespace Ixvotix.Frontend.Shared.Services;

/// <summary>One result page of a media-item search.</summary>
public record MediaItemSearchPage(string Code, bool GpsEnabled, IReadOnlyList<MediaItemMatch> Matches, int Total = 0, int Limit = 0, string Mode = "Standard", SemanticCoverage? Coverage = null);

/// <summary>The media page's search modes; a search page carries its mode by this name.</summary>
public enum MediaItemSearchMode { Standard, Semantic, Ai }
