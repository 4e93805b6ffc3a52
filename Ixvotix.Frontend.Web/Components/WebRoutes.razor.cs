/*
 * Takes the request-derived values from App and applies the time zone and language to the injected
 * Appearance service once at initialization. It then renders the shared routes under a cascaded
 * AllowFirstSetup flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Ixvotix.Frontend.Web.Components;

public class WebRoutes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CascadingValue<bool>>(0);
        __builder.AddComponentParameter(1, "Name", "AllowFirstSetup");
        __builder.AddComponentParameter(2, "Value", AllowFirstSetup);
        // IsFixed means descendants read the value once and are not updated if AllowFirstSetup
        // changes later.
        __builder.AddComponentParameter(3, "IsFixed", true);
        __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<Ixvotix.Frontend.Shared.Routes>(5);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [Parameter]
    public bool AllowFirstSetup { get; set; }
    [Parameter]
    public string? Language { get; set; }
    [Parameter]
    public string? TimeZone { get; set; }

    protected override void OnInitialized()
    {
        // Runs once per instance before the first render, so later parameter changes do not reach
        // Look. The theme passed in is Look's own current theme.
        Look.Clock.Use(TimeZone);
        Look.Apply(Look.Theme, Language);
    }

    [Inject]
    private Ixvotix.Frontend.Shared.Services.Appearance Look { get; set; } = default!;
}
