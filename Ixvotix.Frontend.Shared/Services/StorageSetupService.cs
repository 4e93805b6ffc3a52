/*
 * Carries a storage definition to a live test and back: From flattens a SetupSource or SetupOutput
 * into a record, and ToStorage rebuilds the matching subtype from it.
 */
using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>A source or output storage definition sent to a live storage test.</summary>
public sealed record StorageTestRequest(string AdapterType, bool UseNative, string Path, bool ExclusiveIxvotixArea,
    Dictionary<string, string> Settings, bool Output, bool DeleteSourceFiles, int CountImages = 0)
{
    /// <summary>
    /// Settings is copied into a new ordinal dictionary; DeleteSourceFiles and CountImages are kept
    /// only for sources and are forced to false and 0 for outputs.
    /// </summary>
    public static StorageTestRequest From(SetupStorage storage, int countImages = 0) => new(
        storage.AdapterType, storage.UseNative, storage.Path, storage.ExclusiveIxvotixArea,
        new Dictionary<string, string>(storage.Settings, System.StringComparer.Ordinal),
        Output: storage is SetupOutput,
        DeleteSourceFiles: storage is SetupSource ds && ds.DeleteSourceFiles,
        CountImages: storage is SetupSource ? countImages : 0);

    public SetupStorage ToStorage()
    {
        // Output decides the subtype, so a storage passed through From comes back as the same
        // kind.
        SetupStorage storage = Output ? new SetupOutput() : new SetupSource { DeleteSourceFiles = DeleteSourceFiles };
        storage.AdapterType = AdapterType; storage.UseNative = UseNative; storage.Path = Path;
        storage.ExclusiveIxvotixArea = ExclusiveIxvotixArea;
        // A null Settings becomes an empty ordinal dictionary.
        storage.Settings = new(Settings ?? new(), System.StringComparer.Ordinal);
        return storage;
    }
}

/// <summary>Result of a live storage test run.</summary>
public sealed record StorageTestResult(bool Ok, string Code, string? Detail = null,
    string? Field = null,
    IReadOnlyList<string>? Notes = null,
    string? DetailData = null,
    int? Images = null);
