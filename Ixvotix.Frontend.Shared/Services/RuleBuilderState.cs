namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// A problem with a rule, identified by the rule index and, where it
/// concerns a single criterion, the criterion index.
/// </summary>
public record RuleProblem(
    int Rule,
    int? Criterion,
    string Key,
    string? Detail = null,
    bool Warning = false);

/// <summary>A field a widget can target, with the value kind it produces.</summary>
public record RuleField(string Path, RuleValueKind Kind);

/// <summary>How a criterion's value is entered and stored: no value, a string, an ISO date, a number, a flag, a list or raw JSON.</summary>
public enum RuleValueKind { None, Text, Date, Number, Boolean, List, Json }
