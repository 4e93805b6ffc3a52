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
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ModalDialog>(0);
        __builder.AddComponentParameter(1, "Title", Title);
        __builder.AddComponentParameter(2, "Busy", Busy);
        __builder.AddComponentParameter(3, "Closed", EventCallback.Factory.Create(this, Closed));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(5, "p");
            __builder2.AddContent(6, Message);
            __builder2.CloseElement();

            if (Usages is { Count: > 0 })
            {
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "notice error-notice");
                __builder2.AddAttribute(9, "role", "alert");
                __builder2.OpenElement(10, "p");
                __builder2.AddContent(11, Look["DeleteInUse"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(12, "\n            ");
                __builder2.OpenComponent<UsageList>(13);
                __builder2.AddComponentParameter(14, "Items", Usages);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            else if (Error is not null)
            {
                __builder2.OpenElement(15, "p");
                __builder2.AddAttribute(16, "class", "notice error-notice");
                __builder2.AddAttribute(17, "role", "alert");
                __builder2.AddContent(18, Error);
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(19, "p");
                __builder2.AddAttribute(20, "class", "muted");
                __builder2.AddContent(21, Look["DeleteRebaseQuestion"]);
                __builder2.AddContent(22, " ");
                __builder2.AddContent(23, Look["RebaseDurationHint"]);
                __builder2.CloseElement();
            }

            __builder2.OpenElement(24, "div");
            __builder2.AddAttribute(25, "class", "wizard-actions");

            __builder2.OpenElement(26, "button");
            __builder2.AddAttribute(27, "class", "secondary-button");
            __builder2.AddAttribute(28, "type", "button");
            __builder2.AddAttribute(29, "disabled", Busy);
            __builder2.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Closed));
            __builder2.AddContent(31, Look["Cancel"]);
            __builder2.CloseElement();

            if (Usages is not { Count: > 0 } && Error is null)
            {
                __builder2.OpenElement(32, "button");
                __builder2.AddAttribute(33, "class", "secondary-button danger-button");
                __builder2.AddAttribute(34, "type", "button");
                __builder2.AddAttribute(35, "disabled", Busy);
                __builder2.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deleted.InvokeAsync(false)));
                __builder2.OpenComponent<Glyph>(37);
                __builder2.AddComponentParameter(38, "Name", "trash");
                __builder2.CloseComponent();
                __builder2.AddContent(39, " ");
                __builder2.AddContent(40, Look["DeleteOnly"]);
                __builder2.CloseElement();

                if (CanRebase)
                {
                    __builder2.OpenElement(41, "button");
                    __builder2.AddAttribute(42, "class", "primary-button danger-button");
                    __builder2.AddAttribute(43, "type", "button");
                    __builder2.AddAttribute(44, "disabled", Busy);
                    __builder2.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Deleted.InvokeAsync(true)));
                    __builder2.OpenComponent<Glyph>(46);
                    __builder2.AddComponentParameter(47, "Name", "refresh");
                    __builder2.CloseComponent();
                    __builder2.AddContent(48, " ");
                    __builder2.AddContent(49, Look["DeleteAndRebase"]);
                    __builder2.CloseElement();
                }
            }

            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
