/*
 * Immutable records that pair a storage adapter with its settings, scope, root and optional
 * credential data, and group such entries as sources and outputs.
 */
namespace Ixvotix.Frontend.Shared.Services;

public sealed record StorageProblem(bool IsOutput, int Number, string Key, string? Field = null);

public sealed record ConfiguredStorage(
    StorageAdapter Adapter,
    IReadOnlyDictionary<string, object?> Settings,
    string Scope,
    string Root,
    string? CredentialType = null,
    IReadOnlyDictionary<string, object?>? Secret = null,
    string? AccessId = null);

/// <summary>
/// Problem defaults to null when only the two lists are given.
/// </summary>
public sealed record StoragePreparation(
    IReadOnlyList<ConfiguredStorage> Sources,
    IReadOnlyList<ConfiguredStorage> Outputs,
    StorageProblem? Problem = null);
