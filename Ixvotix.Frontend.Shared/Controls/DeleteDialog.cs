/*
 * Renders a delete confirmation inside a ModalDialog from parameters alone, keeping no state of
 * its own. The parent passes Usages, Error and Busy and learns the outcome through Deleted or
 * Closed. The body shows the message and then exactly one of three states: the rules still using
 * the image, a server error, or the rebase question. The delete buttons appear only in the third
 * state, because their condition is the negation of the first two branches. Sequence numbers are
 * fixed literals per call site, so Blazor can match frames across renders when a branch appears or
 * disappears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
/// The delete confirmation shared by archive and inbox results. Shows the
/// message, lists every rule still using the image, and offers deleting only or
/// deleting with a rebase.
/// </summary>
public class DeleteDialog : ComponentBase
{
    /// <summary>Static wording.</summary>
    [CascadingParameter]
    Appearance Look { get; set; } = default!;

    /// <summary>The dialog title.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = "";

    /// <summary>The lead message.</summary>
    [Parameter, EditorRequired]
    public string Message { get; set; } = "";

    /// <summary>True while the delete is running.</summary>
    [Parameter]
    public bool Busy
    {
        get;
        set;
    }

    /// <summary>Rules still using the image; non-empty means deletion is refused.</summary>
    [Parameter]
    public IReadOnlyList<RuleUsage>? Usages
    {
        get;
        set;
    }

    /// <summary>A readable server refusal other than still-in-use.</summary>
    [Parameter]
    public string? Error
    {
        get;
        set;
    }

    /// <summary>Whether the Delete-and-rebase button is offered.</summary>
    [Parameter]
    public bool CanRebase
    {
        get;
        set;
    } = true;

    /// <summary>Raised with false for plain delete, true for delete-and-rebase.</summary>
    [Parameter]
    public EventCallback<bool> Deleted
    {
        get;
        set;
    }

    /// <summary>Closes the dialog without deleting.</summary>
    [Parameter]
    public EventCallback Closed
    {
        get;
        set;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalDialog>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "Busy", Busy);
        // Cancel in the actions row and the dialog's own close both raise this same Closed
        // callback, so the parent sees one kind of close.
        builder.AddComponentParameter(3, "Closed", EventCallback.Factory.Create(this, Closed));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(5, "p");
            content.AddContent(6, Message);
            content.CloseElement();

            // A null list and an empty list both count as no usages, and usages take precedence
            // over Error. For example, an empty Usages with Error "x" shows the error paragraph,
            // while one usage with Error "x" shows only the usage list.
            if (Usages is { Count: > 0 })
            {
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "notice error-notice");
                content.AddAttribute(9, "role", "alert");
                content.OpenElement(10, "p");
                content.AddContent(11, Look["DeleteInUse"]);
                content.CloseElement();
                // Whitespace between the paragraph and the list, so the two do not render run
                // together.
                content.AddMarkupContent(12, "\n            ");
                content.OpenComponent<UsageList>(13);
                content.AddComponentParameter(14, "Items", Usages);
                content.CloseComponent();
                content.CloseElement();
            }
            else if (Error is not null)
            {
                content.OpenElement(15, "p");
                content.AddAttribute(16, "class", "notice error-notice");
                content.AddAttribute(17, "role", "alert");
                content.AddContent(18, Error);
                content.CloseElement();
            }
            else
            {
                // This branch shows only when there are no usages and no error, which is the same
                // case in which the delete buttons below are rendered.
                content.OpenElement(19, "p");
                content.AddAttribute(20, "class", "muted");
                content.AddContent(21, Look["DeleteRebaseQuestion"]);
                content.AddContent(22, " ");
                content.AddContent(23, Look["RebaseDurationHint"]);
                content.CloseElement();
            }

            content.OpenElement(24, "div");
            content.AddAttribute(25, "class", "wizard-actions");

            content.OpenElement(26, "button");
            content.AddAttribute(27, "class", "secondary-button");
            content.AddAttribute(28, "type", "button");
            // Blazor renders disabled only when Busy is true and omits it when false, so every
            // button, Cancel included, is locked while a delete runs.
            content.AddAttribute(29, "disabled", Busy);
            content.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Closed));
            content.AddContent(31, Look["Cancel"]);
            content.CloseElement();

            // Only the message, Cancel and the in-use list or error stay when deletion is refused
            // or failed, so Deleted cannot be raised from those states.
            if (Usages is not { Count: > 0 } && Error is null)
            {
                content.OpenElement(32, "button");
                content.AddAttribute(33, "class", "secondary-button danger-button");
                content.AddAttribute(34, "type", "button");
                content.AddAttribute(35, "disabled", Busy);
                // False tells the parent to delete without rebasing. The parent performs the
                // delete and sets Busy itself.
                content.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deleted.InvokeAsync(false)));
                content.OpenComponent<Glyph>(37);
                content.AddComponentParameter(38, "Name", "trash");
                content.CloseComponent();
                content.AddContent(39, " ");
                content.AddContent(40, Look["DeleteOnly"]);
                content.CloseElement();

                // CanRebase defaults to true, so the rebase button is hidden only when the parent
                // passes false explicitly.
                if (CanRebase)
                {
                    content.OpenElement(41, "button");
                    content.AddAttribute(42, "class", "primary-button danger-button");
                    content.AddAttribute(43, "type", "button");
                    content.AddAttribute(44, "disabled", Busy);
                    content.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deleted.InvokeAsync(true)));
                    content.OpenComponent<Glyph>(46);
                    content.AddComponentParameter(47, "Name", "refresh");
                    content.CloseComponent();
                    content.AddContent(48, " ");
                    content.AddContent(49, Look["DeleteAndRebase"]);
                    content.CloseElement();
                }
            }

            // Closes the wizard-actions row opened before Cancel.
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
