/*
 * Immutable triple of rule set, rule and field strings, compared by value.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record RuleUsage(string RuleSet, string Rule, string Field);
