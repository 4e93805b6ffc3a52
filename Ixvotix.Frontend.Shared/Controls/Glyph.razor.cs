/*
 * Renders one named line icon as an inline SVG. BuildRenderTree always emits the same svg wrapper,
 * whose 24-unit viewBox and stroke settings apply to every entry of the static Shapes table. It
 * then inserts the inner markup stored under Name. A null or unknown Name yields an empty svg
 * rather than an error. Shapes is built once for the type and shared by all instances, so adding
 * an icon means adding one key with markup drawn in the same 24-unit box.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

#nullable enable
namespace Ixvotix.Frontend.Shared.Controls;

/// <summary>
/// A flat line icon. Stroke inherits the text colour, so an icon picks up its surroundings' colour wherever it's used.
/// </summary>
public class Glyph : ComponentBase
{
    /// <summary>Which icon to show - one of the keys in the table below.</summary>
    [Parameter, EditorRequired]
    public string Name { get; set; } = "";

    /// <summary>The inner SVG markup of each icon, by name.</summary>
    private static readonly IReadOnlyDictionary<string, string> Shapes = new Dictionary<string, string>
    {
        ["arrow"] = "<path d=\"M4 12h15m-6-6 6 6-6 6\"></path>",
        ["gauge"] = "<path d=\"M4.5 17a8 8 0 1 1 15 0\"></path><path d=\"m12 13 4-4\"></path><circle cx=\"12\" cy=\"13\" r=\"1.3\"></circle>",
        ["plus"] = "<path d=\"M12 5v14M5 12h14\"></path>",
        ["folder"] = "<path d=\"M3.5 7.5a2 2 0 0 1 2-2h4l2 2h7a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2h-13a2 2 0 0 1-2-2z\"></path>",
        ["images"] = "<rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"3\"></rect><circle cx=\"9\" cy=\"9\" r=\"1.3\"></circle>\r\n            <path d=\"m4 16 4-4 3 3 3-3 6 6\"></path>",
        ["activity"] = "<path d=\"M2 12h5l3-7 4 14 3-7h5\"></path>",
        ["queue"] = "<rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"3\"></rect><path d=\"M8 9h8m-8 3h8m-8 3h5\"></path>",
        ["exit"] = "<path d=\"M10 4H5a1 1 0 0 0-1 1v14a1 1 0 0 0 1 1h5m4-4 4-4-4-4m-6 4h11\"></path>",
        ["globe"] = "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle><ellipse cx=\"12\" cy=\"12\" rx=\"3.5\" ry=\"8\"></ellipse><path d=\"M4 12h16\"></path>",
        ["palette"] = "<path d=\"M12 4a8 8 0 0 0 0 16h1a1.7 1.7 0 0 0 1.3-2.8 1.5 1.5 0 0 1 1.2-2.5H18a2 2 0 0 0 2-2 8 8 0 0 0-8-8.7Z\"></path>\r\n            <path d=\"M8 10h.01M11 7.5h.01m4 1h.01M7.5 14h.01\" stroke-width=\"2.7\"></path>",
        ["lock"] = "<rect x=\"5.5\" y=\"10\" width=\"13\" height=\"10\" rx=\"2\"></rect><path d=\"M8.5 10V7a3.5 3.5 0 1 1 7 0v3m-3.5 4v2\"></path>",
        ["check"] = "<path d=\"m5 12 4 4L19 6\"></path>",
        ["trash"] = "<path d=\"M5 7h14M10 11v6m4-6v6M9 7l1-3h4l1 3M7 7l1 13h8l1-13\"></path>",
        ["refresh"] = "<path d=\"M19 10a7 7 0 1 0 .1 4M19 5v5h-5\"></path>",
        ["menu"] = "<path d=\"M4 6h16M4 12h16M4 18h16\"></path>",
        ["dashboard"] = "<rect x=\"4\" y=\"4\" width=\"7\" height=\"7\" rx=\"1\"></rect><rect x=\"14\" y=\"4\" width=\"6\" height=\"7\" rx=\"1\"></rect>\r\n            <rect x=\"4\" y=\"14\" width=\"7\" height=\"6\" rx=\"1\"></rect><rect x=\"14\" y=\"14\" width=\"6\" height=\"6\" rx=\"1\"></rect>",
        ["search"] = "<circle cx=\"10.5\" cy=\"10.5\" r=\"5.5\"></circle><path d=\"m15 15 5 5\"></path>",
        ["settings"] = "<path d=\"M4 6h16M4 12h16M4 18h16\"></path><circle cx=\"8\" cy=\"6\" r=\"2\" fill=\"var(--surface)\"></circle>\r\n            <circle cx=\"15\" cy=\"12\" r=\"2\" fill=\"var(--surface)\"></circle><circle cx=\"10\" cy=\"18\" r=\"2\" fill=\"var(--surface)\"></circle>",
        ["stop"] = "<rect x=\"6\" y=\"6\" width=\"12\" height=\"12\" rx=\"2\"></rect>",
        ["alert"] = "<path d=\"M12 4 3 19h18L12 4Z\"></path><path d=\"M12 10v4m0 3v.01\"></path>",
        ["info"] = "<circle cx=\"12\" cy=\"12\" r=\"8\"></circle><path d=\"M12 11v5m0-8v.01\"></path>",
        ["edit"] = "<path d=\"M4 20h4L19 9l-4-4L4 16v4Z\"></path><path d=\"m13.5 6.5 4 4\"></path>",
        ["copy"] = "<rect x=\"8\" y=\"8\" width=\"12\" height=\"12\" rx=\"2\"></rect><path d=\"M16 8V6a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v8a2 2 0 0 0 2 2h2\"></path>",
        ["up"] = "<path d=\"m6 15 6-6 6 6\"></path>",
        ["down"] = "<path d=\"m6 9 6 6 6-6\"></path>",
        ["calendar"] = "<rect x=\"4\" y=\"5\" width=\"16\" height=\"15\" rx=\"2\"></rect><path d=\"M4 10h16M9 3v4m6-4v4\"></path>",
        ["tag"] = "<path d=\"M3 12V4h8l9 9-8 8-9-9Z\"></path><circle cx=\"7.5\" cy=\"8.5\" r=\"1.3\"></circle>",
        ["people"] = "<circle cx=\"9\" cy=\"8\" r=\"3\"></circle><path d=\"M3.5 19a5.5 5.5 0 0 1 11 0\"></path><circle cx=\"17\" cy=\"9\" r=\"2.3\"></circle><path d=\"M15.5 14.2A4.5 4.5 0 0 1 21 18.5\"></path>",
        ["rules"] = "<path d=\"M5 5h4v4H5zM5 15h4v4H5z\"></path><path d=\"M12 7h7M12 17h7M7 9v6\"></path>",
        ["clock"] = "<circle cx=\"12\" cy=\"12\" r=\"8.5\"></circle><path d=\"M12 7.5V12l3 2\"></path>",
        ["trend"] = "<path d=\"M4 17l5-5 4 3 7-7\"></path><path d=\"M15 8h5v5\"></path>",
        ["learn"] = "<circle cx=\"10\" cy=\"8\" r=\"3.5\"></circle><path d=\"M3.5 20a6.5 6.5 0 0 1 11.5-4.1\"></path><path d=\"M18 14v6m-3-3h6\"></path>",
        ["first"] = "<path d=\"m12 6-6 6 6 6M18 6l-6 6 6 6\"></path>",
        ["previous"] = "<path d=\"m15 6-6 6 6 6\"></path>",
        ["next"] = "<path d=\"m9 6 6 6-6 6\"></path>",
        ["last"] = "<path d=\"m6 6 6 6-6 6M12 6l6 6-6 6\"></path>",
        ["close"] = "<path d=\"m6 6 12 12M18 6 6 18\"></path>",
        ["server"] = "<rect x=\"4\" y=\"4\" width=\"16\" height=\"7\" rx=\"1.5\"></rect><rect x=\"4\" y=\"13\" width=\"16\" height=\"7\" rx=\"1.5\"></rect>\r\n            <path d=\"M8 7.5h.01M8 16.5h.01M12 7.5h5M12 16.5h5\"></path>",
        ["wrench"] = "<path d=\"M14.5 5.5a4 4 0 0 0 4.9 4.9l-8.9 8.9a2.1 2.1 0 0 1-3-3l8.9-8.9a4 4 0 0 1-1.9-1.9Z\"></path>\r\n            <path d=\"m17 3-2.5 2.5 1 3 3 1L21 7\"></path>",
        ["account"] = "<circle cx=\"10\" cy=\"8\" r=\"3.5\"></circle><path d=\"M3.5 20a6.5 6.5 0 0 1 9.5-5.8\"></path>\r\n            <path d=\"M18 13.5 21 15v2.5c0 1.8-1.3 3-3 3.5-1.7-.5-3-1.7-3-3.5V15z\"></path>",
        ["grid"] = "<rect x=\"4\" y=\"4\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"13\" y=\"4\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>\r\n            <rect x=\"4\" y=\"13\" width=\"7\" height=\"7\" rx=\"1.5\"></rect><rect x=\"13\" y=\"13\" width=\"7\" height=\"7\" rx=\"1.5\"></rect>",
        ["list"] = "<path d=\"M9 6h11M9 12h11M9 18h11\"></path><path d=\"M4.5 6h.01M4.5 12h.01M4.5 18h.01\"></path>",
        ["key"] = "<circle cx=\"8\" cy=\"15\" r=\"4\"></circle><path d=\"m11 12 8-8m-3 3 2 2m-4 0 1.5 1.5\"></path>",
    };

    /// <summary>
    /// The wrapper's attributes are fixed, so every icon shares its box, stroke weight and line
    /// ends; only the inner markup differs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "glyph");
        // All coordinates in Shapes assume this 0 to 24 box. No width or height is set here, so
        // the displayed size comes from styling such as the glyph class.
        builder.AddAttribute(2, "viewBox", "0 0 24 24");
        // With fill none, closed shapes such as rect and circle draw only their outline. An entry
        // that sets its own fill, like the settings knobs filled with var(--surface), overrides
        // this and paints over the lines beneath it.
        builder.AddAttribute(3, "fill", "none");
        builder.AddAttribute(4, "stroke", "currentColor");
        // Single elements may override this: the palette dots use 2.7.
        builder.AddAttribute(5, "stroke-width", "1.7");
        // Round caps make the tiny .01-long segments in entries such as info, alert, list and
        // server render as dots whose diameter is the stroke width.
        builder.AddAttribute(6, "stroke-linecap", "round");
        builder.AddAttribute(7, "stroke-linejoin", "round");
        // The icon is hidden from assistive technology, so any meaning must come from text beside
        // it, as the folder tree does by placing a name after each glyph.
        builder.AddAttribute(8, "aria-hidden", "true");
        // Name can still be set to null from markup despite its type, and Dictionary.TryGetValue
        // throws on a null key, so the null test comes first. Lookup is case-sensitive, so Folder
        // does not match folder, and a miss renders the empty frame.
        if (Name is not null && Shapes.TryGetValue(Name, out string? shape))
        {
            // The string goes in as raw markup, not encoded text, so each entry must be valid SVG
            // child markup. The line breaks and indentation inside some entries are whitespace
            // between elements and do not change the drawing.
            builder.AddMarkupContent(9, shape);
        }
        // The svg is closed whether or not a shape was found, so the output is always one
        // well-formed element.
        builder.CloseElement();
    }
}
