/*
 * Lists the selected tenant's rule sets page by page with search, and tracks one selected entry
 * plus create and duplicate editor modes. Changing the tenant resets all view state and reloads.
 * Loads are numbered so only the newest response is applied. While the editor is dirty, select,
 * new and duplicate are held back until the user confirms a discard. Deleting blocks other deletes
 * and keeps the dialog open until the call ends, then reloads.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/rules")]
public partial class Rules
{
    private int take = Catalog.DefaultPageSize, skip, request, editorVersion;
    private CatalogPage<RuleSetItem>? page;
    private long? loadedTenant, selected;
    [CascadingParameter] private Appearance Look { get; set; } = default!;
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    private string? search, notice, formError;
    private bool unavailable, busy, creating, duplicate, dirty;
    private Dialog dialog = Dialog.None;
    private Func<Task>? afterDiscard;
    private RuleSetItem? Current => page?.Items.FirstOrDefault(x => x.Id == selected);

    protected override async Task OnParametersSetAsync()
    {
        // Any change of the cascaded tenant, including to or from null, causes a reload.
        if (loadedTenant == Tenant) return;
        loadedTenant = Tenant;
        skip = 0; search = null; selected = null; notice = null;
        dialog = Dialog.None; creating = false; duplicate = false; dirty = false;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The counter rises before the tenant check, so even a null tenant cancels pending loads:
        // if load 1 is still awaiting when load 2 starts, load 1's result is dropped at the check
        // below.
        var current = ++request;
        if (Tenant is not { } tenant) return;
        var loaded = await Client.LoadRuleSetsAsync(tenant, new ListQuery(skip, take, search));
        if (current != request) return;
        page = loaded;
        // A null response clears the page and flags the catalog as unavailable.
        unavailable = loaded is null;
    }
    /// <summary>
    /// A whitespace-only search becomes null, and every new search starts again from the first
    /// page.
    /// </summary>
    private Task SearchAsync(string? value) { search = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); skip = 0; return LoadAsync(); }
    private Task PageAsync((int Skip, int Take) value) { skip = value.Skip; take = value.Take; return LoadAsync(); }
    private Task GuardAsync(Func<Task> action)
    {
        if (!dirty) return action();
        afterDiscard = action;
        dialog = Dialog.Discard;
        return Task.CompletedTask;
    }
    private async Task ConfirmDiscard()
    {
        dialog = Dialog.None; dirty = false;
        // The held-back action runs after dirty is cleared, and the slot is emptied so it cannot
        // run twice.
        if (afterDiscard is { } action) await action();
        afterDiscard = null;
    }
    private Task SelectAsync(long? id) => GuardAsync(() =>
        { selected = id; creating = false; duplicate = false; editorVersion++; return Task.CompletedTask; });
    private Task NewAsync() => GuardAsync(() =>
        { creating = true; duplicate = false; editorVersion++; return Task.CompletedTask; });
    private Task DuplicateAsync() => GuardAsync(() =>
        { if (selected is null) return Task.CompletedTask; creating = true; duplicate = true; editorVersion++; return Task.CompletedTask; });
    private async Task SavedAsync(long id)
    { selected = id; creating = false; duplicate = false; dirty = false; notice = Look["RuleSetSaved"]; await LoadAsync(); }
    private void OpenDelete() { formError = null; dialog = Dialog.Delete; }
    private void Close()
    {
        // While a delete is running, the open dialog cannot be closed.
        dialog = busy ? dialog : Dialog.None;
    }
    private async Task DeleteAsync(bool rebase)
    {
        // Current only looks at the loaded page, so a selected entry that is not on it cannot be
        // deleted.
        if (busy || Tenant is not { } tenant || Current is not { } entry) return;
        busy = true;
        try
        {
            var result = await Client.DeleteCatalogEntryAsync(tenant, "rulesets", entry.Id, rebase);
            if (result.Code is not ("Saved" or "RebaseStarted"))
            {
                // Failed codes keep the dialog open with a message looked up by code. The return
                // skips the reload, but finally still clears busy.
                formError = Look["WorkspaceAction_" + result.Code]; return;
            }
            dialog = Dialog.None; selected = null; creating = false; duplicate = false; dirty = false;
            notice = Look[result.Code == "RebaseStarted" ? "EntryDeletedRebase" : "EntryDeleted"];
        }
        finally { busy = false; }
        await LoadAsync();
    }
    private enum Dialog { None, Delete, Discard }
}
