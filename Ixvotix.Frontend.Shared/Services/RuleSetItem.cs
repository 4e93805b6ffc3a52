/*
 * Immutable record with a rule set's id, name, active flag, output folder id and text, Rules count
 * value and tags.
 */
namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Record equality compares Tags by list reference, so equal contents in different lists are
/// unequal.
/// </summary>
public record RuleSetItem(long Id, string Name, bool IsActive,
    long OutputFolderId, string OutputFolder, int Rules,
    IReadOnlyList<string> Tags);
