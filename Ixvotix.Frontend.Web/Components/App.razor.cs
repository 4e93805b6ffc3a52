/*
 * Renders the full HTML page for each request: the doctype, an html element with a language tag, a
 * head with fixed metadata, stylesheets, the preloader and the head outlet, then a body with the
 * routing component, the reconnect dialog and two scripts. Request data is read here while an
 * HttpContext is cascaded. It is then handed as plain values to the parts that run interactively
 * over a server connection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace Ixvotix.Frontend.Web.Components;

public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        __builder.OpenElement(1, "html");
        // Language is worked out again from the Accept-Language header each time it is read, and
        // the same result is also passed to WebRoutes.
        __builder.AddAttribute(2, "lang", Language);
        __builder.OpenElement(3, "head");
        __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <base href=\"/\">\r\n    ");
        __builder.OpenComponent<ResourcePreloader>(5);
        __builder.CloseComponent();
        __builder.AddMarkupContent(6, "\r\n    <link rel=\"stylesheet\" href=\"_content/Ixvotix.Frontend.Shared/app.css\">\r\n    <link rel=\"stylesheet\" href=\"Ixvotix.Frontend.Web.styles.css\">\r\n    <link rel=\"icon\" type=\"image/svg+xml\" href=\"_content/Ixvotix.Frontend.Shared/ixvotix-mark.svg\">\r\n    ");
        __builder.OpenComponent<HeadOutlet>(7);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n");
        __builder.OpenElement(9, "body");
        __builder.OpenComponent<WebRoutes>(10);
        // With no cascaded HttpContext, first setup is refused and Allows is not called. Only bool
        // and string values cross into the interactive WebRoutes here.
        __builder.AddComponentParameter(11, "AllowFirstSetup", RequestContext != null && FirstSetup.Allows(RequestContext));
        __builder.AddComponentParameter(12, "Language", Language);
        __builder.AddComponentParameter(13, "TimeZone", TimeZone);
        __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, "\r\n    ");
        __builder.OpenComponent<Ixvotix.Frontend.Web.Components.Layout.ReconnectModal>(15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\r\n    <script src=\"_content/Ixvotix.Frontend.Shared/navigation.js\"></script>\r\n    ");
        __builder.OpenElement(17, "script");
        // The script URL comes from Assets for this logical path, so the emitted src is whatever
        // address Assets maps it to.
        __builder.AddAttribute(18, "src", Assets["_framework/blazor.web.js"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [CascadingParameter]
    private HttpContext? RequestContext { get; set; }

    private string Language => Ixvotix.Frontend.Shared.Services.Appearance.FromAcceptLanguage(RequestContext?.Request.Headers.AcceptLanguage.ToString());
    /// <summary>
    /// A missing ixvotix-tz cookie or a missing request gives null, which WebRoutes passes on
    /// unchanged.
    /// </summary>
    private string? TimeZone => RequestContext?.Request.Cookies["ixvotix-tz"];

    [Inject]
    private Ixvotix.Frontend.Web.Services.FirstSetupAccess FirstSetup { get; set; } = default!;
}
