/*
 * Blazor page at /uhr that shows a running clock and a QR code holding the current time as Unix
 * milliseconds. OnInitializedAsync asks the server for its time, derives an offset from the device
 * clock, then starts a 250 ms timer. Each tick recomputes now and the SVG in code, and
 * BuildRenderTree reads both. Dispose marks the page as gone and stops the timer and the
 * generator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using QRCoder;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/uhr")]
public class Clock : ComponentBase, IDisposable {
    [Inject]
    private IIxvotixClient Client { get; set; } = default!;

    [CascadingParameter]
    private Appearance Look { get; set; } = default!;
    private readonly QRCodeGenerator generator = new();
    private Timer? timer;
    private TimeSpan offset;
    private DateTime now = DateTime.UtcNow;
    private bool synced;
    private bool disposed;
    private string code = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => {
            title.AddContent(2, Look["ClockTitle"]);
            title.AddMarkupContent(3, " · Ixvotix");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "workspace-page");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "workspace-heading");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "eyebrow");
        builder.AddContent(11, Look["WorkspaceMenu"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "h1");
        builder.AddContent(14, Look["ClockTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "muted");
        builder.AddContent(18, Look["ClockIntro"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "section");
        builder.AddAttribute(21, "class", "panel workspace-panel clock-page");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "clock-face");
        builder.AddAttribute(24, "aria-live", "off");
        // now is UTC plus the offset, and Look.Clock.Local converts it before formatting.
        builder.AddContent(25, Look.Clock.Local(now).ToString("HH:mm:ss", Look.Culture));
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "clock-code");
        builder.AddAttribute(29, "role", "img");
        builder.AddAttribute(30, "aria-label", Look["ClockCode"]);
        // code holds SVG markup produced by Tick, so it is inserted unescaped.
        builder.AddContent(31, (MarkupString)code);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n        ");
        builder.OpenElement(33, "p");
        builder.AddAttribute(34, "class", "muted");
        // The text shows whether the server time was obtained or the device clock alone is used.
        builder.AddContent(35, Look[synced ? "ClockSynced" : "ClockDevice"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() {
        var before = DateTime.UtcNow;
        var server = await Client.LoadServerTimeAsync();
        var after = DateTime.UtcNow;

        if (server is not null) {
            // Assumes the server stamped its time halfway through the round trip. For example,
            // before 10:00:00.000, after 10:00:00.200 and server 10:00:05.000 give 10:00:05.100 −
            // 10:00:00.200 = 4.9 s.
            offset = server.Value + (after - before) / 2 - after;
            synced = true;
        }

        // The page may be disposed during the await, and a timer created afterwards would never be
        // disposed.
        if (disposed) {
            return;
        }

        // Runs once first so the first render already has a code instead of an empty string.
        Tick();
        timer = new Timer(_ => {
            // The timer fires on a thread-pool thread, so the update and re-render are marshalled
            // onto the renderer's dispatcher.
            _ = InvokeAsync(() => {
                Tick();
                StateHasChanged();
            });
        }, null, 250, 250);
    }

    private void Tick() {
        now = DateTime.UtcNow + offset;

        // Whole milliseconds since 1970 UTC, written with invariant culture so the payload does
        // not depend on locale.
        var milliseconds = (long)(now - DateTime.UnixEpoch).TotalMilliseconds;

        using var data = generator.CreateQrCode(
            $"IXVOTIX-CLOCK:{milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            QRCodeGenerator.ECCLevel.M);
        // 8 pixels per QR module.
        code = new SvgQRCode(data).GetGraphic(8);
    }

    public void Dispose() {
        disposed = true;
        timer?.Dispose();
        generator.Dispose();
    }
}
