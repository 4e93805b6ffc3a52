/*
 * Login page that checks the chosen server's setup state and then signs in with credentials,
 * followed by a one-time code when the server asks for one. Start-up and each server change run
 * CheckSetupAsync, which clears the current workspace first and, on mobile, starts from the saved
 * server and username. A counter lets only the latest setup check take effect. Submission is
 * blocked while busy, while a check is running, or while setup is required. Error text comes from
 * the last login result, or otherwise from the "error" query value.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

[Route("/login")]
public partial class Login : ComponentBase
{
    [CascadingParameter] Appearance Look { get; set; } = null!;
    [SupplyParameterFromQuery(Name = "error")] public string? Error { get; set; }
    [SupplyParameterFromQuery(Name = "step")] public string? Step { get; set; }
    [Inject] WorkspaceNavigation Workspace { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;
    [Inject] IIxvotixClient Client { get; set; } = null!;
    bool codeRequired;
    LoginResult? result;
    string code = "", server = "", username = "", password = "";
    bool showPassword, busy;
    SetupAvailability? setupAvailability;
    bool showSetup;
    bool checking;
    int checkId;
    string? connectionMessage;
    [CascadingParameter(Name = "AllowFirstSetup")] bool AllowFirstSetup { get; set; }
    bool NeedsSetup => setupAvailability is SetupAvailability.Required or SetupAvailability.LocalSetupRequired;

    /// <summary>
    /// A mapped result wins; when result is null or unmapped (such as Success or CodeRequired), the
    /// query value is used, so result null with Error "rate" gives "RateLimited".
    /// </summary>
    string? ErrorKey => result switch
    {
        LoginResult.InvalidServer => "InvalidServer",
        LoginResult.InvalidCredentials => "InvalidCredentials",
        LoginResult.Unavailable => "Unavailable",
        LoginResult.RateLimited => "RateLimited",
        LoginResult.AccountLocked => "AccountLocked",
        LoginResult.StorageUnavailable => "StorageUnavailable",
        LoginResult.InvalidCode => "TwoFactorInvalidCode",
        LoginResult.CodeExpired => "TwoFactorExpired",
        _ => Error switch
        {
            "code" => "TwoFactorInvalidCode",
            "expired" => "TwoFactorExpired",
            "credentials" => "InvalidCredentials",
            "unavailable" => "Unavailable",
            "rate" => "RateLimited",
            "locked" => "AccountLocked",
            _ => null
        }
    };

    protected override async Task OnInitializedAsync()
    {
        Workspace.Update(null);
        if (Client.IsMobile)
            (server, username) = await Client.LoadLoginAsync();
        // On mobile the check waits until a saved server exists; other clients check at once.
        if (!Client.IsMobile || !string.IsNullOrWhiteSpace(server))
            await CheckSetupAsync();
    }

    void TogglePassword() => showPassword = !showPassword;
    void OpenSetup() => showSetup = true;
    void CloseSetup() => showSetup = false;

    async Task ChangeServerAsync(ChangeEventArgs args)
    {
        server = args.Value?.ToString() ?? "";
        // Clearing these first keeps the previous server's setup state and login error from
        // showing while the new check runs.
        setupAvailability = null;
        result = null;
        await CheckSetupAsync();
    }

    async Task CheckSetupAsync()
    {
        // If another check starts during the await, checkId moves on and this response is dropped.
        // checking then stays true until the newest check finishes.
        var request = ++checkId;
        checking = true;
        connectionMessage = null;
        var availability = await Client.GetSetupAsync(server);
        if (request != checkId)
            return;
        // Without AllowFirstSetup, Required becomes LocalSetupRequired, so the setup dialog only
        // opens when allowed. Both values still count as NeedsSetup and block submission.
        if (availability == SetupAvailability.Required && !AllowFirstSetup)
            availability = SetupAvailability.LocalSetupRequired;
        checking = false;
        setupAvailability = availability;
        showSetup = availability == SetupAvailability.Required;
        connectionMessage = availability switch
        {
            SetupAvailability.InvalidServer => "InvalidServer",
            SetupAvailability.Unavailable => "Unavailable",
            SetupAvailability.Ready when Client.IsMobile => "ServerReady",
            _ => null
        };
    }

    void SetupFinished(SetupResponse response)
    {
        CloseSetup();
        setupAvailability = SetupAvailability.Ready;
        // Created or Success show "SetupComplete"; any other result shows
        // "SetupAlreadyConfigured".
        connectionMessage = response.Result is SetupResult.Created or SetupResult.Success ? "SetupComplete" : "SetupAlreadyConfigured";
    }

    async Task SubmitAsync()
    {
        if (!Client.IsMobile || busy || checking || NeedsSetup)
            return;
        busy = true;
        result = null;
        try
        {
            if (codeRequired)
            {
                result = await Client.SubmitCodeAsync(code);
                code = "";
                // Only InvalidCode keeps the code step for a retry; any other outcome, including
                // CodeExpired, returns to the credentials step.
                if (result != LoginResult.InvalidCode)
                    codeRequired = false;
            }
            else
            {
                result = await Client.SignInAsync(server, new(username, password));
                if (result == LoginResult.CodeRequired)
                {
                    codeRequired = true;
                    // Clearing result means CodeRequired is never shown as an error while the code
                    // prompt is open.
                    result = null;
                }
            }

            if (result == LoginResult.Success)
                Navigation.NavigateTo("", false, true);
        }
        finally
        {
            // Runs even if a call throws, so the password and busy flag never outlive the attempt.
            password = "";
            showPassword = false;
            busy = false;
        }
    }

    void RestartLogin()
    {
        codeRequired = false;
        code = "";
        result = null;
        // On non-mobile clients this forces a full page load.
        Navigation.NavigateTo("login", !Client.IsMobile);
    }
}
