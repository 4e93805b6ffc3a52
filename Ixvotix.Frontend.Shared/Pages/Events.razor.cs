/*
 * Backs a Blazor page that lists one tenant's events a page at a time, with search. The page lets
 * the user create, edit, view rule usage of, or delete an event through one dialog at a time.
 * Every tenant change, search, paging step and successful save or delete ends in LoadAsync, which
 * fetches the current page. Start and end are edited in the clock's local time and converted to
 * UTC only when saving. The busy flag keeps save and delete from overlapping and keeps the dialog
 * open while either runs.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

public partial class Events
{
    private enum Dialog { None, Edit, Details, Delete, Share }

    [Inject] private WorkspaceNavigation Workspace { get; set; } = default!;
    [CascadingParameter] private Appearance Look { get; set; } = default!;
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }

    private CatalogPage<EventItem>? page;
    private long? loadedTenant;
    private long? selected;
    private int skip;
    private int take = Catalog.DefaultPageSize;
    private int request;
    private int version;
    private string? search, notice, formError;
    private bool unavailable, busy;
    private Dialog dialog;
    private EventItem? editing;
    private IReadOnlyList<RuleUsage>? usages;
    private string name = "", displayName = "";
    private DateTime start, end;

    /// <summary>
    /// Null when no page is loaded or when the selected id is not on the current page.
    /// </summary>
    private EventItem? Current => page?.Items.FirstOrDefault(x => x.Id == selected);

    /// <summary>
    /// Minute precision in invariant culture, so the digits and separators do not depend on the
    /// user's culture.
    /// </summary>
    private static string Local(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the fallback when the value is null or cannot be parsed.
    /// </summary>
    private static DateTime Parse(object? value, DateTime fallback) =>
        DateTime.TryParse(value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed : fallback;

    protected override async Task OnParametersSetAsync()
    {
        // Reloads only when the tenant actually changes, so other cascading updates keep the
        // search, paging and open dialog.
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
        // Each load takes a new generation number, and a response is dropped if a newer load
        // started while this one was awaited, so a slow older reply cannot overwrite a newer page.
        var generation = ++request;
        var loaded = Tenant is { } tenant
            ? await Client.LoadEventsAsync(tenant, new ListQuery(skip, take, search))
            : null;
        if (generation != request) return;

        page = loaded;
        // A null tenant or a failed load both leave no page and mark the list unavailable.
        unavailable = loaded is null;
        // Clears the selection only when a page loaded without it; a failed load keeps it, because
        // the comparison is then null rather than true.
        if (selected is { } chosen && loaded?.Items.All(x => x.Id != chosen) == true)
            selected = null;
    }

    private Task SearchAsync(string value)
    {
        // Whitespace-only input clears the filter, and any new search starts again at the first
        // page.
        search = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        skip = 0;
        return LoadAsync();
    }

    private Task PageAsync((int Skip, int Take) value)
    {
        skip = value.Skip;
        take = value.Take;
        return LoadAsync();
    }

    private string Period(EventItem item)
    {
        var start = Look.Clock.Local(item.Start);
        var end = Look.Clock.Local(item.End);
        // One date is shown when start and end fall on the same local day, for example from
        // midnight to 23:59; otherwise a range is shown.
        return start.Date == end.Date
            ? start.ToString("d", Look.Culture)
            : start.ToString("d", Look.Culture) + " – " + end.ToString("d", Look.Culture);
    }

    private void OpenNew()
    {
        editing = null;
        var today = Look.Clock.Today;
        (name, displayName, start, end, formError) = ("", "", today, today.AddDays(1).AddMinutes(-1), null);
        dialog = Dialog.Edit;
    }

    private void OpenEdit()
    {
        if (Current is not { } current) return;
        editing = current;
        (name, displayName, start, end) = (current.Name, current.DisplayName, Look.Clock.Local(current.Start), Look.Clock.Local(current.End));
        formError = null;
        dialog = Dialog.Edit;
    }

    private async Task OpenDetailsAsync()
    {
        if (Current is not { } item || Tenant is not { } tenant) return;

        usages = null;
        dialog = Dialog.Details;
        // Renders the dialog with null usages before the await, so it can show a loading state; a
        // null reply becomes an empty list.
        StateHasChanged();
        usages = await Client.LoadUsageAsync(tenant, "events", item.Id) ?? Array.Empty<RuleUsage>();
    }

    private void OpenDelete()
    {
        usages = null;
        formError = null;
        dialog = Dialog.Delete;
    }

    /// <summary>
    /// Ignored while a save or delete is running.
    /// </summary>
    private void Close() => dialog = busy ? dialog : Dialog.None;

    private async Task SaveAsync()
    {
        if (busy || Tenant is not { } tenant) return;
        // Checked before busy is set; an end equal to the start passes.
        if (end < start) { formError = Look["EventEndBeforeStart"]; return; }

        busy = true;
        try
        {
            var result = await Client.SaveEventAsync(
                tenant,
                editing?.Id,
                new EventInput(name, displayName, Look.Clock.ToUtc(start), Look.Clock.ToUtc(end), Look.Clock.IanaId));

            if (result.Code != "Saved")
            {
                // Any code other than Saved is shown through a localized key built from the code.
                formError = Look["WorkspaceAction_" + result.Code];
                return;
            }

            dialog = Dialog.None;
            selected = result.Id;
            notice = Look["EntrySaved"];
            version++;
        }
        finally
        {
            busy = false;
        }

        // Reached only on success, because the early returns inside the try skip it.
        await LoadAsync();
    }

    private async Task DeleteAsync(bool rebase)
    {
        if (busy || Tenant is not { } tenant || Current is not { } item) return;

        busy = true;
        try
        {
            var result = await Client.DeleteCatalogEntryAsync(tenant, "events", item.Id, rebase);
            if (result.Code == "InUse")
            {
                // The dialog stays open and shows the rules that still use the event.
                usages = result.Usages ?? Array.Empty<RuleUsage>();
                return;
            }

            if (result.Code is not ("Saved" or "RebaseStarted"))
            {
                formError = Look["WorkspaceAction_" + result.Code];
                return;
            }

            dialog = Dialog.None;
            selected = null;
            notice = Look[result.Code == "RebaseStarted" ? "EntryDeletedRebase" : "EntryDeleted"];
        }
        finally
        {
            busy = false;
        }

        await LoadAsync();
    }
}
