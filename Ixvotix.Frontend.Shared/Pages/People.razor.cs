/*
 * Backs a tenant-scoped people catalog page. A change of the cascaded tenant resets paging and
 * filters and calls LoadAsync, which fetches one page through the client and drops replies from
 * superseded loads. The dialog field picks the open modal, and the Open methods prime its fields.
 * SaveAsync, RelearnAsync and DeleteAsync send actions through the client, turn failure codes into
 * localized errors, and use busy to block re-entry. Only a successful save or delete reloads the
 * page.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

public partial class People
{
    [CascadingParameter] private Appearance Look { get; set; } = null!;
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }
    [Inject] private IIxvotixClient Client { get; set; } = null!;

    private CatalogPage<PersonItem>? page;
    private long? loadedTenant;
    private long? selected;
    private int skip;
    private int take = Catalog.DefaultPageSize;
    private string? search;
    private string? notice;
    private string? formError;
    private bool unavailable;
    private bool busy;
    private Dialog dialog;
    private IReadOnlyList<RuleUsage>? usages;
    private string name = "", displayName = "";
    /// <summary>
    /// request counts LoadAsync calls so only the newest reply is applied; version is incremented
    /// after each successful delete.
    /// </summary>
    private int request, version;

    private enum Dialog { None, Learn, Rename, Relearn, Details, Delete }
    private PersonItem? Current => page?.Items.FirstOrDefault(x => x.Id == selected);

    protected override async Task OnParametersSetAsync()
    {
        // Re-renders with the same tenant keep the current paging, search and selection; only a
        // tenant change resets them.
        if (loadedTenant == Tenant) return;
        loadedTenant = Tenant;
        skip = 0;
        search = null;
        selected = null;
        notice = null;
        dialog = Dialog.None;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (Tenant is not { } tenant) return;
        int current = ++request;
        var value = await Client.LoadPersonsAsync(tenant, new(skip, take, search));
        // If another load started during the await, e.g. request moved from 3 to 4, this call
        // holds 3 and discards its result.
        if (current != request) return;
        page = value;
        unavailable = value is null;
        // Drops the selection when the new page lacks that id; a null page compares as not true,
        // so the selection stays.
        if (selected is { } chosen && value?.Items.All(x => x.Id != chosen) == true) selected = null;
    }

    /// <summary>
    /// Whitespace-only input clears the filter, and any new search restarts at the first page.
    /// </summary>
    private Task SearchAsync(string value) { search = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); skip = 0; return LoadAsync(); }
    private Task PageAsync((int Skip, int Take) value) { skip = value.Skip; take = value.Take; return LoadAsync(); }
    private void OpenLearn() { name = ""; displayName = ""; formError = null; dialog = Dialog.Learn; }
    /// <summary>
    /// Null names become empty strings so the form fields start with non-null text.
    /// </summary>
    private void OpenRename() { if (Current is not { } x) return; (name, displayName) = (x.Name ?? "", x.DisplayName ?? ""); formError = null; dialog = Dialog.Rename; }
    private void OpenRelearn() { formError = null; dialog = Dialog.Relearn; }

    private async Task OpenDetailsAsync()
    {
        if (Current is not { } item || Tenant is not { } tenant) return;
        usages = null;
        dialog = Dialog.Details;
        // Renders the dialog with null usages before the await so it opens while loading; a null
        // reply becomes an empty list.
        StateHasChanged();
        usages = await Client.LoadUsageAsync(tenant, "persons", item.Id) ?? [];
    }

    private void OpenDelete() { usages = null; formError = null; dialog = Dialog.Delete; }
    /// <summary>
    /// Closing is ignored while an action is running.
    /// </summary>
    private void Close() => dialog = busy ? dialog : Dialog.None;

    private async Task SaveAsync()
    {
        if (busy || Tenant is not { } tenant) return;
        busy = true;
        try
        {
            bool learning = dialog == Dialog.Learn;
            // In Rename with no current item, a synthetic "Invalid" result yields the mapped error
            // text.
            var result = learning
                ? await Client.LearnPersonAsync(tenant, new(name, displayName, null))
                : Current is { } item
                    ? await Client.SavePersonAsync(tenant, item.Id, new(name, displayName))
                    : new("Invalid", null, null, null);
            // The result code is appended to "WorkspaceAction_" to find the message; returning
            // here skips the reload, while finally still clears busy.
            if (result.Code != "Saved") { formError = Look["WorkspaceAction_" + result.Code]; return; }
            dialog = Dialog.None;
            notice = Look[learning ? "PersonLearnStarted" : "EntrySaved"];
            // After a rename the selection follows the id returned in the result.
            if (!learning) selected = result.Id;
        }
        finally { busy = false; }
        await LoadAsync();
    }

    private async Task RelearnAsync()
    {
        if (busy || Tenant is not { } tenant || Current is not { } person) return;
        busy = true;
        try
        {
            // Relearning sends only the person id, with null name fields, and no reload follows.
            var result = await Client.LearnPersonAsync(tenant, new(null, null, person.Id));
            if (result.Code != "Saved") { formError = Look["WorkspaceAction_" + result.Code]; return; }
            dialog = Dialog.None;
            notice = Look["PersonLearnStarted"];
        }
        finally { busy = false; }
    }

    private async Task DeleteAsync(bool rebase)
    {
        if (busy || Tenant is not { } tenant || Current is not { } person) return;
        busy = true;
        try
        {
            var result = await Client.DeleteCatalogEntryAsync(tenant, "persons", person.Id, rebase);
            // "InUse" keeps the delete dialog open and lists the blocking usages instead of
            // showing an error.
            if (result.Code == "InUse") { usages = result.Usages ?? []; return; }
            if (result.Code is not "Saved" and not "RebaseStarted") { formError = Look["WorkspaceAction_" + result.Code]; return; }
            dialog = Dialog.None;
            selected = null;
            notice = Look[result.Code == "RebaseStarted" ? "EntryDeletedRebase" : "PersonDeletedNoRebase"];
            version++;
        }
        finally { busy = false; }
        await LoadAsync();
    }
}
