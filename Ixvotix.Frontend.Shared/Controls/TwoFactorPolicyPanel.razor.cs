/*
 * Loads the two-factor policy into two editable flags on init and saves them back. The stored
 * policy is replaced only when the save returns Saved.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

public partial class TwoFactorPolicyPanel : ComponentBase
{
    [CascadingParameter] private Appearance? Look { get; set; }
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    private TwoFactorPolicy? policy;
    private bool ixvotixAdmins, tenantAdmins, busy;
    private string? notice;
    protected override async Task OnInitializedAsync()
    {
        policy = await Client.LoadTwoFactorPolicyAsync();
        // A null load leaves both flags false.
        if (policy is not null) { ixvotixAdmins = policy.IxvotixAdmins; tenantAdmins = policy.TenantAdmins; }
    }
    private async Task SaveAsync()
    {
        if (busy) return;
        busy = true;
        try
        {
            var result = await Client.SaveTwoFactorPolicyAsync(new TwoFactorPolicy(ixvotixAdmins, tenantAdmins));
            // A success also sets a notice, WorkspaceAction_Saved.
            notice = "WorkspaceAction_" + result.Code;
            if (result.Code == "Saved")
                policy = new TwoFactorPolicy(ixvotixAdmins, tenantAdmins);
        }
        finally { busy = false; }
    }
}
