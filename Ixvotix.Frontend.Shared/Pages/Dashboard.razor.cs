namespace Ixvotix.Frontend.Shared.Pages;

using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

/// <summary>
/// Shows the selected tenant's most useful Ixvotix metrics, including AI review.
/// </summary>
public partial class Dashboard : ComponentBase, IDisposable
{
    private DashboardStatus? status;
    private DashboardData? data;
    private int loadId;
    private string? loadedSelection;

    [CascadingParameter] private Appearance Look { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "tenant")]
    public string? TenantSelection { get; set; }

    /// <summary>
    /// Reload only on the first render or when the tenant query changes. Re-rendering the parent
    /// with the same selection keeps the current data.
    /// </summary>
    protected override Task OnParametersSetAsync() =>
        loadId != 0 && loadedSelection == TenantSelection
            ? Task.CompletedTask
            : LoadAsync();

    private async Task LoadAsync()
    {
        var request = ++loadId;
        // This is recorded before the await, so a parameter pass during the request sees it and
        // does not start a duplicate load.
        loadedSelection = TenantSelection;
        // Clearing first stops the previous tenant's figures from showing while the new request
        // runs.
        status = null;
        data = null;
        // A missing or non-numeric tenant value is sent as null.
        var requestedTenant = long.TryParse(TenantSelection, out var value)
            ? value
            : null as long?;
        var result = await Client.LoadDashboardAsync(requestedTenant);
        // A newer load or Dispose has bumped loadId since this request started, so this response
        // is stale and must not overwrite the current state or navigate.
        if (request != loadId)
        {
            return;
        }

        status = result.Status;
        data = result.Data;
        if (status == DashboardStatus.Ready)
        {
            Workspace.Update(data);
        }
        else if (status == DashboardStatus.SignedOut)
        {
            Workspace.Update(null);
            // Replacing the history entry keeps Back from returning to the dashboard.
            Navigation.NavigateTo("login", replace: true);
        }
    }

    /// <summary>
    /// Revokes the current cookie or bearer session in the active frontend mode.
    /// </summary>
    private async Task SignOutAsync()
    {
        await Client.SignOutAsync();
        Workspace.Update(null);
        Navigation.NavigateTo("login", replace: true);
    }

    /// <summary>
    /// Invalidates a late response if the already mounted dashboard disappears.
    /// </summary>
    public void Dispose() => ++loadId;
    /// <summary>
    /// Formats whole numbers with thousands separators for the current locale.
    /// </summary>
    private string Number(int value) => value.ToString("N0", Look.Culture);

    /// <summary>
    /// Formats an instant as the browser's local dashboard date and minutes.
    /// </summary>
    private string DateLabel(DateTime utc) => Look.Time(utc);

    /// <summary>
    /// Converts an instant to the invariant UTC timestamp required by time elements.
    /// </summary>
    private string DateValue(DateTime utc) => Look.Clock.Iso(utc);

    private static (string Key, int Value)[] Periods(RegistrationCounts counts) =>
    [
        ("LastDay", counts.LastDay),
        ("LastFourWeeks", counts.LastFourWeeks),
        ("LastThreeMonths", counts.LastThreeMonths),
        ("LastSixMonths", counts.LastSixMonths),
        ("ThisYear", counts.ThisYear),
        ("AllTime", counts.Total)
    ];

    /// <summary>
    /// Disabled takes precedence over any status value.
    /// </summary>
    private static string RequestState(RecentRequest request) => request.Disabled
        ? "RequestDisabled"
        : request.Status switch { "NEU" => "RequestNew", "STARTED" => "RequestStarted", "RestartRequested" => "RequestRestart", _ => "StateUnknown" };

    private static string RunState(RecentRun run) => run.RecoveryState switch
    {
        "Failed" => "RunFailed",
        "Blocked" => "RunBlocked",
        "Deleting" => "RunDeleting",
        "Deleted" => "RunDeleted",
        "Completed" => "RunCompleted",
        _ when run.Ended is not null => "RunCompleted",
        _ => run.IsPaused ? "RunPaused" : "RunActive"
    };

    private string RunType(string type) => type switch
    {
        "Work" => Look["RunWork"],
        "LearnPerson" => Look["RunLearnPerson"],
        "Rebase" => Look["RunRebase"],
        "DeleteMediaItems" => Look["RunDeleteMediaItems"],
        "PerformanceAdjustment" => Look["RunPerformanceAdjustment"],
        _ => Look.Text("Run" + type) ?? type
    };

    [Inject] private WorkspaceNavigation Workspace { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IIxvotixClient Client { get; set; } = null!;
}
