/*
 * Renders a small metric tile. It is an article holding an icon drawn by the Glyph component from
 * the Icon name, followed by a block with the Label text above the Value text. The output depends
 * only on these three parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Ixvotix.Frontend.Shared.Controls;

public class MetricCard : ComponentBase
{
    [Parameter, EditorRequired]
    public string Icon { get; set; } = "";

    [Parameter, EditorRequired]
    public string Label { get; set; } = "";

    [Parameter, EditorRequired]
    public string Value { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "metric");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "metric-icon");
        // Icon is passed to Glyph's Name parameter exactly as given, and an empty string is
        // forwarded as is.
        builder.OpenComponent<Glyph>(4);
        builder.AddComponentParameter(5, "Name", Icon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "div");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "metric-label");
        builder.AddContent(10, Label);
        builder.CloseElement();

        builder.AddMarkupContent(11, "\r\n        ");
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "metric-number");
        builder.AddContent(14, Value);
        builder.CloseElement();

        // This closes the inner div and then the outer article, in the reverse order of the opens
        // above.
        builder.CloseElement();
        builder.CloseElement();
    }
}
