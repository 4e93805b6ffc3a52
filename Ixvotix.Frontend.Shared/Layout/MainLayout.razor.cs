/*
 * Builds the application shell by hand through a RenderTreeBuilder. It renders a header with a
 * brand link, a tenant selector and theme and language pickers, then a menu of tenant-scoped
 * links. The routed page body follows, wrapped in cascading appearance and selected-tenant values,
 * and then a footer, an optional tenant setup wizard and the error banner. On initialization the
 * component subscribes to appearance, workspace and navigation changes and loads the workspace for
 * the tenant named in the URL query, and every later navigation reloads it, with a counter that
 * discards stale results. After the first render it imports a JavaScript module that restores the
 * saved theme and language and reports the time zone, and later appearance changes are pushed back
 * to that module. Disposal removes the handlers, cancels pending loads by bumping the counter and
 * releases the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Layout;

/// <summary>
/// Layout component, so the routed page arrives as Body and is placed inside the main element
/// below.
/// </summary>
public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private WorkspaceNavigation Workspace { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private Appearance Look { get; set; } = default!;

    /// <summary>
    /// Stays null until the first-render import in OnAfterRenderAsync succeeds, and
    /// AppearanceChanged and DisposeAsync skip their JavaScript calls while it is null.
    /// </summary>
    private IJSObjectReference? module;
    /// <summary>
    /// Set by OpenTenantSetup and cleared by CloseTenantSetup, and the wizard is drawn only when
    /// this is true and the user is also signed in and an admin.
    /// </summary>
    private bool showTenantSetup;
    /// <summary>
    /// Only affects mobile clients: the header button toggles it and clicking any menu link clears
    /// it.
    /// </summary>
    private bool showMenu;
    /// <summary>
    /// Incremented at the start of every LoadWorkspaceAsync and on disposal, so a load whose
    /// captured value no longer matches drops its result.
    /// </summary>
    private int navigationVersion;

    /// <summary>
    /// With tenant 7 selected this is "?tenant=7", and with no selection it is Navigation.BaseUri,
    /// because TenantLink has no path to return.
    /// </summary>
    private string DashboardLink => TenantLink(string.Empty);

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match frames between
    /// renders, and frames inside loops reuse the same numbers for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ixvotix");
        // Theme and language sit on the outermost element, so each appearance change restyles and
        // relabels the whole shell on the next render.
        builder.AddAttribute(2, "data-theme", Look.Theme);
        builder.AddAttribute(3, "lang", Look.Language);

        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "skip-link");
        builder.AddAttribute(6, "href", "#main-content");
        builder.AddContent(7, Look["SkipToContent"]);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "site-header");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "site-header-inner");

        builder.OpenElement(13, "a");
        builder.AddAttribute(14, "class", "brand");
        builder.AddAttribute(15, "href", DashboardLink);
        builder.AddAttribute(16, "aria-label", "Ixvotix");
        builder.AddMarkupContent(17, "<img src=\"_content/Ixvotix.Frontend.Shared/ixvotix-mark.svg\" width=\"38\" height=\"38\" alt>\n");
        builder.AddMarkupContent(18, "<span>Ixvotix<span class=\"brand-dot\">.</span></span>");
        builder.CloseElement();

        if (Workspace.SignedIn)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "tenant-switcher");
            if (Client.IsMobile)
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "type", "button");
                builder.AddAttribute(23, "class", "secondary-button menu-toggle");
                builder.AddAttribute(24, "aria-label", Look["ToggleMenu"]);
                // bool.ToString gives "True" or "False", so it is lowercased to the values ARIA
                // expects.
                builder.AddAttribute(25, "aria-expanded", showMenu.ToString().ToLowerInvariant());
                builder.AddAttribute(26, "aria-controls", "workspace-menu");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    showMenu = !showMenu;
                }));
                builder.OpenComponent<Glyph>(28);
                builder.AddComponentParameter(29, "Name", "menu");
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "class", "tenant-select");
            builder.OpenElement(32, "span");
            builder.AddContent(33, Look["Tenant"]);
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "select");
            builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeTenant));
            // When the list is empty the select is disabled and shows a single placeholder option,
            // and the change handler is never reached.
            builder.AddAttribute(37, "disabled", Workspace.Tenants.Count == 0);
            if (Workspace.Tenants.Count == 0)
            {
                builder.OpenElement(38, "option");
                builder.AddContent(39, Look["NoTenant"]);
                builder.CloseElement();
            }
            foreach (var tenant in Workspace.Tenants)
            {
                builder.OpenElement(40, "option");
                builder.AddAttribute(41, "value", tenant.Id);
                // An option is marked only when its Id equals Workspace.Selected, so a null
                // selection marks none.
                builder.AddAttribute(42, "selected", tenant.Id == Workspace.Selected);
                builder.AddContent(43, tenant.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (Workspace.IsIxvotixAdmin)
            {
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "primary-button tenant-add");
                builder.AddAttribute(46, "type", "button");
                builder.AddAttribute(47, "aria-label", Look["AddTenant"]);
                builder.AddAttribute(48, "title", Look["AddTenant"]);
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTenantSetup));
                builder.OpenComponent<Glyph>(50);
                builder.AddComponentParameter(51, "Name", "plus");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "preferences");

        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "class", "preference");
        builder.OpenComponent<Glyph>(56);
        builder.AddComponentParameter(57, "Name", "palette");
        builder.CloseComponent();
        builder.AddMarkupContent(58, "\n");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "sr-only");
        builder.AddContent(61, Look["Theme"]);
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n");
        builder.OpenElement(63, "select");
        builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeTheme));
        foreach (var theme in Appearance.Themes)
        {
            builder.OpenElement(65, "option");
            builder.AddAttribute(66, "value", theme);
            builder.AddAttribute(67, "selected", theme == Look.Theme);
            // Each theme's label comes from a key built from the theme's value prefixed with
            // "Theme_".
            builder.AddContent(68, Look["Theme_" + theme]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n");

        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "class", "preference");
        builder.OpenComponent<Glyph>(72);
        builder.AddComponentParameter(73, "Name", "globe");
        builder.CloseComponent();
        builder.AddMarkupContent(74, "\n");
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "sr-only");
        builder.AddContent(77, Look["Language"]);
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n");
        builder.OpenElement(79, "select");
        builder.AddAttribute(80, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeLanguage));
        // Only German and English are offered, and the option matching Look.Language is
        // preselected.
        builder.OpenElement(81, "option");
        builder.AddAttribute(82, "value", "de");
        builder.AddAttribute(83, "lang", "de");
        builder.AddAttribute(84, "selected", Look.Language == "de");
        builder.AddContent(85, "DE");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n");
        builder.OpenElement(87, "option");
        builder.AddAttribute(88, "value", "en");
        builder.AddAttribute(89, "lang", "en");
        builder.AddAttribute(90, "selected", Look.Language == "en");
        builder.AddContent(91, "EN");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n\n");

        // The menu shows when signed in and either on a non-mobile client or with the mobile menu
        // open, so a mobile client with showMenu false gets no nav and the plain "workspace"
        // class.
        var menuVisible = Workspace.SignedIn && (!Client.IsMobile || showMenu);
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", menuVisible ? "workspace workspace-with-menu" : "workspace");
        if (menuVisible)
        {
            builder.OpenElement(95, "nav");
            builder.AddAttribute(96, "id", "workspace-menu");
            builder.AddAttribute(97, "class", "workspace-menu");
            builder.AddAttribute(98, "aria-label", Look["WorkspaceMenu"]);
            // Each AddMenuLink call opens its own region, so only these base sequence numbers must
            // be distinct. The dashboard link uses NavLinkMatch.All so it becomes active only on
            // an exact URL match, not by prefix.
            AddMenuLink(builder, 99, DashboardLink, "dashboard", Look["Dashboard"], match: NavLinkMatch.All);
            AddMenuLink(builder, 109, TenantLink("activities"), "activity", Look["Activities"]);
            AddMenuLink(builder, 118, TenantLink("media"), "search", Look["MediaItemSearch"]);
            AddMenuLink(builder, 127, TenantLink("problems"), "alert", Look["ProblemMediaItems"]);
            AddMenuLink(builder, 136, TenantLink("ai-findings"), "trend", Look["AiFindings"]);
            AddMenuLink(builder, 145, TenantLink("events"), "calendar", Look["Events"]);
            AddMenuLink(builder, 154, TenantLink("tags"), "tag", Look["Tags"]);
            AddMenuLink(builder, 163, TenantLink("persons"), "people", Look["Persons"]);
            AddMenuLink(builder, 172, TenantLink("rules"), "rules", Look["RuleSets"]);
            // Only managers get the settings link, and in that case it carries the
            // workspace-settings-link class.
            if (Workspace.CanManage)
            {
                AddMenuLink(builder, 180, TenantLink("settings"), "settings", Look["WorkspaceSettings"], "workspace-settings-link");
            }
            // For managers this is the user list. For everyone else it is relabelled as their own
            // account and takes over the workspace-settings-link class, since they have no
            // settings link.
            AddMenuLink(
                builder,
                189,
                TenantLink("users"),
                "account",
                Look[Workspace.CanManage ? "Users" : "MyAccount"],
                Workspace.CanManage ? null : "workspace-settings-link");
            if (Workspace.IsIxvotixAdmin)
            {
                AddMenuLink(builder, 198, TenantLink("system"), "wrench", Look["SystemPage"]);
                AddMenuLink(builder, 207, TenantLink("ai-servers"), "learn", Look["AiServers"]);
            }
            if (Workspace.CanSeeEngines)
            {
                AddMenuLink(builder, 215, TenantLink("engines"), "server", Look["Engines"]);
            }
            builder.CloseElement();
        }

        // tabindex -1 lets the skip link's #main-content target receive focus without putting the
        // element into the tab order.
        builder.OpenElement(223, "main");
        builder.AddAttribute(224, "id", "main-content");
        builder.AddAttribute(225, "class", "site-main");
        builder.AddAttribute(226, "tabindex", "-1");
        // Pages below the layout receive the Appearance instance and a nullable tenant id cascaded
        // under the name "SelectedTenant".
        builder.OpenComponent<CascadingValue<Appearance>>(227);
        builder.AddComponentParameter(228, "Value", Look);
        builder.AddComponentParameter(229, "ChildContent", (RenderFragment)(appearanceContent =>
        {
            appearanceContent.OpenComponent<CascadingValue<long?>>(230);
            appearanceContent.AddComponentParameter(231, "Name", "SelectedTenant");
            appearanceContent.AddComponentParameter(232, "Value", Workspace.Selected);
            appearanceContent.AddComponentParameter(233, "ChildContent", (RenderFragment)(tenantContent =>
            {
                tenantContent.AddContent(234, Body);
            }));
            appearanceContent.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(235, "\n\n");

        builder.OpenElement(236, "footer");
        builder.AddAttribute(237, "class", "site-footer");
        builder.OpenElement(238, "span");
        builder.AddContent(239, "Ixvotix");
        // The version is appended after a space only when one is known, so a null version leaves
        // just "Ixvotix".
        var version = Workspace.Version;
        builder.AddContent(240, version != null ? " " + version : "");
        builder.CloseElement();
        builder.AddMarkupContent(241, "<span class=\"footer-divider\"></span>");
        builder.OpenElement(242, "span");
        builder.AddContent(243, Look["Footer"]);
        builder.CloseElement();
        // On mobile the footer ends after the footer text, with no divider or help link.
        if (!Client.IsMobile)
        {
            builder.AddMarkupContent(244, "<span class=\"footer-divider\"></span>\n");
            builder.OpenElement(245, "a");
            builder.AddAttribute(246, "class", "footer-help");
            builder.AddAttribute(247, "href", HelpLinks.InLanguage("hilfe", Look.Language));
            // data-enhance-nav false makes the help link a full page load instead of Blazor's
            // enhanced navigation.
            builder.AddAttribute(248, "data-enhance-nav", "false");
            builder.AddContent(249, Look["HelpHandbook"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Re-checking SignedIn and IsIxvotixAdmin keeps the wizard hidden if the user signs out or
        // loses admin rights while showTenantSetup is still true.
        if (showTenantSetup && Workspace.SignedIn && Workspace.IsIxvotixAdmin)
        {
            builder.OpenComponent<CascadingValue<Appearance>>(250);
            builder.AddComponentParameter(251, "Value", Look);
            builder.AddComponentParameter(252, "ChildContent", (RenderFragment)(setupContent =>
            {
                setupContent.OpenComponent<SetupWizard>(253);
                setupContent.AddComponentParameter(254, "Closed", EventCallback.Factory.Create(this, CloseTenantSetup));
                // Completed receives the setup result, which TenantSetupFinished uses to pick
                // where to navigate.
                setupContent.AddComponentParameter(255, "Completed", EventCallback.Factory.Create<SetupResponse>(this, TenantSetupFinished));
                setupContent.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // blazor-error-ui is the element id the Blazor framework reveals when an unhandled error
        // occurs.
        builder.OpenElement(256, "div");
        builder.AddAttribute(257, "id", "blazor-error-ui");
        builder.AddAttribute(258, "role", "alert");
        builder.AddContent(259, Look["ErrorDescription"]);
        builder.AddContent(260, " ");
        builder.OpenElement(261, "a");
        builder.AddAttribute(262, "href");
        builder.AddAttribute(263, "class", "reload");
        builder.AddContent(264, Look["Reload"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one NavLink with a glyph and a label in a region, so its internal sequence numbers 0
    /// to 5 can repeat on every call while the caller passes a distinct base.
    /// </summary>
    private void AddMenuLink(
        RenderTreeBuilder builder,
        int sequence,
        string href,
        string glyph,
        string label,
        string? cssClass = null,
        NavLinkMatch? match = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "href", href);
        // Match is passed only when given, so other links keep NavLink's default prefix matching.
        if (match is { } linkMatch)
        {
            builder.AddComponentParameter(2, "Match", linkMatch);
        }
        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "class", cssClass);
        }
        // Clicking any menu link clears showMenu, so the mobile menu closes after a choice.
        builder.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Glyph>(0);
            content.AddComponentParameter(1, "Name", glyph);
            content.CloseComponent();
            content.OpenElement(2, "span");
            content.AddContent(3, label);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Handlers are attached before the first load so no change is missed. Blazor re-renders once
    /// the returned load task finishes.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Look.Changed += AppearanceChanged;
        Workspace.Changed += UpdateHeader;
        Navigation.LocationChanged += LocationChanged;
        return LoadWorkspaceAsync();
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the re-render is queued through
    /// InvokeAsync and its task is not awaited.
    /// </summary>
    private void UpdateHeader() => _ = InvokeAsync(StateHasChanged);

    private void CloseMenu() => showMenu = false;

    /// <summary>
    /// Every URL change, including a tenant switch made by changing only the query, reloads the
    /// workspace.
    /// </summary>
    private void LocationChanged(object? sender, LocationChangedEventArgs args)
        => _ = InvokeAsync(LoadWorkspaceAsync);

    private async Task LoadWorkspaceAsync()
    {
        // The captured version is compared after the await to detect a newer navigation or
        // disposal.
        var version = ++navigationVersion;
        var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
        var route = Navigation.ToBaseRelativePath(uri.GetLeftPart(UriPartial.Path));
        // The login page is left alone, so no workspace is requested there, and "login/" also
        // matches after trimming.
        if (route.TrimEnd('/') == "login")
        {
            return;
        }
        long? requested = null;
        if (uri.Query.Length > 0)
        {
            // Query[1..] drops the leading '?'. The last parsable tenant value wins, so
            // "?tenant=12&x=1" requests 12 and "?tenant=abc" leaves the request null.
            foreach (var parameter in uri.Query[1..].Split('&'))
            {
                if (parameter.StartsWith("tenant=", StringComparison.Ordinal)
                    && long.TryParse(parameter.AsSpan(7), out var tenant))
                {
                    requested = tenant;
                }
            }
        }
        var workspace = await Client.LoadWorkspaceAsync(requested);
        // A later navigation or disposal has advanced the counter, so this response is outdated
        // and would overwrite newer state.
        if (version != navigationVersion)
        {
            return;
        }
        // The loaded workspace may be null, which the null-conditional check below allows for.
        Workspace.Set(workspace);
        // Users who must set up two-factor authentication are sent to the users page, with replace
        // so the abandoned page stays out of history. The resulting reload sees the "users" route
        // and does not redirect again.
        if (workspace?.TwoFactorSetupRequired == true
            && route.TrimEnd('/') is not "users")
        {
            Navigation.NavigateTo("users", replace: true);
        }
    }

    private void OpenTenantSetup() => showTenantSetup = true;

    private void CloseTenantSetup() => showTenantSetup = false;

    /// <summary>
    /// Tenant 7 with "media" gives "media?tenant=7", and an empty path gives "?tenant=7". Invariant
    /// formatting keeps the id free of culture-specific digits or separators.
    /// </summary>
    private string TenantLink(string path)
        => Workspace.Selected is { } id
            ? FormattableString.Invariant($"{path}?tenant={id}")
            : path.Length == 0 ? Navigation.BaseUri : path;

    /// <summary>
    /// A value that does not parse as a long, such as a missing one, is ignored. Otherwise the
    /// tenant query parameter is replaced in the current URL, and the LocationChanged handler
    /// reloads the workspace.
    /// </summary>
    private void ChangeTenant(ChangeEventArgs args)
    {
        if (long.TryParse(args.Value?.ToString(), out var id))
        {
            Navigation.NavigateTo(Navigation.GetUriWithQueryParameter(
                "tenant", id));
        }
    }

    /// <summary>
    /// The wizard closes first. A new tenant id switches to that tenant, while a signed-out result
    /// without a tenant id goes to login with the history entry replaced.
    /// </summary>
    private void TenantSetupFinished(SetupResponse response)
    {
        CloseTenantSetup();
        if (response.TenantId is { } id)
        {
            Navigation.NavigateTo(Navigation.GetUriWithQueryParameter(
                "tenant", id));
        }
        else if (response.Result == SetupResult.SignedOut)
        {
            Navigation.NavigateTo("login", replace: true);
        }
    }

    /// <summary>
    /// JavaScript interop is attempted only after the first render. JSDisconnectedException is
    /// swallowed because the circuit can already be gone.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }
        try
        {
            module = await JS.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/Ixvotix.Frontend.Shared/appearance.js");
            var saved = await module.InvokeAsync<SavedAppearance>("load");
            // persist false applies the stored choice without asking the module to save it again.
            Look.Apply(saved.Theme, saved.Language, persist: false);
            // The browser's time zone name is handed to Appearance.
            Look.UseTimeZone(await module.InvokeAsync<string>("timeZone"));
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// A user's choice is applied with persist true, keeping the current language. A missing value
    /// is passed on as null.
    /// </summary>
    private void ChangeTheme(ChangeEventArgs args)
        => Look.Apply(args.Value?.ToString(), Look.Language, persist: true);

    private void ChangeLanguage(ChangeEventArgs args)
        => Look.Apply(Look.Theme, args.Value?.ToString(), persist: true);

    /// <summary>
    /// Re-renders the shell and forwards the new theme, language and persist flag to the module.
    /// Before the module is imported only the re-render happens.
    /// </summary>
    private void AppearanceChanged(bool persist)
        => _ = InvokeAsync(async () =>
        {
            StateHasChanged();
            try
            {
                if (module is not null)
                {
                    await module.InvokeVoidAsync(
                        "apply",
                        Look.Theme,
                        Look.Language,
                        persist);
                }
            }
            catch (JSDisconnectedException)
            {
            }
        });

    /// <summary>
    /// Removing the handlers and bumping navigationVersion ensures an in-flight LoadWorkspaceAsync
    /// discards its result instead of touching a disposed component.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Look.Changed -= AppearanceChanged;
        Workspace.Changed -= UpdateHeader;
        Navigation.LocationChanged -= LocationChanged;
        ++navigationVersion;
        if (module is null)
        {
            return;
        }
        try
        {
            await module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Shape of the object returned by the module's load function.
    /// </summary>
    private sealed record SavedAppearance(string Theme, string Language);
}
