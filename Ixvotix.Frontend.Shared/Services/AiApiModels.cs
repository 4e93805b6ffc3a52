/*
 * Positional records for AI finding lists, first-check progress counts, search availability and
 * search or correction requests; AiFirstCheckProgress is nested in both page and summary records.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Wire records exchanged with the AI API.
/// </summary>
public record AiFirstCheckProgress(int MediaItems, int Done, int Failed, bool Enabled);

public record AiFindingsPage(IReadOnlyList<AiFindingTrend> Findings, AiFirstCheckProgress Progress, bool CanEdit);

public record AiFindingFlags(bool Pinned, bool Hidden);

public record AiTrendSummary(IReadOnlyList<AiFindingTrend> Top, AiFirstCheckProgress Progress);

public record SemanticCoverage(int WithVector, int MediaItems);

/// <summary>
/// CanAnalyze is false when a constructor call omits it, as is Recheck in AiSearchRequest.
/// </summary>
public record SearchAvailability(bool Semantic, bool Ai, SemanticCoverage Coverage, bool CanAnalyze = false);

public record AiSearchRequest(string Query, string Language, bool Recheck = false);

public record AiFindingCorrection(bool Answer);
