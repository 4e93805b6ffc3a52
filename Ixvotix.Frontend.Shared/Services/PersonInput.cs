/*
 * Immutable name and display name pair with value-based equality from the record type.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record PersonInput(string Name, string DisplayName);
