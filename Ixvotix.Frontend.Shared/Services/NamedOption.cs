/*
 * Immutable id and name pair; two instances are equal when both values match.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record NamedOption(long Id, string Name);
