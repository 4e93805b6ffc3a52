/*
 * Defines an immutable record holding one trend entry's rank, tier, score, search count,
 * visibility flags and answer tallies.
 */
using System.Net.Http.Json;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Services;

public record AiFindingTrend(
    long Id, string? De, string? En, string? Check,
    int Rank, string? Tier, double Score, int Searches,
    DateTime? LastSearch, bool Pinned, bool Hidden, bool InTop,
    int Yes, int Answered);
