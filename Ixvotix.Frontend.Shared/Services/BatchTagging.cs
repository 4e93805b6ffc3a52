/*
 * Holds the name, description and color values for one tag as a single immutable record.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record TagInput(string Name, string Description, string Color);
