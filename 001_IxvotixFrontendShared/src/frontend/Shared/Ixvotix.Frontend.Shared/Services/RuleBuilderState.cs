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
