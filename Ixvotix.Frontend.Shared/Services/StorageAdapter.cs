namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// A storage back end.
/// </summary>
public sealed record StorageAdapter(
    string Id,
    string Name,
    StorageProfile Profile,
    StorageProfile? NativeProfile = null)
{
    /// <summary>The service identifier; SCP is handled as FTP.</summary>
    public string Service => Id == "SCP" ? "FTP" : Id;
}
