/*
 * Renders paging controls for a list of Total items: a range summary, a page-size select, and
 * first, previous, next and last buttons around a "page x of y" label. The pager never changes
 * Skip or Take itself. Every action raises Changed with a new (Skip, Take) pair, and the parent
 * loads that slice and passes the new values back as parameters. All text is looked up by key in
 * the cascaded Appearance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Ixvotix.Frontend.Shared.Controls;

public class Pager : ComponentBase
{
    [CascadingParameter]
    private Services.Appearance Look { get; set; } = null!;

    [Parameter]
    public int Total { get; set; }

    [Parameter]
    public int Skip { get; set; }

    [Parameter]
    public int Take { get; set; } = Services.Catalog.DefaultPageSize;

    /// <summary>Fires with the offset and size the caller should load next.</summary>
    [Parameter]
    public EventCallback<(int Skip, int Take)> Changed { get; set; }

    /// <summary>
    /// This is a ceiling division of Total by Take, with a minimum of 1. Total 45 and Take 20 give
    /// (45 + 19) / 20 = 3. Total 0 gives 0, which is raised to 1, so an empty list still shows page
    /// 1 of 1.
    /// </summary>
    private int Pages => Math.Max(1, (Total + Take - 1) / Math.Max(1, Take));
    /// <summary>
    /// This is the one-based page that contains Skip. Skip 40 and Take 20 give 40 / 20 + 1 = 3. A
    /// Skip that is not a multiple of Take counts as the page it falls in.
    /// </summary>
    private int Page => Skip / Math.Max(1, Take) + 1;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "pager");
        builder.AddAttribute(2, "aria-label", Look["PagerLabel"]);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "pager-range");
        builder.AddAttribute(5, "aria-live", "polite");
        builder.AddContent(6, Range());
        builder.CloseElement();

        builder.AddMarkupContent(7, "\n    ");
        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "pager-size");
        builder.OpenElement(10, "span");
        builder.AddContent(11, Look["PageSize"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "value", Take);
        builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SizeAsync));
        // Sequence numbers 16 to 18 repeat for each option, which the render tree diff allows
        // inside a loop.
        foreach (var size in Services.Catalog.PageSizes)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", size);
            builder.AddContent(18, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n    ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "pager-buttons");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "secondary-button icon-button");
        builder.AddAttribute(25, "title", Look["PageFirst"]);
        builder.AddAttribute(26, "aria-label", Look["PageFirst"]);
        // First and previous are disabled only at Skip 0, so an offset inside page 1, such as Skip
        // 5, still enables them.
        builder.AddAttribute(27, "disabled", Skip == 0);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(0)));
        builder.OpenComponent<Glyph>(29);
        builder.AddComponentParameter(30, "Name", "first");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(31, "\n        ");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "secondary-button icon-button");
        builder.AddAttribute(35, "title", Look["PagePrevious"]);
        builder.AddAttribute(36, "aria-label", Look["PagePrevious"]);
        builder.AddAttribute(37, "disabled", Skip == 0);
        // Skip - Take can go negative, for example Skip 10 and Take 20 give -10, and GoAsync
        // clamps that to 0.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(Skip - Take)));
        builder.OpenComponent<Glyph>(39);
        builder.AddComponentParameter(40, "Name", "previous");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(41, "\n        ");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "pager-page");
        builder.AddContent(44, Look.Format("PageOf", Page, Pages));
        builder.CloseElement();

        builder.AddMarkupContent(45, "\n        ");
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "secondary-button icon-button");
        builder.AddAttribute(49, "title", Look["PageNext"]);
        builder.AddAttribute(50, "aria-label", Look["PageNext"]);
        // Page >= Pages disables next and last on the final page. It also disables them when Total
        // is 0, because both values are then 1.
        builder.AddAttribute(51, "disabled", Page >= Pages);
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(Skip + Take)));
        builder.OpenComponent<Glyph>(53);
        builder.AddComponentParameter(54, "Name", "next");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(55, "\n        ");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "secondary-button icon-button");
        builder.AddAttribute(59, "title", Look["PageLast"]);
        builder.AddAttribute(60, "aria-label", Look["PageLast"]);
        builder.AddAttribute(61, "disabled", Page >= Pages);
        // This is the offset of the last page's first item: Pages 3 and Take 20 give 40.
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync((Pages - 1) * Take)));
        builder.OpenComponent<Glyph>(63);
        builder.AddComponentParameter(64, "Name", "last");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the first and last item numbers and the total, with the end capped at Total. Skip 40,
    /// Take 20 and Total 45 give 41, 45 and 45.
    /// </summary>
    private string Range() => Total == 0
        ? Look["PagerEmpty"]
        : Look.Format("PagerRange", Skip + 1, Math.Min(Total, Skip + Take), Total);

    /// <summary>
    /// Negative offsets become 0, and Take is passed through unchanged.
    /// </summary>
    private Task GoAsync(int skip) => Changed.InvokeAsync((Math.Max(0, skip), Take));

    /// <summary>
    /// A value that does not parse as an int raises nothing, so the current size stays in place. A
    /// parsed size is sent without being checked against PageSizes.
    /// </summary>
    private Task SizeAsync(ChangeEventArgs args)
    {
        // New size restarts at the first page.
        return int.TryParse(args.Value?.ToString(), out var size)
            ? Changed.InvokeAsync((0, size))
            : Task.CompletedTask;
    }
}
