using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>The signed-in workspace selection: the tenants available, which one is in effect, and the
/// access the active tenant yields.</summary>
public record WorkspaceSelection(IReadOnlyList<TenantOption> Tenants, long? SelectedTenant,
    bool CanSeeEngines = false, string? Role = null, bool IsIxvotixAdmin = false, string? Version = null,
    bool TwoFactorSetupRequired = false);

/// <summary>A queued activity entry; CanCancel tells whether it may still be cancelled.</summary>
public record ActivityRequest(long Id, string Type, string State, System.DateTime Created, System.DateTime Planned,
    long? RunId, bool CanCancel, string? Engine = null);
