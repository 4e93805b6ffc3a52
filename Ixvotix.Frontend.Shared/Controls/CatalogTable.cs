/*
 * Renders a Blazor table with one row per item, where each row is identified by a long id and the
 * table tracks one selected id through the Selected and SelectedChanged pair. Click or Space
 * selects a row, and double-click or Enter opens it. Opening first selects the row and then raises
 * Opened. The parent owns the selection: this component reads Selected and only reports changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Ixvotix.Frontend.Shared.Controls;

public class CatalogTable<TItem> : ComponentBase
{
    [Parameter, EditorRequired]
    public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();

    [Parameter, EditorRequired]
    public RenderFragment Header { get; set; } = default!;

    [Parameter, EditorRequired]
    public RenderFragment<TItem> Row { get; set; } = default!;

    /// <summary>
    /// Ids should be distinct per item, because they serve as render keys and are compared against
    /// Selected.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<TItem, long> IdOf { get; set; } = default!;

    [Parameter]
    public long? Selected { get; set; }

    [Parameter]
    public EventCallback<long?> SelectedChanged { get; set; }

    [Parameter]
    public EventCallback<long> Opened { get; set; }

    [Parameter]
    public string? Label { get; set; }

    private async Task SelectAsync(long id)
    {
        // Skips the callback when the row is already selected, so clicking the selected row again
        // raises nothing.
        if (Selected != id)
        {
            await SelectedChanged.InvokeAsync(id);
        }
    }

    private async Task OpenAsync(long id)
    {
        // SelectedChanged is awaited before Opened, so the selection is reported before the open.
        await SelectAsync(id);
        await Opened.InvokeAsync(id);
    }

    /// <summary>
    /// Only Enter and Space do anything here; every other key completes at once.
    /// </summary>
    private Task KeyAsync(KeyboardEventArgs args, long id) =>
        args.Key switch
        {
            "Enter" => OpenAsync(id),
            " " => SelectAsync(id),
            _ => Task.CompletedTask
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "workspace-table-scroll");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "workspace-table catalog-table");
        builder.AddAttribute(4, "aria-label", Label);
        builder.OpenElement(5, "thead");
        builder.OpenElement(6, "tr");
        builder.AddContent(7, Header);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n        ");
        builder.OpenElement(9, "tbody");
        foreach (var item in Items)
        {
            // When Selected is null, no id equals it, so no row is marked.
            var id = IdOf(item); var isSelected = id == Selected;

            builder.OpenElement(10, "tr");
            // A null value leaves the class attribute off the row.
            builder.AddAttribute(11, "class", isSelected ? "selected-row" : null);
            builder.AddAttribute(12, "tabindex", "0");
            builder.AddAttribute(13, "aria-selected", isSelected ? "true" : "false");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(id)));
            builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(id)));
            builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => KeyAsync(args, id)));
            // Keying by id lets Blazor match rows across re-renders when items are reordered,
            // inserted or removed.
            builder.SetKey(id);
            builder.AddContent(17, Row(item));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
