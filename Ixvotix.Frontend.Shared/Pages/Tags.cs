/*
 * Renders the tag catalog page for the cascaded tenant. The page shows a toolbar, a search box, a
 * paged table, a pager, a rebase hint and a linked media list, plus one modal at a time chosen by
 * the dialog field. Lifecycle and UI events only change fields and call LoadAsync, which fetches a
 * page with the current skip, take and search and drops any answer that is not from the newest
 * request. The selected id is kept across reloads only while it is still on the loaded page, and
 * it drives Current, which enables toolbar buttons and feeds the details and delete dialogs. Save
 * and delete set busy around the client call, then close the dialog, post a notice and reload on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/tags")]
public class Tags : ComponentBase
{
    /// <summary>
    /// Text source indexed by resource key; Format also fills keyed messages such as
    /// ConfirmDeleteTag with arguments.
    /// </summary>
    [CascadingParameter] private Appearance Look { get; set; } = null!;
    /// <summary>
    /// Null when no tenant is chosen, and the page then shows only the NoTenant message.
    /// OnParametersSetAsync reloads whenever this value differs from loadedTenant.
    /// </summary>
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }
    [Inject] private IIxvotixClient Client { get; set; } = null!;
    /// <summary>
    /// page is the last loaded result, null while loading or after a failed load. request numbers
    /// each load so that late answers can be ignored. version counts successful saves and is passed
    /// to LinkedMediaItems. name, description and color are the editor's bound inputs, and editing
    /// is the tag being changed, null for a new one. busy blocks repeat submits, and blocks
    /// closing, while a save or delete runs.
    /// </summary>
    private CatalogPage<TagItem>? page; private long? loadedTenant, selected; private int skip, take = Catalog.DefaultPageSize, request, version; private string? search, notice, formError, name = "", description = "", color = "#5242b2"; private bool unavailable; private bool busy; private Dialog dialog = Dialog.None; private TagItem? editing; private IReadOnlyList<RuleUsage>? usages;
    /// <summary>
    /// Resolves the selection against the loaded page only. It is null when nothing is selected,
    /// when no page is loaded, or when the selected id is not among page.Items. Toolbar states and
    /// the item dialogs all read the item through this.
    /// </summary>
    private TagItem? Current => page?.Items.FirstOrDefault(x => x.Id == selected);

    /// <summary>
    /// Sequence numbers are fixed constants, and each helper uses its own range: 0s here, 100s
    /// catalog, 200s buttons, 250s header, 270s row, 300s editor, 400s details. This lets the diff
    /// match the same source position between renders, so a new element needs a fresh number inside
    /// its method's range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => { title.AddContent(2, Look["Tags"]); title.AddMarkupContent(3, " · Ixvotix"); }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "workspace-page");
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "workspace-heading");
        builder.OpenElement(9, "p"); builder.AddAttribute(10, "class", "eyebrow"); builder.AddContent(11, Look["WorkspaceMenu"]); builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "h1"); builder.AddContent(14, Look["Tags"]); builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "p"); builder.AddAttribute(17, "class", "muted"); builder.AddContent(18, Look["TagsIntro"]); builder.CloseElement();
        builder.CloseElement();
        // Without a tenant, the catalog, pager and linked media are skipped entirely, but the
        // modal branches below still follow the dialog field.
        if (Tenant is not long tenant)
        {
            builder.OpenElement(19, "p"); builder.AddAttribute(20, "class", "panel section-empty"); builder.AddContent(21, Look["NoTenant"]); builder.CloseElement();
        }
        else
        {
            BuildCatalog(builder, tenant);
        }
        builder.CloseElement();
        // Modals are drawn after the page section, outside it. Details and Delete are drawn only
        // while Current still resolves, so if a reload drops the selected row, the dialog field
        // stays set but nothing shows.
        if (dialog is Dialog.Edit)
            BuildEditor(builder);
        else if (dialog is Dialog.Details && Current is { } item)
            BuildDetails(builder, item);
        else if (dialog is Dialog.Delete && Current is { } entry)
        {
            builder.OpenComponent<DeleteDialog>(22);
            builder.AddComponentParameter(23, "Title", Look["TagDelete"]);
            builder.AddComponentParameter(24, "Message", Look.Format("ConfirmDeleteTag", entry.Name));
            builder.AddComponentParameter(25, "Busy", busy);
            // usages is null when the delete dialog opens and is filled only when the server
            // answers InUse.
            builder.AddComponentParameter(26, "Usages", usages);
            builder.AddComponentParameter(27, "Error", formError);
            // Rebasing is offered only when the loaded page grants edit rights.
            builder.AddComponentParameter(28, "CanRebase", page?.CanEdit == true);
            // The bool the dialog reports becomes DeleteAsync's rebase flag.
            builder.AddComponentParameter(29, "Deleted", EventCallback.Factory.Create<bool>(this, DeleteAsync));
            builder.AddComponentParameter(30, "Closed", EventCallback.Factory.Create(this, Close));
            builder.CloseComponent();
        }
    }

    private void BuildCatalog(RenderTreeBuilder builder, long tenant)
    {
        builder.OpenElement(100, "section");
        builder.AddAttribute(101, "class", "panel workspace-panel catalog-panel");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "catalog-toolbar");
        builder.AddAttribute(104, "role", "toolbar");
        builder.AddAttribute(105, "aria-label", Look["TagToolbar"]);
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "toolbar-buttons");
        // New needs only edit rights, so it is disabled while page is null. Edit and Delete also
        // need a current row and the matching right, and Details needs only a row.
        AddToolButton(builder, "primary-button", page?.CanEdit != true, Look["TagNew"], EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew), "plus", Look["New"]);
        builder.AddMarkupContent(108, "\n");
        AddToolButton(builder, "secondary-button", Current == null || page?.CanEdit != true, Look["TagEdit"], EventCallback.Factory.Create<MouseEventArgs>(this, OpenEdit), "edit", Look["Edit"]);
        builder.AddMarkupContent(109, "\n");
        AddToolButton(builder, "secondary-button", Current == null, Look["ShowDetails"], EventCallback.Factory.Create<MouseEventArgs>(this, OpenDetailsAsync), "info", Look["Details"]);
        builder.AddMarkupContent(110, "\n");
        AddToolButton(builder, "secondary-button danger-button", Current == null || page?.CanDelete != true, Look["TagDelete"], EventCallback.Factory.Create<MouseEventArgs>(this, OpenDelete), "trash", Look["Delete"]);
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n");
        builder.OpenComponent<SearchBox>(112);
        builder.AddComponentParameter(113, "Label", Look["SearchTags"]);
        // Each value from the search box goes through SearchAsync, which resets to the first page
        // and reloads.
        builder.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, SearchAsync));
        builder.CloseComponent();
        builder.CloseElement();
        // The notice from the last save or delete stays visible until another one replaces it or
        // the tenant changes.
        if (notice is not null)
        {
            builder.OpenElement(115, "p"); builder.AddAttribute(116, "class", "notice"); builder.AddAttribute(117, "role", "status"); builder.AddContent(118, notice); builder.CloseElement();
        }
        if (page is null)
        {
            // page is null both before the first answer and after a load returns null; unavailable
            // tells the two apart.
            builder.OpenElement(119, "p"); builder.AddAttribute(120, "class", "muted section-empty"); builder.AddAttribute(121, "role", "status"); builder.AddContent(122, Look[unavailable ? "Unavailable" : "Loading"]); builder.CloseElement();
        }
        else if (page.Items.Count == 0)
        {
            // An empty page reads as no tags at all unless a search term is active.
            builder.OpenElement(123, "p"); builder.AddAttribute(124, "class", "muted section-empty"); builder.AddContent(125, Look[search is null ? "NoTags" : "NoSearchResults"]); builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<CatalogTable<TagItem>>(126);
            builder.AddComponentParameter(127, "Items", page.Items);
            builder.AddComponentParameter(128, "IdOf", (Func<TagItem, long>)(x => x.Id));
            builder.AddComponentParameter(129, "Selected", selected);
            builder.AddComponentParameter(130, "Label", Look["Tags"]);
            // Row selection writes the id straight into selected, which the toolbar and Current
            // read on the next render.
            builder.AddComponentParameter(131, "SelectedChanged", EventCallback.Factory.Create<long?>(this, id => selected = id));
            // Opening a row ignores the reported id and shows details for Current, whatever
            // selected holds at that moment.
            builder.AddComponentParameter(132, "Opened", EventCallback.Factory.Create<long>(this, _ => OpenDetailsAsync()));
            builder.AddComponentParameter(133, "Header", (RenderFragment)BuildHeader);
            builder.AddComponentParameter(134, "Row", (RenderFragment<TagItem>)BuildRow);
            builder.CloseComponent();
        }
        // The pager is hidden when there is no page or no rows. It reports skip and take together,
        // which PageAsync applies.
        if (page is { Total: > 0 })
        {
            builder.OpenComponent<Pager>(135);
            builder.AddComponentParameter(136, "Total", page.Total);
            builder.AddComponentParameter(137, "Skip", skip);
            builder.AddComponentParameter(138, "Take", take);
            builder.AddComponentParameter(139, "Changed", EventCallback.Factory.Create<(int Skip, int Take)>(this, PageAsync));
            builder.CloseComponent();
        }
        builder.OpenComponent<RebaseHint>(140);
        builder.AddComponentParameter(141, "Tenant", tenant);
        builder.AddComponentParameter(142, "CanStart", page?.CanEdit == true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n");
        builder.OpenComponent<LinkedMediaItems>(144);
        builder.AddComponentParameter(145, "Tenant", tenant);
        builder.AddComponentParameter(146, "Kind", "tags");
        // EntityId is null when nothing is selected, and Version changes after each successful
        // save.
        builder.AddComponentParameter(147, "EntityId", selected);
        builder.AddComponentParameter(148, "Version", version);
        builder.AddComponentParameter(149, "Title", Current is null ? Look["LinkedMediaItems"] : Look.Format("MediaItemsOf", Current.Name));
        builder.CloseComponent();
    }

    /// <summary>
    /// Called once per toolbar button, reusing the same sequence numbers each time. disabled is
    /// passed as a bool, so the attribute is left out when it is false.
    /// </summary>
    private void AddToolButton(RenderTreeBuilder builder, string css, bool disabled, string title, EventCallback<MouseEventArgs> clicked, string glyph, string label)
    {
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "type", "button");
        builder.AddAttribute(202, "class", css);
        builder.AddAttribute(203, "disabled", disabled);
        builder.AddAttribute(204, "title", title);
        builder.AddAttribute(205, "onclick", clicked);
        builder.OpenComponent<Glyph>(206);
        builder.AddComponentParameter(207, "Name", glyph);
        builder.CloseComponent();
        builder.AddContent(208, " ");
        builder.OpenElement(209, "span"); builder.AddContent(210, label); builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder header)
    {
        header.OpenElement(250, "th"); header.AddAttribute(251, "scope", "col"); header.AddContent(252, Look["TagName"]); header.CloseElement();
        header.OpenElement(253, "th"); header.AddAttribute(254, "scope", "col"); header.AddContent(255, Look["TagDescription"]); header.CloseElement();
        header.AddMarkupContent(256, "\n");
        header.OpenElement(257, "th"); header.AddAttribute(258, "scope", "col"); header.AddAttribute(259, "class", "number"); header.AddContent(260, Look["MediaItemCount"]); header.CloseElement();
        header.OpenElement(261, "th"); header.AddAttribute(262, "scope", "col"); header.AddAttribute(263, "class", "number"); header.AddContent(264, Look["RuleSetCount"]); header.CloseElement();
    }

    /// <summary>
    /// Builds one row fragment per tag for CatalogTable. The swatch colour goes into an inline
    /// style as background plus Color, and a null description shows as a dash.
    /// </summary>
    private RenderFragment BuildRow(TagItem context) => row =>
    {
        row.OpenElement(270, "td");
        row.OpenElement(271, "span"); row.AddAttribute(272, "class", "tag-swatch"); row.AddAttribute(273, "style", "background:" + context.Color); row.AddAttribute(274, "aria-hidden", "true"); row.CloseElement();
        row.AddContent(275, " ");
        row.OpenElement(276, "strong"); row.AddContent(277, context.Name); row.CloseElement();
        row.CloseElement();
        row.AddMarkupContent(278, "\n");
        row.OpenElement(279, "td"); row.AddAttribute(280, "class", "muted"); row.AddContent(281, context.Description ?? "–"); row.CloseElement();
        row.AddMarkupContent(282, "\n");
        row.OpenElement(283, "td"); row.AddAttribute(284, "class", "number"); row.AddContent(285, context.MediaItems); row.CloseElement();
        row.AddMarkupContent(286, "\n");
        row.OpenElement(287, "td"); row.AddAttribute(288, "class", "number"); row.AddContent(289, context.RuleSets); row.CloseElement();
    };

    /// <summary>
    /// Shared by create and edit. A null editing picks the TagNew title and later makes SaveAsync
    /// send no id.
    /// </summary>
    private void BuildEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalDialog>(300);
        builder.AddComponentParameter(301, "Title", Look[editing is null ? "TagNew" : "TagEdit"]);
        builder.AddComponentParameter(302, "Busy", busy);
        builder.AddComponentParameter(303, "Closed", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(304, "ChildContent", (RenderFragment)BuildForm);
        builder.CloseComponent();
    }

    private void BuildForm(RenderTreeBuilder form)
    {
        form.OpenElement(310, "form");
        form.AddAttribute(311, "class", "dialog-form");
        // Submit runs SaveAsync, and the browser's default form submission is prevented so the
        // page does not navigate.
        form.AddAttribute(312, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
        form.AddEventPreventDefaultAttribute(313, "onsubmit", true);
        form.OpenElement(314, "div");
        form.AddAttribute(315, "class", "field");
        form.OpenElement(316, "label"); form.AddAttribute(317, "for", "tag-name"); form.AddContent(318, Look["TagName"]); form.CloseElement();
        form.AddMarkupContent(319, "\n");
        form.OpenElement(320, "input");
        form.AddAttribute(321, "id", "tag-name");
        form.AddAttribute(322, "required");
        // Length limits here apply only in the browser input.
        form.AddAttribute(323, "maxlength", "100");
        form.AddAttribute(324, "aria-describedby", "tag-name-hint");
        form.AddAttribute(325, "value", BindConverter.FormatValue(name));
        // The binder writes the field on change events, not on each keystroke.
        // SetUpdatesAttributeName marks value as the attribute this binder keeps in sync.
        form.AddAttribute(326, "onchange", EventCallback.Factory.CreateBinder(this, value => name = value, name));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.AddMarkupContent(327, "\n");
        form.OpenElement(328, "span"); form.AddAttribute(329, "id", "tag-name-hint"); form.AddAttribute(330, "class", "field-hint"); form.AddContent(331, Look["TagNameHint"]); form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(332, "\n");
        form.OpenElement(333, "div");
        form.AddAttribute(334, "class", "field");
        form.OpenElement(335, "label"); form.AddAttribute(336, "for", "tag-description"); form.AddContent(337, Look["TagDescription"]); form.CloseElement();
        form.AddMarkupContent(338, "\n");
        form.OpenElement(339, "textarea");
        form.AddAttribute(340, "id", "tag-description");
        form.AddAttribute(341, "rows", "3");
        form.AddAttribute(342, "maxlength", "2000");
        form.AddAttribute(343, "value", BindConverter.FormatValue(description));
        form.AddAttribute(344, "onchange", EventCallback.Factory.CreateBinder(this, value => description = value, description));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(345, "\n");
        form.OpenElement(346, "div");
        form.AddAttribute(347, "class", "field tag-color-field");
        form.OpenElement(348, "label"); form.AddAttribute(349, "for", "tag-color"); form.AddContent(350, Look["TagColor"]); form.CloseElement();
        form.AddMarkupContent(351, "\n");
        form.OpenElement(352, "input");
        form.AddAttribute(353, "id", "tag-color");
        form.AddAttribute(354, "type", "color");
        form.AddAttribute(355, "value", BindConverter.FormatValue(color));
        form.AddAttribute(356, "onchange", EventCallback.Factory.CreateBinder(this, value => color = value, color));
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        // Holds the message SaveAsync sets when the result code is not Saved; OpenNew and OpenEdit
        // clear it.
        if (formError is not null)
        {
            form.OpenElement(357, "p"); form.AddAttribute(358, "class", "notice error-notice"); form.AddAttribute(359, "role", "alert"); form.AddContent(360, formError); form.CloseElement();
        }
        form.OpenElement(361, "div");
        form.AddAttribute(362, "class", "wizard-actions");
        form.OpenElement(363, "button");
        form.AddAttribute(364, "class", "secondary-button");
        form.AddAttribute(365, "type", "button");
        // Both buttons are disabled while busy, and Close also refuses to dismiss during that
        // time.
        form.AddAttribute(366, "disabled", busy);
        form.AddAttribute(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        form.AddContent(368, Look["Cancel"]);
        form.CloseElement();
        form.AddMarkupContent(369, "\n");
        form.OpenElement(370, "button");
        form.AddAttribute(371, "class", "primary-button");
        form.AddAttribute(372, "type", "submit");
        form.AddAttribute(373, "disabled", busy);
        form.OpenComponent<Glyph>(374);
        form.AddComponentParameter(375, "Name", "check");
        form.CloseComponent();
        form.AddContent(376, " ");
        form.AddContent(377, Look["Save"]);
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
    }

    /// <summary>
    /// Shows the tag's fields from the loaded row, together with the rule usages fetched by
    /// OpenDetailsAsync. Until that fetch returns, usages is null and a Loading status shows.
    /// </summary>
    private void BuildDetails(RenderTreeBuilder builder, TagItem item)
    {
        builder.OpenComponent<ModalDialog>(400);
        builder.AddComponentParameter(401, "Title", item.Name);
        builder.AddComponentParameter(402, "Closed", EventCallback.Factory.Create(this, Close));
        builder.AddComponentParameter(403, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(410, "dl");
            content.AddAttribute(411, "class", "detail-list");
            content.OpenElement(412, "div");
            content.OpenElement(413, "dt"); content.AddContent(414, Look["TagDescription"]); content.CloseElement();
            content.OpenElement(415, "dd"); content.AddContent(416, item.Description ?? "–"); content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(417, "\n");
            content.OpenElement(418, "div");
            content.OpenElement(419, "dt"); content.AddContent(420, Look["TagColor"]); content.CloseElement();
            content.OpenElement(421, "dd");
            content.OpenElement(422, "span"); content.AddAttribute(423, "class", "tag-swatch"); content.AddAttribute(424, "style", "background:" + item.Color); content.AddAttribute(425, "aria-hidden", "true"); content.CloseElement();
            content.AddContent(426, " ");
            content.AddContent(427, item.Color);
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(428, "\n");
            content.OpenElement(429, "div");
            content.OpenElement(430, "dt"); content.AddContent(431, Look["MediaItemCount"]); content.CloseElement();
            content.OpenElement(432, "dd"); content.AddContent(433, item.MediaItems); content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(434, "\n");
            content.OpenElement(435, "div");
            content.OpenElement(436, "dt"); content.AddContent(437, Look["RuleSetCount"]); content.CloseElement();
            content.OpenElement(438, "dd"); content.AddContent(439, item.RuleSets); content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(440, "\n");
            content.OpenElement(441, "h3"); content.AddContent(442, Look["UsedInRules"]); content.CloseElement();
            if (usages is null)
            {
                content.OpenElement(443, "p"); content.AddAttribute(444, "class", "muted"); content.AddAttribute(445, "role", "status"); content.AddContent(446, Look["Loading"]); content.CloseElement();
            }
            else
            {
                content.OpenComponent<UsageList>(447);
                content.AddComponentParameter(448, "Items", usages);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter update, but resets paging, search, selection, notice and dialog and
    /// then reloads only when the cascaded tenant differs from the one last handled. On first
    /// render with no tenant, null equals null, so nothing loads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (loadedTenant == Tenant)
            return;
        loadedTenant = Tenant; skip = 0; search = null; selected = null; notice = null; dialog = Dialog.None;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The counter is bumped before the tenant check, so even a call that returns early makes
        // any load still in flight stale. Example: a search for a takes ordinal 3 and ab takes 4;
        // if 3 answers last, 3 is not 4 and its page is dropped.
        var ordinal = ++request;
        if (Tenant is not long id)
            return;
        var loaded = await Client.LoadTagsAsync(id, new(skip, take, search));
        if (ordinal != request)
            return;
        // A null answer clears page, which shows Unavailable instead of the table.
        page = loaded; unavailable = loaded is null;
        // Selection survives a reload only if its id is on the new page, so a row pushed off by
        // paging or search is deselected.
        if (selected is long chosen && loaded is not null && loaded.Items.All(x => x.Id != chosen))
            selected = null;
    }

    private Task SearchAsync(string? value)
    {
        // Blank or whitespace input means no filter; otherwise the trimmed term is used. skip
        // returns to 0 so results start at the first page.
        search = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); skip = 0; return LoadAsync();
    }

    private Task PageAsync((int Skip, int Take) value)
    {
        // Both values come from the pager. take then persists for later searches, which reset only
        // skip.
        skip = value.Skip; take = value.Take;
        return LoadAsync();
    }

    private void OpenNew()
    {
        // Clearing editing makes SaveAsync create a tag. The inputs reset to an empty name and the
        // same default colour as the field initializer.
        editing = null;
        (name, description, color) = ("", "", "#5242b2");
        (formError, dialog) = (null, Dialog.Edit);
    }

    private void OpenEdit()
    {
        // Prefills the inputs from the row; a null description becomes an empty string for the
        // textarea.
        if (Current is not { } item)
            return;
        editing = item;
        (name, description, color) = (item.Name, item.Description ?? "", item.Color);
        (formError, dialog) = (null, Dialog.Edit);
    }

    private async Task OpenDetailsAsync()
    {
        if (Current is not { } item || Tenant is not long tenant)
            return;
        // Clearing usages and rendering first shows the dialog with a Loading line while the
        // request runs. A null answer becomes an empty list, so the Loading line is replaced
        // either way.
        usages = null; dialog = Dialog.Details;
        StateHasChanged();
        usages = await Client.LoadUsageAsync(tenant, "tags", item.Id) ?? [];
    }

    /// <summary>
    /// Opens the delete dialog with no usages and no error. The item shown is whatever Current
    /// resolves to when rendering.
    /// </summary>
    private void OpenDelete()
    {
        (usages, formError, dialog) = (null, null, Dialog.Delete);
    }

    private void Close()
    {
        // While busy the dialog is left as it is, so a running save or delete keeps its dialog.
        dialog = busy ? dialog : Dialog.None;
    }

    private async Task SaveAsync()
    {
        // busy stops a second submit while one is running.
        if (busy || Tenant is not long tenant)
            return;
        busy = true;
        try
        {
            var result = await Client.SaveTagAsync(tenant, editing?.Id, new(name, description, color));
            // Any code but Saved shows the text under WorkspaceAction_ plus that code and returns
            // without reloading, so the dialog stays open with the inputs.
            if (result.Code != "Saved") { formError = Look["WorkspaceAction_" + result.Code]; return; }
            (dialog, selected, notice) = (Dialog.None, result.Id, Look["EntrySaved"]);
            // Bumping version changes the Version parameter of LinkedMediaItems after every save.
            version++;
        }
        finally { busy = false; }
        // Reloads after finally clears busy. The saved id stays selected only if it is on the
        // reloaded page.
        await LoadAsync();
    }

    private async Task DeleteAsync(bool rebase)
    {
        // Needs a tenant and a current row; busy stops overlapping deletes.
        if (busy || Tenant is not long tenant || Current is not { } entry)
            return;
        busy = true;
        try
        {
            var result = await Client.DeleteCatalogEntryAsync(tenant, "tags", entry.Id, rebase);
            // InUse keeps the dialog open and hands the blocking usages to DeleteDialog; a null
            // list becomes empty.
            if (result.Code == "InUse") { usages = result.Usages ?? []; return; }
            // Saved and RebaseStarted both count as success, and the notice differs between them.
            // Any other code shows its WorkspaceAction_ text inside the dialog.
            if (result.Code is not ("Saved" or "RebaseStarted")) { formError = Look["WorkspaceAction_" + result.Code]; return; }
            (dialog, selected, notice) = (Dialog.None, null, Look[result.Code == "RebaseStarted" ? "EntryDeletedRebase" : "EntryDeleted"]);
        }
        finally { busy = false; }
        // Reached only on success, after busy is cleared, so the table drops the deleted row.
        await LoadAsync();
    }

    /// <summary>
    /// Which modal is open; BuildRenderTree draws at most one of them per render.
    /// </summary>
    private enum Dialog { None, Edit, Details, Delete }
}
