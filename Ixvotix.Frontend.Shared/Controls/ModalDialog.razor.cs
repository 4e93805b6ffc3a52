/*
 * Renders a dialog element with a heading, a close button and caller content. After the first
 * render it loads the appearance.js module and calls its openSetup with the captured element.
 * Escape and the close button both go through CloseAsync, which raises Closed unless Busy is set.
 * The dialog never hides itself, so the parent has to react to Closed. The module reference taken
 * on the first render is released in DisposeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Ixvotix.Frontend.Shared.Controls;

public class ModalDialog : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    [CascadingParameter]
    private Services.Appearance Look { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public EventCallback Closed { get; set; }

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<KeyboardEventArgs> KeyDown { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The Guid "N" format gives 32 hex digits, so the 7-character "dialog-" prefix plus the first
    /// 8 digits make 15 characters. The same id links aria-labelledby on the dialog to the h2.
    /// </summary>
    private readonly string headingId = $"dialog-{Guid.NewGuid():N}"[..15];
    private ElementReference element;
    private IJSObjectReference? module;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        // A null CssClass concatenates as an empty string and leaves only a trailing space.
        builder.AddAttribute(1, "class", "setup-dialog workspace-dialog " + CssClass);
        builder.AddAttribute(2, "aria-labelledby", headingId);
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        builder.AddElementReferenceCapture(4, value => element = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "setup-content");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "picture-dialog-heading");

        builder.OpenElement(9, "h2");
        builder.AddAttribute(10, "id", headingId);
        // A tabindex of -1 lets script focus the heading without adding it to the tab order.
        builder.AddAttribute(11, "tabindex", "-1");
        builder.AddContent(12, Title);
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n            ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "secondary-button icon-button");
        builder.AddAttribute(17, "title", Look["Close"]);
        builder.AddAttribute(18, "aria-label", Look["Close"]);
        builder.AddAttribute(19, "disabled", Busy);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.OpenComponent<Glyph>(21);
        builder.AddComponentParameter(22, "Name", "close");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(23, "\n        ");
        builder.AddContent(24, ChildContent);

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            // This runs only on the first render, by which time element has been captured. A
            // disconnected JS runtime is ignored, and module then stays null.
            module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Ixvotix.Frontend.Shared/appearance.js");
            await module.InvokeVoidAsync("openSetup", element);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Escape is handled here and never reaches KeyDown, while every other key is forwarded to it.
    /// </summary>
    private Task KeyAsync(KeyboardEventArgs args) =>
        args.Key == "Escape" ? CloseAsync() : KeyDown.InvokeAsync(args);

    private Task CloseAsync() => Busy ? Task.CompletedTask : Closed.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        // If the import never completed, there is nothing to release.
        if (module is null) return;
        try { await module.DisposeAsync(); } catch (JSDisconnectedException) { }
    }
}
