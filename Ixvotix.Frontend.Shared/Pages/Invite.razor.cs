/*
 * Loads an invitation by its route token, then lets the visitor accept it with a username, names
 * and password through the injected client, turning each result code into a message key.
 */
using Ixvotix.Frontend.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace Ixvotix.Frontend.Shared.Pages;

public partial class Invite
{
    private InvitationInfo? info;
    private bool busy;
    private bool signedIn;
    private string? notice;
    private string? done;

    [CascadingParameter]
    private Appearance Look { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IIxvotixClient Client { get; set; } = null!;

    [Parameter]
    public string Token { get; set; } = "";

    private string username = "";
    private string first = "";
    private string last = "";
    private string password = "";

    protected override async Task OnParametersSetAsync()
    {
        var loaded = await Client.LoadInvitationAsync(Token);
        // A null load falls back to an all-false invitation, so info is non-null once loading
        // finishes.
        info = loaded ?? new InvitationInfo(false, null, null, false);
        signedIn = info.SignedIn;
    }

    private async Task AcceptAsync()
    {
        // Ignores repeat clicks while an accept is pending; the finally block clears the flag even
        // when the call throws.
        if (busy) return;
        busy = true;
        try
        {
            var body = new InvitationAccept(username, first, last, password);
            var result = await Client.AcceptInvitationAsync(Token, body);
            // Only these two codes count as success; any other code becomes a notice key.
            if (result.Code is "InvitationAccepted" or "InvitationAccountCreated")
            {
                done = ($"WorkspaceAction_{result.Code}");
                return;
            }
            notice = $"WorkspaceAction_{result.Code}";
        }
        finally
        {
            busy = false;
        }
    }
}
