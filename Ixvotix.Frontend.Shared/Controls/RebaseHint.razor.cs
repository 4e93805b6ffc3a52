/*
 * Shows a note about rebasing for one tenant and, when CanStart is true, a button that asks the
 * client to create a "Rebase" execution. The result is stored in notice as a localisation key and
 * shown as a status line. The busy flag disables the button while the request runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Ixvotix.Frontend.Shared.Controls;

public class RebaseHint : ComponentBase
{
    [CascadingParameter]
    private Services.Appearance Look { get; set; } = null!;

    [Parameter, EditorRequired]
    public long Tenant { get; set; }

    [Parameter]
    public bool CanStart { get; set; }

    [Inject]
    private Services.IIxvotixClient Client { get; set; } = null!;

    private bool busy;
    private string? notice;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rebase-hint");
        builder.AddAttribute(2, "role", "note");

        builder.OpenComponent<Glyph>(3);
        builder.AddComponentParameter(4, "Name", "refresh");
        builder.CloseComponent();

        builder.AddMarkupContent(5, "\n    ");
        builder.OpenElement(6, "p");
        builder.AddContent(7, Look["RebaseHint"]);
        builder.AddContent(8, " ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "muted");
        builder.AddContent(11, Look["RebaseDurationHint"]);
        builder.CloseElement();
        builder.CloseElement();

        // When CanStart is false no button renders, so StartAsync cannot be reached from this
        // component.
        if (CanStart)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "secondary-button");
            builder.AddAttribute(15, "disabled", busy);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
            builder.AddContent(17, Look["StartRebase"]);
            builder.CloseElement();
        }

        if (notice is not null)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "notice");
            builder.AddAttribute(20, "role", "status");
            // notice holds a key rather than text, and Look turns it into the displayed message.
            builder.AddContent(21, Look[notice]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task StartAsync()
    {
        // This stops a second click that arrives before the disabled state has been rendered.
        if (busy) return;
        busy = true;
        try
        {
            // If the call throws, notice keeps its previous value, and the finally block still
            // clears busy before the exception propagates.
            var outcome = await Client.CreateExecutionAsync(Tenant, new Services.NewExecution("Rebase"));
            // A "Saved" code maps to the RebaseStarted key. Any other code becomes
            // WorkspaceAction_ followed by that code.
            notice = outcome.Code == "Saved" ? "RebaseStarted" : "WorkspaceAction_" + outcome.Code;
        }
        finally { busy = false; }
    }
}
