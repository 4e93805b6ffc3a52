/*
 * Shows the media items of the selected tenant that carry problems, as a grid of selectable cards,
 * and lets the user acknowledge or delete the selected ones. OnParametersSetAsync resets all state
 * whenever the cascaded tenant changes and fetches the first batch through LoadAsync. LoadAsync
 * also appends further batches for "load more" and trims the selection to the items still listed.
 * While any listed item is marked Deleting, a background loop reloads the list every four seconds
 * until no item is deleting. The delete confirmation dialog is opened through a JS module call in
 * OnAfterRenderAsync, after the dialog element has been rendered. The busy flag blocks overlapping
 * actions and pauses the polling loop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Ixvotix.Frontend.Shared.Controls;
using Ixvotix.Frontend.Shared.Services;
using System.Threading;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/problems")]
public class Problems : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Ids of the selected cards. After each load or poll it is intersected with the listed ids, so
    /// ids of items that have dropped out of the list do not stay behind.
    /// </summary>
    private readonly HashSet<long> selected = [];
    /// <summary>
    /// Null until the first batch for the current tenant arrives, and reset to null on every tenant
    /// change; the render then shows the loading message.
    /// </summary>
    private ProblemPage? page;
    /// <summary>
    /// Id of the item whose details dialog is open; null keeps that dialog out of the render tree.
    /// </summary>
    private long? detailsMediaItem;
    /// <summary>
    /// Set when the client returned null for the last load. It outranks a loaded page in the render
    /// branches.
    /// </summary>
    private bool unavailable;
    /// <summary>
    /// True while acknowledge, delete or load-more is in progress. It disables the buttons and
    /// makes polling ticks skip their reload.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by OpenDeleteDialog and consumed by OnAfterRenderAsync, so the dialog is opened once,
    /// after its element exists.
    /// </summary>
    private bool openOnRender;
    /// <summary>
    /// A resource key, not display text; it is rendered through Look[notice].
    /// </summary>
    private string? notice;
    /// <summary>
    /// Tenant whose data this component holds or is fetching. Comparing it with Tenant detects a
    /// change, and LoadAsync uses it to drop responses for a tenant that is no longer selected.
    /// </summary>
    private long? loadedTenant;
    private DialogKind dialog;
    /// <summary>
    /// Captured while the delete dialog renders and passed to the JS "openSetup" call.
    /// </summary>
    private ElementReference dialogElement;
    /// <summary>
    /// JS module imported on first use and kept for later dialogs; released in DisposeAsync.
    /// </summary>
    private IJSObjectReference? module;
    /// <summary>
    /// Non-null while a polling loop runs; cancelling it ends that loop.
    /// </summary>
    private CancellationTokenSource? polling;

    private enum DialogKind
    {
        None,
        Delete,
    }

    [CascadingParameter] private Appearance Look { get; set; } = null!;
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IIxvotixClient Client { get; set; } = null!;

    /// <summary>
    /// True only if at least one listed item is not deleting and every non-deleting item is
    /// selected. Example: items A (deleting), B and C with B and C selected gives true; a list
    /// holding only A gives false, so the box stays unchecked.
    /// </summary>
    private bool AllSelected => page is { MediaItems.Count: > 0 }
        && page.MediaItems.Any(x => !x.Deleting)
        && page.MediaItems.All(x => x.Deleting || selected.Contains(x.Id));

    /// <summary>
    /// Sequence numbers are fixed literals for each position in the tree, as Blazor's diff matches
    /// frames by them. The body renders the heading, then exactly one of: no tenant, unavailable,
    /// loading, or the loaded panel. After that come the optional delete and details dialogs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Look["ProblemMediaItems"]);
            title.AddMarkupContent(3, " · Ixvotix");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "workspace-page");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "workspace-heading");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "eyebrow");
        builder.AddContent(11, Look["WorkspaceMenu"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "h1");
        builder.AddContent(14, Look["ProblemMediaItems"]);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, Look["ProblemMediaItemsIntro"]);
        builder.CloseElement();
        builder.CloseElement();

        // The order matters: a missing tenant wins over an unavailable result, and that wins over
        // a page still loading.
        if (Tenant is null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "panel section-empty");
            builder.AddContent(21, Look["NoTenant"]);
            builder.CloseElement();
        }
        else if (unavailable)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "panel section-empty");
            builder.AddAttribute(24, "role", "status");
            builder.AddContent(25, Look["Unavailable"]);
            builder.CloseElement();
        }
        else if (page is null)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "panel section-empty");
            builder.AddAttribute(28, "role", "status");
            builder.AddContent(29, Look["Loading"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(30, "section");
            builder.AddAttribute(31, "class", "panel workspace-panel");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "problem-toolbar");
            builder.AddAttribute(34, "role", "toolbar");
            builder.AddAttribute(35, "aria-label", Look["ProblemToolbar"]);

            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "storage-toggle problem-select-all");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "checkbox");
            // Clicking runs ToggleAll, which clears the selection when AllSelected is true and
            // otherwise adds every non-deleting item.
            builder.AddAttribute(40, "checked", AllSelected);
            builder.AddAttribute(41, "disabled", page.MediaItems.Count == 0 || busy);
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
            builder.CloseElement();
            builder.AddContent(43, " ");
            builder.AddContent(44, Look["SelectAll"]);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n");

            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "muted problem-count");
            builder.AddAttribute(48, "aria-live", "polite");
            // Shows the selected count against the server's Total, not against the number of items
            // loaded so far.
            builder.AddContent(49, Look.Format("ProblemSelection", [selected.Count, page.Total]));
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "dashboard-actions");

            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "secondary-button danger-button");
            // Deleting needs a selection and the page's CanDelete permission; acknowledging below
            // checks CanAcknowledge the same way.
            builder.AddAttribute(56, "disabled", busy || selected.Count == 0 || !page.CanDelete);
            builder.AddAttribute(57, "title", Look["DeleteSelected"]);
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDeleteDialog));
            builder.OpenComponent<Glyph>(59);
            builder.AddComponentParameter(60, "Name", "trash");
            builder.CloseComponent();
            builder.AddContent(61, " ");
            builder.AddContent(62, Look["DeleteSelected"]);
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n");

            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "primary-button");
            builder.AddAttribute(67, "disabled", busy || selected.Count == 0 || !page.CanAcknowledge);
            builder.AddAttribute(68, "title", Look["AcknowledgeSelected"]);
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcknowledgeAsync));
            builder.OpenComponent<Glyph>(70);
            builder.AddComponentParameter(71, "Name", "check");
            builder.CloseComponent();
            builder.AddContent(72, " ");
            builder.AddContent(73, Look["AcknowledgeSelected"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            if (notice is not null)
            {
                builder.OpenElement(74, "p");
                builder.AddAttribute(75, "class", "notice");
                builder.AddAttribute(76, "role", "status");
                // notice holds a resource key, so an unknown outcome code still goes through the
                // Look lookup.
                builder.AddContent(77, Look[notice]);
                builder.CloseElement();
            }

            if (page.MediaItems.Count == 0)
            {
                builder.OpenElement(78, "p");
                builder.AddAttribute(79, "class", "section-empty");
                builder.AddAttribute(80, "role", "status");
                builder.AddContent(81, Look["NoProblemMediaItems"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(82, "p");
                builder.AddAttribute(83, "class", "muted problem-hint");
                builder.AddContent(84, Look["ProblemMediaItemsHint"]);
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n");

                builder.OpenElement(86, "ul");
                builder.AddAttribute(87, "class", "problem-grid");
                // Each card is a focusable element with role checkbox: a click or Space toggles
                // it, and a double click or Enter opens the details dialog.
                foreach (var picture in page.MediaItems)
                {
                    var isSelected = selected.Contains(picture.Id);
                    builder.OpenElement(88, "li");
                    // Keying by Id keeps each card's element matched to its item when a reload or
                    // poll replaces or extends the list.
                    builder.SetKey(picture.Id);

                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class",
                        $"problem-card {(isSelected ? "selected" : null)} {(picture.Deleting ? "deleting" : null)}");
                    builder.AddAttribute(91, "role", "checkbox");
                    builder.AddAttribute(92, "aria-checked", isSelected ? "true" : "false");
                    builder.AddAttribute(93, "tabindex", "0");
                    builder.AddAttribute(94, "aria-label", picture.Name);
                    // Each foreach iteration has its own picture variable, so every card's
                    // handlers capture that card's item.
                    builder.AddAttribute(95, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(picture)));
                    builder.AddAttribute(96, "ondblclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetailsAsync(picture.Id)));
                    builder.AddAttribute(97, "onkeydown",
                        EventCallback.Factory.Create<KeyboardEventArgs>(this, args => CardKeyAsync(args, picture)));

                    builder.OpenElement(98, "div");
                    builder.AddAttribute(99, "class", "problem-thumb");
                    if (picture.Thumbnail is { } thumbnail)
                    {
                        builder.OpenElement(100, "img");
                        builder.AddAttribute(101, "src", thumbnail);
                        builder.AddAttribute(102, "alt");
                        builder.AddAttribute(103, "loading", "lazy");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenComponent<Glyph>(104);
                        builder.AddComponentParameter(105, "Name", "images");
                        builder.CloseComponent();
                    }

                    builder.OpenElement(106, "span");
                    builder.AddAttribute(107, "class", "problem-check");
                    builder.AddAttribute(108, "aria-hidden", "true");
                    if (isSelected)
                    {
                        builder.OpenComponent<Glyph>(109);
                        builder.AddComponentParameter(110, "Name", "check");
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(111, "\n");

                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "problem-body");
                    builder.OpenElement(114, "strong");
                    builder.AddContent(115, picture.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(116, "\n");
                    builder.OpenElement(117, "small");
                    builder.AddAttribute(118, "class", "muted");
                    // Date in Look.Culture's short "g" pattern, followed by the event name when
                    // one is set.
                    builder.AddContent(119, Format(picture.Date));
                    builder.AddContent(120, picture.Event is { } eventName ? " · " + eventName : "");
                    builder.CloseElement();
                    if (picture.Deleting)
                    {
                        builder.OpenElement(121, "span");
                        builder.AddAttribute(122, "class", "problem-state");
                        builder.AddContent(123, Look["MediaItemDeleting"]);
                        builder.CloseElement();
                    }
                    builder.OpenElement(124, "span");
                    builder.AddAttribute(125, "class", "problem-chips");
                    foreach (var problem in picture.Problems)
                    {
                        builder.OpenElement(126, "span");
                        // Each problem value is looked up as a key built as "Problem_" plus its
                        // text.
                        builder.AddContent(127, Look["Problem_" + problem]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(128, "\n");

                    builder.OpenElement(129, "button");
                    builder.AddAttribute(130, "type", "button");
                    builder.AddAttribute(131, "class", "problem-info");
                    builder.AddAttribute(132, "title", Look["ShowMediaItemDetails"]);
                    builder.AddAttribute(133, "aria-label", Look["ShowMediaItemDetails"]);
                    builder.AddAttribute(134, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetailsAsync(picture.Id)));
                    builder.OpenComponent<Glyph>(135);
                    builder.AddComponentParameter(136, "Name", "info");
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();

                // Load more is offered while fewer items are loaded than the server reports.
                // Example: 20 of 55 loaded shows it, and the next request uses skip 20.
                if (page.MediaItems.Count < page.Total)
                {
                    builder.OpenElement(137, "div");
                    builder.AddAttribute(138, "class", "dashboard-actions");
                    builder.OpenElement(139, "button");
                    builder.AddAttribute(140, "type", "button");
                    builder.AddAttribute(141, "class", "secondary-button");
                    builder.AddAttribute(142, "disabled", busy);
                    builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
                    builder.OpenComponent<Glyph>(144);
                    builder.AddComponentParameter(145, "Name", "refresh");
                    builder.CloseComponent();
                    builder.AddContent(146, " ");
                    builder.AddContent(147, Look["LoadMore"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The dialog element is rendered closed and opened by the JS call in OnAfterRenderAsync.
        // Escape is handled by DialogKey, and submit by DeleteAsync with the browser's default
        // submit prevented.
        if (dialog == DialogKind.Delete)
        {
            builder.OpenElement(148, "dialog");
            builder.AddAttribute(149, "class", "setup-dialog workspace-dialog");
            builder.AddAttribute(150, "aria-labelledby", "problem-dialog-heading");
            builder.AddAttribute(151, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, DialogKey));
            builder.AddElementReferenceCapture(152, value => dialogElement = value);

            builder.OpenElement(153, "form");
            builder.AddAttribute(154, "class", "setup-content");
            builder.AddAttribute(155, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, DeleteAsync));
            builder.AddEventPreventDefaultAttribute(156, "onsubmit", true);

            builder.OpenElement(157, "h2");
            builder.AddAttribute(158, "id", "problem-dialog-heading");
            builder.AddAttribute(159, "tabindex", "-1");
            builder.AddContent(160, Look["DeleteSelected"]);
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n");

            builder.OpenElement(162, "p");
            builder.AddContent(163, Look.Format("ConfirmDeleteMediaItems", [selected.Count]));
            builder.CloseElement();
            builder.AddMarkupContent(164, "\n");

            builder.OpenElement(165, "p");
            builder.AddAttribute(166, "class", "muted");
            builder.AddContent(167, Look["ConfirmDeleteMediaItemsHint"]);
            builder.CloseElement();
            builder.AddMarkupContent(168, "\n");

            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "wizard-actions");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "class", "secondary-button");
            builder.AddAttribute(173, "type", "button");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.AddAttribute(175, "disabled", busy);
            builder.AddContent(176, Look["Cancel"]);
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n");
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "class", "primary-button danger-button");
            builder.AddAttribute(180, "type", "submit");
            builder.AddAttribute(181, "disabled", busy);
            builder.OpenComponent<Glyph>(182);
            builder.AddComponentParameter(183, "Name", "trash");
            builder.CloseComponent();
            builder.AddContent(184, " ");
            builder.AddContent(185, Look["DeleteSelected"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Needs both an item id and a tenant. The list of loaded ids is passed along, and the
        // Closed callback clears detailsMediaItem; since the callback targets this component, it
        // re-renders afterwards.
        if (detailsMediaItem is { } mediaItemId && Tenant is { } tenantId)
        {
            builder.OpenComponent<MediaItemDetailsDialog>(186);
            builder.AddComponentParameter(187, "Tenant", tenantId);
            builder.AddComponentParameter(188, "MediaItemId", mediaItemId);
            builder.AddComponentParameter(189, "MediaItemIds",
                (IReadOnlyList<long>?)page?.MediaItems.Select(x => x.Id).ToList());
            builder.AddComponentParameter(190, "Closed", EventCallback.Factory.Create(this, () =>
            {
                detailsMediaItem = null;
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs on every parameter update, but only a change of the cascaded tenant resets the page.
    /// Example: switching from tenant 5 to 7 stops polling, clears page, selection, notice and
    /// dialog, then loads tenant 7 from skip 0. A switch to null clears everything and loads
    /// nothing.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (loadedTenant == Tenant)
        {
            return;
        }

        StopPolling();
        // Set before the await so LoadAsync's staleness check compares against the new tenant.
        loadedTenant = Tenant;
        page = null;
        selected.Clear();
        notice = null;
        unavailable = false;
        dialog = DialogKind.None;
        if (Tenant is { } id)
        {
            await LoadAsync(id, skip: 0);
        }
    }

    /// <summary>
    /// Fetches one batch starting at skip. With skip 0, or no current page, the batch replaces the
    /// page. Otherwise the old items are put in front of the new ones, and the new response's Total
    /// and other values are kept. Example: 20 loaded plus a batch of 20 at skip 20 gives 40 items.
    /// </summary>
    private async Task LoadAsync(long id, int skip)
    {
        var loaded = await Client.LoadProblemsAsync(id, skip);
        // A tenant switch during the await makes this response stale, so it is dropped without
        // touching state.
        if (loadedTenant != id)
        {
            return;
        }

        // On a null result the old page stays in memory, but the unavailable branch hides it.
        unavailable = loaded is null;
        if (loaded is not null)
        {
            page = skip == 0 || page is null
                ? loaded
                : loaded with
                {
                    MediaItems = [.. page.MediaItems, .. loaded.MediaItems],
                };
            // Drops selected ids that are no longer in the list, so the count and the requests
            // only cover listed items.
            selected.IntersectWith(page.MediaItems.Select(x => x.Id));
            if (page.MediaItems.Any(x => x.Deleting))
            {
                // A loop that is already running is kept, because StartPolling returns early.
                StartPolling(id);
            }
        }
    }

    /// <summary>
    /// Appends the next batch, using the number of loaded items as skip; busy blocks double clicks
    /// while the request runs.
    /// </summary>
    private async Task LoadMoreAsync()
    {
        if (busy || Tenant is not { } id || page is null)
        {
            return;
        }

        busy = true;
        try
        {
            await LoadAsync(id, page.MediaItems.Count);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Remove returns false when the id was absent, which then adds it; this gives one toggle.
    /// Deleting items are ignored, so they cannot be selected this way.
    /// </summary>
    private void Toggle(ProblemMediaItem picture)
    {
        if (!picture.Deleting && !selected.Remove(picture.Id))
        {
            selected.Add(picture.Id);
        }
    }

    private void ToggleAll()
    {
        if (page is null)
        {
            return;
        }

        if (AllSelected)
        {
            selected.Clear();
        }
        else
        {
            selected.UnionWith(page.MediaItems.Where(x => !x.Deleting).Select(x => x.Id));
        }
    }

    /// <summary>
    /// Space toggles the card and Enter opens details; other keys do nothing.
    /// </summary>
    private async Task CardKeyAsync(KeyboardEventArgs args, ProblemMediaItem picture)
    {
        if (args.Key == " ")
        {
            Toggle(picture);
        }
        else if (args.Key == "Enter")
        {
            await OpenDetailsAsync(picture.Id);
        }
    }

    /// <summary>
    /// Sends a snapshot of the selected ids. On "Saved" the selection is cleared and the list is
    /// reloaded from skip 0, which drops any extra batches loaded earlier. Any other code X leaves
    /// the selection and becomes the notice key "WorkspaceAction_X".
    /// </summary>
    private async Task AcknowledgeAsync()
    {
        if (busy || Tenant is not { } id || selected.Count == 0)
        {
            return;
        }

        busy = true;
        try
        {
            // The collection expression builds a new collection from the set, so later changes to
            // selected do not alter the request.
            var outcome = await Client.AcknowledgeProblemsAsync(id, [.. selected]);
            notice = outcome.Code == "Saved" ? "ProblemsAcknowledgedNotice" : "WorkspaceAction_" + outcome.Code;
            if (outcome.Code == "Saved")
            {
                selected.Clear();
                await LoadAsync(id, skip: 0);
            }
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Only marks the dialog for rendering; the element does not exist yet, so the actual open
    /// happens after the next render.
    /// </summary>
    private void OpenDeleteDialog()
    {
        if (selected.Count == 0)
        {
            return;
        }

        dialog = DialogKind.Delete;
        openOnRender = true;
    }

    /// <summary>
    /// Same flow as acknowledging, but the dialog is closed whatever the outcome. On "Saved" the
    /// reload may find items marked Deleting, and that starts the polling loop.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (busy || Tenant is not { } id || selected.Count == 0)
        {
            return;
        }

        busy = true;
        try
        {
            var outcome = await Client.DeleteMediaItemsAsync(id, [.. selected]);
            notice = outcome.Code == "Saved" ? "MediaItemsDeletingNotice" : "WorkspaceAction_" + outcome.Code;
            CloseDialog();
            if (outcome.Code == "Saved")
            {
                selected.Clear();
                await LoadAsync(id, skip: 0);
            }
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Returns a completed task so it fits the async event-callback signature; rendering the
    /// details dialog is left to BuildRenderTree.
    /// </summary>
    private Task OpenDetailsAsync(long pictureId)
    {
        detailsMediaItem = pictureId;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Works only when a dialog was just requested and is still set. The flag is cleared before any
    /// await, so renders that happen during the module import do not open the dialog a second time.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!openOnRender || dialog == DialogKind.None)
        {
            return;
        }

        openOnRender = false;
        // The module is imported once and cached for later dialogs.
        module ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Ixvotix.Frontend.Shared/appearance.js");
        await module.InvokeVoidAsync("openSetup", dialogElement);
    }

    private void CloseDialog() => dialog = DialogKind.None;

    /// <summary>
    /// Escape closes the dialog unless a delete is running, so it stays open until the request
    /// finishes.
    /// </summary>
    private void DialogKey(KeyboardEventArgs args)
    {
        if (args.Key == "Escape" && !busy)
        {
            CloseDialog();
        }
    }

    /// <summary>
    /// Only one loop runs at a time. The token is copied into a local, so the loop keeps checking
    /// its own source even after the field is set to null or replaced.
    /// </summary>
    private void StartPolling(long id)
    {
        if (polling is not null)
        {
            return;
        }

        polling = new CancellationTokenSource();
        var token = polling.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // A four-second period. Once the token is cancelled, WaitForNextTickAsync throws
                // OperationCanceledException, which the catch below absorbs to end the task
                // quietly.
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
                while (await timer.WaitForNextTickAsync(token))
                {
                    // Runs the tick on the component's dispatcher, so reading and writing page,
                    // selected and busy is serialized with the event handlers.
                    await InvokeAsync(async () =>
                    {
                        // Skips the tick while an action runs or a dialog is open, so the list is
                        // not replaced beneath them.
                        if (!busy && dialog == DialogKind.None)
                        {
                            // The number of items shown now; the reload refetches that many, so
                            // pages loaded through load more are not lost.
                            var count = page?.MediaItems.Count ?? 0;
                            var loaded = await Client.LoadProblemsAsync(id, skip: 0);
                            // Refetches until the shown count is reached, capped at the new Total.
                            // Example: 45 shown and Total now 43 gives a target of 43; a first
                            // batch of 20 then leads to requests at skip 20 and skip 40.
                            while (!token.IsCancellationRequested && loaded is not null
                                && loaded.MediaItems.Count < Math.Min(count, loaded.Total))
                            {
                                var more = await Client.LoadProblemsAsync(id, loaded.MediaItems.Count);
                                // An empty or null batch ends the refetch early, so a shrinking
                                // server list cannot cause an endless loop.
                                if (more is null || more.MediaItems.Count == 0)
                                {
                                    break;
                                }

                                loaded = loaded with
                                {
                                    MediaItems = [.. loaded.MediaItems, .. more.MediaItems],
                                };
                            }

                            // Discards the result if polling was stopped during the requests, for
                            // example by a tenant switch or disposal.
                            if (!token.IsCancellationRequested && loaded is not null)
                            {
                                page = loaded;
                                selected.IntersectWith(page.MediaItems.Select(x => x.Id));
                                // Needed because this code does not run from a UI event, which
                                // would re-render on its own.
                                StateHasChanged();
                                if (!page.MediaItems.Any(x => x.Deleting))
                                {
                                    // Cancels this loop's own token, so its next wait throws and
                                    // the task ends.
                                    StopPolling();
                                }
                            }
                        }
                    });
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        });
    }

    /// <summary>
    /// Cancels before disposing so a waiting loop wakes up and ends. Setting the field to null lets
    /// StartPolling begin a new loop later.
    /// </summary>
    private void StopPolling()
    {
        polling?.Cancel();
        polling?.Dispose();
        polling = null;
    }

    private string Format(DateTime value) => value.ToString("g", Look.Culture);

    /// <summary>
    /// Stops polling before releasing the JS module. A JSDisconnectedException is ignored, since
    /// the JS side may already be gone when the component is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StopPolling();
        if (module is not null)
        {
            try
            {
                await module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}
