using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
/// Filters the list it sits next to as the operator types.
/// </summary>
/// <remarks>Debounced: the words are passed on once typing stops for a moment, rather than on
/// every keystroke. Pressing Enter passes them on at once.</remarks>
public class SearchBox : ComponentBase, IDisposable
{
    /// <summary>The words already applied by the page, e.g. after a reload.</summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>Called with the words once typing stops for a moment.</summary>
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>Shown until the operator types something.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";

    private string? text;
    private CancellationTokenSource? pending;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals that stay fixed per element, so the renderer can match
        // elements between renders.
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "list-search");
        builder.OpenComponent<Glyph>(2);
        builder.AddComponentParameter(3, "Name", "search");
        builder.CloseComponent();
        builder.AddContent(4, " ");

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "sr-only");
        builder.AddContent(7, Label);
        builder.CloseElement();
        builder.AddContent(8, " ");

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "search");
        builder.AddAttribute(11, "placeholder", Label);
        builder.AddAttribute(12, "value", text);
        builder.AddAttribute(13, "maxlength", "100");
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Input));
        builder.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Once text holds anything other than null, later changes to Value no longer reach the box.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Never copied over the top of an edit in progress.
        text ??= Value;
    }

    private void Input(ChangeEventArgs args)
    {
        text = args.Value?.ToString();
        pending?.Cancel();
        // A fresh source per keystroke, with the previous one cancelled, means only the last delay
        // in a burst of typing runs to completion.
        pending = new CancellationTokenSource();
        // The continuation reads the field text when it fires, so it passes the latest words.
        // OnlyOnRanToCompletion stops a cancelled delay from passing anything.
        var token = pending.Token;

        // Not awaited: once the delay runs out uncancelled, the words are handed back to the
        // renderer's context and passed on.
        _ = Task.Delay(350, token).ContinueWith(_ => InvokeAsync(() => ValueChanged.InvokeAsync(text)),
            token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    private Task KeyAsync(KeyboardEventArgs args)
    {
        if (args.Key != "Enter") return Task.CompletedTask;

        // Enter does not wait out the delay: the operator asked for the page as it reads now.
        pending?.Cancel();
        // Cancelling first keeps a pending delay from passing the same words a second time.
        return ValueChanged.InvokeAsync(text);
    }

    /// <inheritdoc />
    public void Dispose() => pending?.Cancel();
}
