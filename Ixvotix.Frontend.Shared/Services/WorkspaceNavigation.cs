namespace Ixvotix.Frontend.Shared.Services;

/// <summary>
/// The signed-in workspace the layout and the pages share: the tenants, the selected one and what the
/// user may do there. The layout sets it from the workspace selection, the dashboard refreshes it.
/// </summary>
public sealed class WorkspaceNavigation
{
    public bool SignedIn { get; private set; }
    public IReadOnlyList<TenantOption> Tenants { get; private set; } = [];
    public long? Selected { get; private set; }
    public string? Role { get; private set; }
    public bool IsIxvotixAdmin { get; private set; }
    public bool CanSeeEngines { get; private set; }
    public string? Version { get; private set; }

    /// <summary>Manages people and settings of the selected tenant: the Ixvotix admin or its tenant admin.</summary>
    public bool CanManage => Selected is not null
        && (IsIxvotixAdmin || Role is Roles.TenantAdmin or Roles.IxvotixAdmin);

    /// <summary>
    /// Raised after every Set and Update so that listeners can redraw.
    /// </summary>
    public event Action? Changed;

    /// <summary>Takes the selection the server returned; null means signed out.</summary>
    public void Set(WorkspaceSelection? selection)
    {
        SignedIn = selection is not null;
        Tenants = selection?.Tenants ?? [];
        Selected = selection?.SelectedTenant;
        Role = selection?.Role;
        IsIxvotixAdmin = selection?.IsIxvotixAdmin ?? false;
        CanSeeEngines = selection?.CanSeeEngines ?? false;
        Version = selection?.Version;
        Changed?.Invoke();
    }

    /// <summary>Takes tenants, selection and role from a loaded dashboard; null means signed out.</summary>
    public void Update(DashboardData? data)
    {
        if (data is null)
        {
            Set(null);
            return;
        }
        // CanSeeEngines and Version are left as the last Set gave them.
        SignedIn = true;
        Tenants = data.Tenants;
        Selected = data.SelectedTenant;
        Role = data.Role;
        // A dashboard can only raise the admin flag, never clear it. Only Set, or signing out,
        // resets it.
        IsIxvotixAdmin |= data.Role == Roles.IxvotixAdmin;
        Changed?.Invoke();
    }
}
