/*
 * Renders activity messages as an ordered list or, when there are none, as a single localized
 * empty-state paragraph. Each item shows its time twice (a sortable value for the datetime
 * attribute and a culture-formatted time of day) followed by the text that EngineText.Render
 * builds from the message template, its data and the cascaded language.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

public class ActivityTimeline : ComponentBase
{
    [CascadingParameter] private Appearance Look { get; set; } = null!;

    [Parameter, EditorRequired]
    public IReadOnlyList<ActivityMessage> Messages { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Messages.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "muted section-empty");
            builder.AddContent(2, Look["NoActivityMessages"]);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "ol");
        builder.AddAttribute(4, "class", "activity-timeline");
        foreach (var message in Messages)
        {
            var stamp = message.Time;
            var text = EngineText.Render(message.Text, message.Data, Look.Language);

            builder.OpenElement(5, "li");
            // Keying each item by message Id lets the diff match items across renders even when
            // messages are inserted or reordered.
            builder.SetKey(message.Id);

            builder.OpenElement(6, "time");
            // The "s" pattern gives a sortable date-time without offset, independent of culture.
            builder.AddAttribute(7, "datetime", stamp.ToString("s"));
            builder.AddContent(8, stamp.ToString("T", Look.Culture));
            builder.CloseElement();

            // A whitespace text node keeps a visible gap between the time and the message text.
            builder.AddMarkupContent(9, "\n                ");

            builder.OpenElement(10, "span");
            builder.AddContent(11, text);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
