/*
 * Shows how far the AI first check has got through the media items: a localized "done of total"
 * line beside a bar whose inner width is the completed percentage. A muted line with the failure
 * count follows only when Failed is above zero. A warning notice with an alert glyph follows when
 * the check is disabled. Counts are formatted with the cascaded culture.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

public class AiCheckProgress : ComponentBase
{
    [CascadingParameter] private Appearance Look { get; set; } = null!;

    [Parameter, EditorRequired]
    public AiFirstCheckProgress Progress { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var total = Progress.MediaItems;
        // A zero total yields 0 instead of dividing by zero, and the result is capped at 100 if
        // Done exceeds the total; Done 3 of 8 gives 37.5.
        double percent = total == 0 ? 0d : Math.Min(100d, 100d * Progress.Done / total);

        var doneText = Progress.Done.ToString("N0", Look.Culture);
        var totalText = total.ToString("N0", Look.Culture);

        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "ai-check-progress");

        builder.OpenElement(2, "span");
        builder.AddContent(3, Look.Format("AiFirstCheckProgress", doneText, totalText));
        builder.CloseElement();

        builder.AddMarkupContent(4, "\n    ");

        builder.OpenElement(5, "span");
        // The bar is hidden from assistive technology because the text span already states the
        // same numbers.
        builder.AddAttribute(6, "aria-hidden", "true");
        builder.AddAttribute(7, "class", "person-track");
        builder.OpenElement(8, "span");
        // Invariant formatting keeps a dot as decimal separator in CSS whatever the culture, so
        // 37.5 becomes "width:37.50%".
        builder.AddAttribute(9, "style", FormattableString.Invariant($"width:{percent:F2}%"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (Progress.Failed > 0)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "muted");
            builder.AddContent(12, Look.Format("AiFirstCheckFailed", Progress.Failed.ToString("N0", Look.Culture)));
            builder.CloseElement();
        }

        if (!Progress.Enabled)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "notice warning-notice");
            builder.AddAttribute(15, "role", "status");
            builder.OpenComponent<Glyph>(16);
            builder.AddComponentParameter(17, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(18, " ");
            builder.AddContent(19, Look["AiFirstCheckOff"]);
            builder.CloseElement();
        }
    }
}
