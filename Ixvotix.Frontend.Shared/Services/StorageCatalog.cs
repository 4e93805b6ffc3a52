namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
///     One setting in the catalog. Carries the server's DTO property name (<see cref="Key" />) and the
///     display metadata the form needs. <see cref="Advanced" /> fields are hidden behind the form's
///     show-all toggle; <see cref="Target" /> decides whether the value lands in plain configuration
///     (<see cref="StorageTarget.Config" />) or the secrets bag (<see cref="StorageTarget.Secrets" />).
/// </summary>
public sealed record StorageField(
    string Key,
    string Label,
    StorageFieldKind Kind = StorageFieldKind.Text,
    bool Required = false,
    string? Example = null,
    string? Pattern = null,
    int? Maximum = null,
    bool Advanced = false,
    bool DefaultChecked = false,
    StorageTarget Target = StorageTarget.Config,
    string[]? Choices = null,
    string? Hint = null,
    string? Backend = null,
    bool Json = false)
{
    /// <summary>
    ///     Maximum text length the form allows. Password and multiline fields get the larger limit,
    ///     all other fields the smaller one.
    /// </summary>
    public int MaximumLength =>
        Kind is StorageFieldKind.Password or StorageFieldKind.Multiline
            ? 16384
            : 1024;

    /// <summary>
    ///     True when the value belongs in the secrets bag.
    /// </summary>
    public bool IsSecret => Target != StorageTarget.Config;
}
