/*
 * Immutable record naming one storage location by name, type and path.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record StorageSummary(string Name, string Type, string Path);
