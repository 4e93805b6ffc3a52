/*
 * Records for admin requests: starting an execution of a given type, and a coded workspace action.
 */
using System.Text.Json;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Only Type is required; every other field defaults to null.
/// </summary>
public record NewExecution(string Type, string? PersonName = null, string? Profile = null, long? EngineId = null, string? Scope = null, string? TimeZone = null, IReadOnlyList<long>? MediaItemIds = null);
public record WorkspaceAction(string Code, long? Id = null, IReadOnlyList<RuleUsage>? Usages = null, IReadOnlyList<RuleProblem>? Problems = null);
