/*
 * Drives the accounts page. It loads the AccountsPage for the cascaded tenant, fills the profile
 * fields from it, and sends member, account, profile and password changes through the client.
 * RunAsync lets only one action run at a time through the busy flag, turns the result code into a
 * localized notice, and reloads after "Saved". LoadAsync drops any answer for a tenant that is no
 * longer current.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

public partial class Users
{
    [Inject] private WorkspaceNavigation Workspace { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [CascadingParameter] private Appearance Look { get; set; } = default!;
    [Inject] private IIxvotixClient Client { get; set; } = default!;
    [CascadingParameter(Name = "SelectedTenant")] private long? Tenant { get; set; }

    private AccountsPage? page;
    /// <summary>
    /// -1 matches no tenant value and also differs from null, so the first parameter set always
    /// loads, even when no tenant is selected.
    /// </summary>
    private long? loadedTenant = -1;
    private bool unavailable, busy;
    private string? notice;
    private string firstname = "", lastname = "", email = "", currentPassword = "", newPassword = "";
    private MemberForm member = new();
    private AccountForm account = new();
    private long? accountId;

    private sealed class MemberForm
    {
        public string Username { get; set; } = "";
        public string Role { get; set; } = Roles.IxvotixUser;
        public string? Firstname { get; set; }
        public string? Lastname { get; set; }
        public string? Password { get; set; }
    }

    private sealed class AccountForm
    {
        public string Username { get; set; } = "";
        public string Firstname { get; set; } = "";
        public string Lastname { get; set; } = "";
        public string Password { get; set; } = "";
        public string? Email { get; set; }
        public bool IsIxvotixAdmin { get; set; }
    }

    protected override async Task OnParametersSetAsync()
    {
        // The page reloads only when the tenant changes, so other parameter updates keep what the
        // user has typed.
        if (loadedTenant == Tenant) return;
        loadedTenant = Tenant;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var tenant = Tenant;
        var result = await Client.LoadAccountsAsync(tenant);
        // If the tenant changed during the await, a newer load owns the page and this stale result
        // is dropped.
        if (loadedTenant != tenant) return;
        page = result;
        unavailable = page is null;
        if (page is not null)
            (firstname, lastname, email) = (page.Me.Firstname, page.Me.Lastname, page.Me.Email ?? "");
    }

    /// Runs one action; a result other than "Saved" shows its message and keeps the form.
    private async Task<bool> RunAsync(Func<Task<WorkspaceAction>> action, string done = "EntrySaved")
    {
        // A second click while an action is still running returns false, so the caller leaves its
        // form as it is.
        if (busy) return false;
        busy = true;
        try
        {
            var result = await action();
            // Example: a "Saved" result with done "EntryDeleted" shows Look["EntryDeleted"]; any
            // other code is looked up as "WorkspaceAction_" plus the code.
            notice = result.Code == "Saved" ? Look[done] : Look["WorkspaceAction_" + result.Code];
            if (result.Code != "Saved") return false;
        }
        finally { busy = false; }
        // The reload runs after busy is cleared and also overwrites the profile fields with the
        // stored values.
        await LoadAsync();
        return true;
    }

    private Task SaveProfileAsync() => RunAsync(() => Client.SaveProfileAsync(new ProfileInput(firstname, lastname, email)));

    /// A changed password ends every session, this one too: the user signs in again.
    private async Task ChangePasswordAsync()
    {
        if (busy) return;
        busy = true;
        try
        {
            var result = await Client.ChangePasswordAsync(new PasswordChange(currentPassword, newPassword));
            notice = Look["WorkspaceAction_" + result.Code];
            // Every outcome sets a notice, but only "PasswordChanged" signs out: Update(null)
            // clears the shared workspace.
            if (result.Code != "PasswordChanged") return;
            Workspace.Update(null);
            // Outside the phone host this forces a full page load, and replace keeps the old page
            // out of the history.
            Navigation.NavigateTo("login", !Client.IsMobile, replace: true);
        }
        finally { busy = false; }
    }

    private Task SaveMemberAsync(MemberInput input) =>
        Tenant is { } tenant ? RunAsync(() => Client.SaveMemberAsync(tenant, input)) : Task.CompletedTask;

    private async Task AddMemberAsync()
    {
        if (Tenant is not { } tenant) return;
        var input = new MemberInput(member.Username.Trim(), member.Role, Empty(member.Firstname), Empty(member.Lastname), Empty(member.Password));
        // The form is cleared only on success, so rejected input stays there to be corrected.
        if (await RunAsync(() => Client.SaveMemberAsync(tenant, input))) member = new();
    }

    private Task RemoveMemberAsync(long user) =>
        Tenant is { } tenant ? RunAsync(() => Client.RemoveMemberAsync(tenant, user), "EntryDeleted") : Task.CompletedTask;

    private void EditAccount(AccountInfo item)
    {
        accountId = item.Id;
        account = new() { Username = item.Username, Firstname = item.Firstname, Lastname = item.Lastname, Email = item.Email, IsIxvotixAdmin = item.IsIxvotixAdmin };
    }

    /// <summary>
    /// A null accountId makes the next SaveAccountAsync create a new account instead of editing
    /// one.
    /// </summary>
    private void NewAccount() => (accountId, account) = (null, new());

    private async Task SaveAccountAsync()
    {
        // Username is trimmed and a blank email is sent as null, but the password goes as typed;
        // EditAccount leaves it empty.
        var input = new AccountInput(account.Username.Trim(), account.Firstname, account.Lastname, account.Password, account.IsIxvotixAdmin, Empty(account.Email));
        if (await RunAsync(() => Client.SaveAccountAsync(accountId, input))) NewAccount();
    }

    private Task DeleteAccountAsync(long id) => RunAsync(() => Client.DeleteAccountAsync(id), "EntryDeleted");

    private Task ResetTwoFactorAsync(long id) => RunAsync(() => Client.ResetTwoFactorAsync(id));

    /// <summary>
    /// Example: " Ann " becomes "Ann", and "  " or null becomes null.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
