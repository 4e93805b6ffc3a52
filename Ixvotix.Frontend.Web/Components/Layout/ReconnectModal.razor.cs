/*
 * Renders the dialog for a lost server connection, along with the script module loaded next to it.
 * Every user-facing string goes through Text, which emits German and English side by side, so both
 * languages are always in the markup and the locale classes carry which is which. Each paragraph
 * and button has a class that names the reconnect state it belongs to: first attempt, repeated
 * attempt, failed, paused or resume failed. Nothing in this component switches between these
 * states.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Ixvotix.Frontend.Web.Components.Layout;

public class ReconnectModal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "script");
        __builder.AddAttribute(1, "type", "module");
        // The module path is resolved through Assets instead of being written as a literal URL.
        __builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
        // This valueless attribute is set on every element here, including the spans built by
        // Text, so all of them share one marker.
        __builder.AddAttribute(3, "b-ikwtloq7fe");
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        __builder.OpenElement(5, "dialog");
        __builder.AddAttribute(6, "id", "components-reconnect-modal");
        // data-nosnippet asks search engines not to quote this text in result snippets.
        __builder.AddAttribute(7, "data-nosnippet");
        // aria-labelledby points at the h2 below by its id, which gives the dialog its accessible
        // name, so the two ids must stay in step.
        __builder.AddAttribute(8, "aria-labelledby", "reconnect-title");
        __builder.AddAttribute(9, "b-ikwtloq7fe");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "components-reconnect-container");
        __builder.AddAttribute(12, "b-ikwtloq7fe");
        __builder.OpenElement(13, "h2");
        __builder.AddAttribute(14, "id", "reconnect-title");
        __builder.AddAttribute(15, "class", "sr-only");
        __builder.AddAttribute(16, "b-ikwtloq7fe");
        __builder.AddContent(17, Text("Ixvotix-Verbindung", "Ixvotix connection"));
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n        ");
        __builder.AddMarkupContent(19, "<div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-ikwtloq7fe><div b-ikwtloq7fe></div>\r\n            <div b-ikwtloq7fe></div></div>\r\n        ");
        __builder.OpenElement(20, "p");
        __builder.AddAttribute(21, "class", "components-reconnect-first-attempt-visible");
        __builder.AddAttribute(22, "b-ikwtloq7fe");
        __builder.AddContent(23, Text("Verbindung wird wiederhergestellt …", "Reconnecting to the server…"));
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n        ");
        __builder.OpenElement(25, "p");
        __builder.AddAttribute(26, "class", "components-reconnect-repeated-attempt-visible");
        __builder.AddAttribute(27, "b-ikwtloq7fe");
        __builder.AddContent(28, Text("Erneuter Versuch in", "Trying again in"));
        // The countdown span is left empty here and sits between two Text calls, so the English
        // reads "Trying again in [span] seconds." with the number going into the span.
        __builder.AddMarkupContent(29, " <span id=\"components-seconds-to-next-attempt\" b-ikwtloq7fe></span>\r\n            ");
        __builder.AddContent(30, Text("Sekunden.", "seconds."));
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n        ");
        __builder.OpenElement(32, "p");
        __builder.AddAttribute(33, "class", "components-reconnect-failed-visible");
        __builder.AddAttribute(34, "b-ikwtloq7fe");
        __builder.AddContent(35, Text("Die Verbindung konnte nicht wiederhergestellt werden.", "The connection could not be restored."));
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\r\n        ");
        // Both buttons have fixed ids and no click handler in this component.
        __builder.OpenElement(37, "button");
        __builder.AddAttribute(38, "id", "components-reconnect-button");
        __builder.AddAttribute(39, "class", "components-reconnect-failed-visible");
        __builder.AddAttribute(40, "b-ikwtloq7fe");
        __builder.AddContent(41, Text("Erneut versuchen", "Try again"));
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\r\n        ");
        __builder.OpenElement(43, "p");
        __builder.AddAttribute(44, "class", "components-pause-visible");
        __builder.AddAttribute(45, "b-ikwtloq7fe");
        __builder.AddContent(46, Text("Die Sitzung wurde vom Server pausiert.", "The server paused the session."));
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\r\n        ");
        __builder.OpenElement(48, "button");
        __builder.AddAttribute(49, "id", "components-resume-button");
        __builder.AddAttribute(50, "class", "components-pause-visible");
        __builder.AddAttribute(51, "b-ikwtloq7fe");
        __builder.AddContent(52, Text("Fortsetzen", "Resume"));
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n        ");
        __builder.OpenElement(54, "p");
        __builder.AddAttribute(55, "class", "components-resume-failed-visible");
        __builder.AddAttribute(56, "b-ikwtloq7fe");
        __builder.AddContent(57, Text("Lade die Seite neu, um die Sitzung wiederherzustellen.", "Reload the page to restore the session."));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds a fragment of two spans: German first with lang="de" and class locale-de, then
    /// English with lang="en" and class locale-en. For example, Text("Fortsetzen", "Resume")
    /// renders &lt;span class="locale-de" lang="de"&gt;Fortsetzen&lt;/span&gt;&lt;span
    /// class="locale-en" lang="en"&gt;Resume&lt;/span&gt;, each also carrying the shared marker.
    /// The fragment captures only the two strings, so the method can be static.
    /// </summary>
    private static RenderFragment Text(string german, string english)
        => __builder2 =>
        {
            // Sequence numbers start at 58, past those used in BuildRenderTree. Every call reuses
            // 58 to 67 because each fragment is added as its own content and numbered separately.
            __builder2.OpenElement(58, "span");
            __builder2.AddAttribute(59, "class", "locale-de");
            __builder2.AddAttribute(60, "lang", "de");
            __builder2.AddAttribute(61, "b-ikwtloq7fe");
            __builder2.AddContent(62, german);
            __builder2.CloseElement();
            __builder2.OpenElement(63, "span");
            __builder2.AddAttribute(64, "class", "locale-en");
            __builder2.AddAttribute(65, "lang", "en");
            __builder2.AddAttribute(66, "b-ikwtloq7fe");
            __builder2.AddContent(67, english);
            __builder2.CloseElement();
        };
}
