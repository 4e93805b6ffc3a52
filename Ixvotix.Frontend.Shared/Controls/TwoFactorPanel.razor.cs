/*
 * Runs the two-factor panel: status is loaded on init, setup fetches a setup whose Uri is drawn as
 * an SVG QR code, and an entered code confirms it. A password renews the recovery codes or turns
 * two-factor off. Every action goes through RunAsync, which ignores clicks while one is pending
 * and clears the old notice. A successful confirm or disable reloads the status and invokes
 * Changed so the parent can refresh.
 */
using Microsoft.AspNetCore.Components;
using QRCoder;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Controls;

public partial class TwoFactorPanel : ComponentBase
{
    [CascadingParameter] private Appearance? Look { get; set; }
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    [Parameter] public EventCallback Changed { get; set; }
    private TwoFactorStatus? status;
    private TwoFactorSetup? setup;
    private IReadOnlyList<string>? recoveryCodes;
    private string qr = "";
    private string code = "", password = "";
    private string? notice;
    /// <summary>
    /// loading starts true so the first render, before LoadAsync finishes, shows a loading state
    /// rather than a null status.
    /// </summary>
    private bool busy, loading = true;
    protected override async Task OnInitializedAsync() => await LoadAsync();
    private async Task LoadAsync() { loading = true; status = await Client.LoadTwoFactorAsync(); loading = false; }
    private Task BeginAsync() => RunAsync(async () =>
    {
        setup = await Client.BeginTwoFactorAsync();
        // The notice is set here, after RunAsync has already cleared it, so the message stays
        // visible.
        if (setup is null) { notice = "WorkspaceAction_Unavailable"; return; }
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(setup.Uri, QRCodeGenerator.ECCLevel.M);
        qr = new SvgQRCode(data).GetGraphic(6);
    });
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        var result = await Client.ConfirmTwoFactorAsync(new TwoFactorConfirm(code));
        // The code is cleared on failure too, so a rejected code must be typed again.
        code = "";
        // Any code other than Saved becomes a key, e.g. X gives WorkspaceAction_X.
        notice = result.Code == "Saved" ? null : "WorkspaceAction_" + result.Code;
        if (result.Code != "Saved") return;
        setup = null;
        // These codes come only from this result or a renewal.
        recoveryCodes = result.RecoveryCodes;
        await LoadAsync();
        await Changed.InvokeAsync();
    });
    private Task RenewAsync() => RunAsync(async () =>
    {
        var result = await Client.RenewRecoveryCodesAsync(new TwoFactorPassword(password));
        password = "";
        notice = result.Code == "Saved" ? null : "WorkspaceAction_" + result.Code;
        if (result.Code == "Saved") { recoveryCodes = result.RecoveryCodes; await LoadAsync(); }
    });
    private Task DisableAsync() => RunAsync(async () =>
    {
        var result = await Client.DisableTwoFactorAsync(new TwoFactorPassword(password));
        password = "";
        notice = result.Code == "Saved" ? "TwoFactorDisabled" : "WorkspaceAction_" + result.Code;
        if (result.Code == "Saved") { await LoadAsync(); await Changed.InvokeAsync(); }
    });
    private async Task RunAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true; notice = null;
        // The finally block resets busy even when the action throws, so the panel does not lock.
        try { await action(); }
        finally { busy = false; }
    }
}
