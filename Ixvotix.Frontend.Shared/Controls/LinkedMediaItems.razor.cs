/*
 * Shows a paged, searchable grid of the media items linked to one entity (Tenant, Kind, EntityId)
 * and opens a details dialog for the chosen item. OnParametersSetAsync reloads when Tenant,
 * EntityId or Version changes, keeping search and paging for a Version-only change and resetting
 * them for a different entity. The search box and pager update skip, take and search before
 * calling LoadAsync, which numbers each request so that only the newest response is applied.
 * Setting opened, by double-click, Enter or the info button, renders the dialog, and its Closed
 * callback clears opened again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Ixvotix.Frontend.Shared.Controls;

public class LinkedMediaItems : ComponentBase
{
    [CascadingParameter] private Services.Appearance Look { get; set; } = null!;
    [Inject] private Services.IIxvotixClient Client { get; set; } = null!;
    [Parameter, EditorRequired] public long Tenant { get; set; }
    [Parameter, EditorRequired] public string Kind { get; set; } = "";
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public long? EntityId { get; set; }
    /// <summary>
    /// Raising Version reloads the same entity while keeping the current page and search text.
    /// </summary>
    [Parameter] public int Version { get; set; }

    private Services.CatalogPage<Services.MediaItemThumb>? page;
    /// <summary>
    /// Starts as (0, null, 0); if the first parameters match that value no load runs, which is
    /// harmless because a null EntityId only shows the prompt.
    /// </summary>
    private (long, long?, int) loaded;
    /// <summary>
    /// request numbers each load; take starts at the catalog's default page size and is later
    /// replaced by the pager.
    /// </summary>
    private int skip, take = Services.Catalog.DefaultPageSize, request;
    private string? search;
    private bool failed;
    private long? opened;
    /// <summary>
    /// Eight hex characters from a new GUID give each instance its own id for aria-labelledby.
    /// </summary>
    private readonly string headingId = "linked-" + Guid.NewGuid().ToString("N")[..8];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel workspace-panel linked-pictures");
        builder.AddAttribute(2, "aria-labelledby", headingId);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "catalog-toolbar");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "id", headingId);
        builder.AddContent(7, Title);
        builder.CloseElement();
        if (EntityId is not null)
        {
            builder.OpenComponent<SearchBox>(8);
            builder.AddComponentParameter(9, "Label", Look["SearchMediaItems"]);
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, SearchAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (EntityId is null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "muted section-empty");
            builder.AddContent(13, Look["SelectEntryForMediaItems"]);
            builder.CloseElement();
        }
        else if (page is null)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "muted section-empty");
            builder.AddAttribute(16, "role", "status");
            // page is null both while loading and after a failed load; failed selects which
            // message appears.
            builder.AddContent(17, Look[failed ? "Unavailable" : "Loading"]);
            builder.CloseElement();
        }
        else if (page.Items.Count == 0)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "muted section-empty");
            builder.AddAttribute(20, "role", "status");
            // A null search distinguishes an entity with no linked items from a search that
            // matched nothing.
            builder.AddContent(21, Look[search is null ? "NoLinkedMediaItems" : "NoSearchResults"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "ul");
            builder.AddAttribute(23, "class", "problem-grid thumb-grid");
            foreach (var picture in page.Items)
            {
                builder.OpenElement(24, "li");
                builder.SetKey(picture.Id);
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "problem-card");
                builder.AddAttribute(27, "tabindex", "0");
                builder.AddAttribute(28, "role", "button");
                builder.AddAttribute(29, "aria-label", picture.Name);
                builder.AddAttribute(30, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => opened = picture.Id));
                // Enter on the focused card opens the same dialog as a double-click.
                builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => Key(args, picture.Id)));
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "problem-thumb");
                if (picture.Thumbnail is { } thumbnail)
                {
                    builder.OpenElement(34, "img");
                    builder.AddAttribute(35, "src", thumbnail);
                    builder.AddAttribute(36, "alt");
                    builder.AddAttribute(37, "loading", "lazy");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<Glyph>(38);
                    builder.AddComponentParameter(39, "Name", "images");
                    builder.CloseComponent();
                }

                builder.CloseElement();
                builder.AddMarkupContent(40, " ");
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "problem-body");
                builder.OpenElement(43, "strong");
                builder.AddContent(44, picture.Name);
                builder.CloseElement();
                builder.AddMarkupContent(45, " ");
                builder.OpenElement(46, "small");
                builder.AddAttribute(47, "class", "muted");
                builder.AddContent(48, picture.Date.ToString("g", Look.Culture));
                builder.AddContent(49, picture.Event is { } eventName ? " · " + eventName : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(50, " ");
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "type", "button");
                builder.AddAttribute(53, "class", "problem-info");
                builder.AddAttribute(54, "title", Look["ShowMediaItemDetails"]);
                builder.AddAttribute(55, "aria-label", Look["ShowMediaItemDetails"]);
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => opened = picture.Id));
                builder.OpenComponent<Glyph>(57);
                builder.AddComponentParameter(58, "Name", "info");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Because LoadAsync clears page, the pager disappears during every reload and reappears
        // with the new total.
        if (page is { Total: > 0 })
        {
            builder.OpenComponent<Pager>(59);
            builder.AddComponentParameter(60, "Total", page.Total);
            builder.AddComponentParameter(61, "Skip", skip);
            builder.AddComponentParameter(62, "Take", take);
            builder.AddComponentParameter(63, "Changed", EventCallback.Factory.Create<(int, int)>(this, PageAsync));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (opened is { } openedId)
        {
            builder.OpenComponent<MediaItemDetailsDialog>(64);
            builder.AddComponentParameter(65, "Tenant", Tenant);
            builder.AddComponentParameter(66, "MediaItemId", openedId);
            // The dialog receives only the Ids on the current page, or null when no page is
            // loaded.
            IReadOnlyList<long>? ids = page?.Items.Select(x => x.Id).ToList();
            builder.AddComponentParameter(67, "MediaItemIds", ids);
            builder.AddComponentParameter(68, "Closed", EventCallback.Factory.Create(this, () => opened = null));
            builder.CloseComponent();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        var next = (Tenant, EntityId, Version);
        // Computed before loaded is overwritten: from (5, 12, 0) to (5, 12, 1) keeps skip and
        // search, while (5, 13, 0) resets to the first page with no search.
        var sameEntry = loaded.Item1 == Tenant && loaded.Item2 == EntityId;
        if (loaded == next)
        {
            return;
        }

        loaded = next;
        if (!sameEntry)
        {
            skip = 0;
            search = null;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Numbers each load; if a search for "a" takes request 3 and "ab" takes request 4, a late
        // response for 3 fails the check below and is ignored.
        var current = ++request;
        // Clearing page first shows the loading status and hides the pager until the response
        // arrives.
        page = null;
        failed = false;
        if (EntityId is not { } id)
        {
            return;
        }

        // This local named loaded hides the field of the same name inside this method.
        var loaded = await Client.LoadLinkedMediaItemsAsync(Tenant, Kind, id, new Services.ListQuery(skip, take, search));
        if (current != request)
        {
            return;
        }

        page = loaded;
        // A null response leaves page null and sets failed, which shows "Unavailable".
        failed = loaded is null;
    }

    private Task SearchAsync(string? value)
    {
        // Whitespace-only input clears the filter; skip resets because the old offset may exceed
        // the new result count.
        search = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        skip = 0;
        return LoadAsync();
    }

    private Task PageAsync((int Skip, int Take) value)
    {
        (skip, take) = value;
        return LoadAsync();
    }

    private void Key(KeyboardEventArgs args, long id)
    {
        // Keys other than Enter are ignored.
        if (args.Key == "Enter")
        {
            opened = id;
        }
    }
}
