/*
 * Renders a form that creates either invitation links (when Kind is "Invite") or share links for
 * one event (any other Kind), shows the new absolute link or a localized failure notice, and lists
 * existing links with revoke buttons. OnParametersSetAsync reloads the list only when Tenant or
 * EventId changes, and CreateAsync and RevokeAsync call the client and then reload through
 * LoadAsync. The busy flag disables the fieldset and the revoke buttons while a call runs. The
 * loaded field records the Tenant/EventId pair of the latest load, so a list result that arrives
 * after that pair has changed is dropped.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Ixvotix.Frontend.Shared.Controls;

public class LinkPanel : ComponentBase
{
    [CascadingParameter] private Services.Appearance Look { get; set; } = null!;
    [Inject] private Services.IIxvotixClient Client { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Parameter, EditorRequired] public long Tenant { get; set; }
    /// <summary>
    /// Only the exact value "Invite" selects invitation mode; every other value means share-link
    /// mode, which also needs EventId.
    /// </summary>
    [Parameter, EditorRequired] public string Kind { get; set; } = "Invite";
    [Parameter] public long? EventId { get; set; }

    private bool busy;
    /// <summary>
    /// Bound to the role select; the options come from Services.Roles.TenantRoles and are sent with
    /// each new invitation.
    /// </summary>
    private string role = "IxvotixUser";
    /// <summary>
    /// Parsed and formatted with the invariant culture; the input's max is 30 for invites and 90
    /// for shares, and that limit is set only on the HTML element.
    /// </summary>
    private int days = 7;
    private string? link;
    private string? notice;
    /// <summary>
    /// Id serves as the render key and the revoke target; Text is built once at load time, so it
    /// does not follow later changes to Look until the next load.
    /// </summary>
    private List<(long Id, string Text, DateTime Expires)> items = [];
    /// <summary>
    /// Null until the first parameter set, so the first OnParametersSetAsync always loads.
    /// </summary>
    private (long, long?)? loaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "link-panel");
        builder.OpenElement(2, "form");
        builder.AddAttribute(3, "class", "workspace-form");
        builder.AddAttribute(4, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));
        // Prevents the browser's native form submission so only CreateAsync handles the submit.
        builder.AddEventPreventDefaultAttribute(5, "onsubmit", true);
        builder.OpenElement(6, "fieldset");
        // A disabled fieldset disables every control inside it, including the submit button, while
        // a call is in progress.
        builder.AddAttribute(7, "disabled", busy);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "form-columns");
        if (Kind == "Invite")
        {
            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "class", "field");
            builder.AddContent(12, Look["Role"]);
            builder.AddMarkupContent(13, " ");
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "value", BindConverter.FormatValue(role));
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => role = value, role));
            builder.SetUpdatesAttributeName("value");
            foreach (var option in Services.Roles.TenantRoles)
            {
                builder.OpenElement(17, "option");
                builder.AddAttribute(18, "value", option);
                builder.AddContent(19, Look["Role_" + option]);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(20, "label");
        builder.AddAttribute(21, "class", "field");
        builder.AddContent(22, Look["LinkDays"]);
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "number");
        builder.AddAttribute(25, "min", "1");
        builder.AddAttribute(26, "max", Kind == "Invite" ? 30 : 90);
        builder.AddAttribute(27, "required");
        builder.AddAttribute(28, "value", BindConverter.FormatValue(days, CultureInfo.InvariantCulture));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => days = value, days, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, " ");
        builder.OpenElement(31, "div");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "submit");
        builder.AddAttribute(34, "class", "primary-button");
        builder.OpenComponent<Glyph>(35);
        builder.AddComponentParameter(36, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(37, " ");
        builder.AddContent(38, Look[Kind == "Invite" ? "InviteCreate" : "ShareCreate"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (link is not null)
        {
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "class", "notice");
            builder.AddAttribute(41, "role", "status");
            builder.AddContent(42, Look[Kind == "Invite" ? "InviteCreated" : "ShareCreated"]);
            builder.CloseElement();
            builder.AddMarkupContent(43, " ");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "class", "link-field");
            builder.AddAttribute(46, "readonly");
            builder.AddAttribute(47, "value", link);
            builder.AddAttribute(48, "aria-label", Look["LinkAddress"]);
            builder.AddAttribute(49, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, SelectAll));
            builder.CloseElement();
        }

        if (notice is not null)
        {
            builder.OpenElement(50, "p");
            builder.AddAttribute(51, "class", "notice warning-notice");
            builder.AddAttribute(52, "role", "status");
            // notice holds a localization key such as "WorkspaceAction_Invalid", not display text.
            builder.AddContent(53, Look[notice]);
            builder.CloseElement();
        }

        if (items.Count > 0)
        {
            builder.OpenElement(54, "ul");
            builder.AddAttribute(55, "class", "link-list");
            foreach (var item in items)
            {
                builder.OpenElement(56, "li");
                // Keying by link Id lets the diff keep each row matched to its link when the list
                // is reloaded.
                builder.SetKey(item.Id);
                builder.OpenElement(57, "span");
                builder.AddContent(58, item.Text);
                builder.AddMarkupContent(59, " · ");
                builder.AddContent(60, Look.Format("LinkExpires", Look.Time(item.Expires)));
                builder.CloseElement();
                builder.AddMarkupContent(61, " ");
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "secondary-button danger-button");
                builder.AddAttribute(65, "disabled", busy);
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(item.Id)));
                builder.AddContent(67, Look["LinkRevoke"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        var next = (Tenant, EventId);
        // A change of Kind alone does not trigger a reload; only Tenant and EventId are compared.
        if (loaded is { } done && done == next)
        {
            return;
        }

        loaded = next;
        // Clears the link and notice so text from the previous tenant or event is not shown.
        link = notice = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Snapshot of the parameter pair; if Tenant 1 is loading and Tenant changes to 2, loaded
        // becomes (2, null) and the late Tenant 1 result fails the check below and is discarded.
        var key = loaded;
        if (Kind == "Invite")
        {
            var result = await Client.LoadInvitationsAsync(Tenant);
            if (loaded != key)
            {
                return;
            }

            // A null result yields an empty list; Text is the localized role plus " · " and the
            // creator when CreatedBy is set.
            items = (result ?? [])
                .Select(x => (x.Id, Look["Role_" + x.Role] + (x.CreatedBy is null ? "" : " · " + x.CreatedBy), x.Expires))
                .ToList();
            return;
        }

        // In share mode without an event, items is left as it was.
        if (EventId is not { } id)
        {
            return;
        }

        var links = await Client.LoadShareLinksAsync(Tenant, id);
        if (loaded != key)
        {
            return;
        }

        // Revoked and expired share links are filtered out here by comparing Expires with
        // DateTime.UtcNow; the row text is the creation time.
        items = (links ?? [])
            .Where(x => !x.Revoked && x.Expires > DateTime.UtcNow)
            .Select(x => (x.Id, Look.Time(x.Created), x.Expires))
            .ToList();
    }

    private async Task CreateAsync()
    {
        // Ignores a second submit while the first is still running.
        if (busy)
        {
            return;
        }

        busy = true;
        try
        {
            // In share mode with no EventId no request is sent; the synthetic result has no token
            // and code "Invalid", which yields the notice key "WorkspaceAction_Invalid".
            var result = Kind == "Invite"
                ? await Client.CreateInvitationAsync(Tenant, new Services.InvitationRequest(role, days))
                : EventId is { } id
                    ? await Client.CreateShareLinkAsync(Tenant, id, new Services.ShareRequest(days))
                    : new Services.LinkCreated("Invalid", null);
            if (result.Token is { } token)
            {
                // Resolved against the app's base URI, so token "abc" in invite mode becomes the
                // base address followed by "invite/abc".
                link = Navigation.ToAbsoluteUri((Kind == "Invite" ? "invite/" : "share/") + token).AbsoluteUri;
                notice = null;
                await LoadAsync();
                return;
            }

            notice = "WorkspaceAction_" + result.Code;
        }
        finally
        {
            // Resets busy even when a client call throws; the exception still propagates to the
            // caller.
            busy = false;
        }
    }

    private async Task RevokeAsync(long id)
    {
        // Unlike CreateAsync there is no busy check here; repeat clicks are prevented only because
        // the revoke buttons render disabled while busy.
        busy = true;
        try
        {
            if (Kind == "Invite")
            {
                await Client.RevokeInvitationAsync(Tenant, id);
            }
            else
            {
                await Client.RevokeShareLinkAsync(Tenant, id);
            }

            // Reloading refreshes the list; in share mode LoadAsync hides revoked links
            // client-side, so the revoked row disappears if the server reports it as revoked.
            await LoadAsync();
        }
        finally
        {
            busy = false;
        }
    }

    private static void SelectAll()
    {
    }
}
