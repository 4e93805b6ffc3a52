/*
 * Loads the system settings into editable drafts, sends them back when saved, and handles test
 * mail, discarding a model's knowledge, and semantic search actions. LoadAsync copies the loaded
 * page into the drafts, and SaveAsync builds the save request from them. Each action stores a
 * "WorkspaceAction_" key built from the result code and then reloads. The busy flag makes save and
 * discard return early while another action is running.
 */
using Microsoft.AspNetCore.Components;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Shared.Pages;

/// <summary>Holds the system page state and the handlers for its forms.</summary>
public partial class SystemSettings
{
    [Inject] private IIxvotixClient Client { get; set; } = null!;

    [CascadingParameter] private Appearance Look { get; set; } = null!;

    private bool loading = true;
    private SystemSettingsPage? page;
    private BackupDraft backup = new();
    private MailDraft mail = new();
    private TranslationDraft translation = new();
    private int maxCandidates = 60;
    private bool busy;
    /// <summary>
    /// notice holds that result key; discarded holds the formatted message after a successful
    /// discard.
    /// </summary>
    private string? notice, discarded;
    /// <summary>
    /// DiscardAsync goes ahead only when its argument equals this value, and the value is cleared
    /// once the request has completed.
    /// </summary>
    private AiKnowledgeModel? pendingDiscard;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        loading = true;
        page = await Client.LoadSystemAsync();
        loading = false;
        // If no page comes back, loading still ends and the drafts keep their current values.
        if (page is null) return;
        backup = new BackupDraft
        {
            Enabled = page.Backup.Enabled,
            Time = TimeOnly.TryParse(page.Backup.Time, out var time) ? time : new TimeOnly(2, 30),
            Folder = page.Backup.Folder,
            Keep = page.Backup.Keep,
            Engine = page.Backup.Engine
        };
        // Password is not copied, so every reload leaves it null.
        mail = new MailDraft
        {
            Enabled = page.Mail.Enabled,
            Host = page.Mail.Host,
            Port = page.Mail.Port,
            Security = page.Mail.Security,
            Username = page.Mail.Username,
            From = page.Mail.From
        };
        var saved = page.Translation;
        // If the loaded page has no translation section, the previous translation draft is left as
        // it was.
        if (saved is not null)
        {
            translation = new TranslationDraft
            { Enabled = saved.Enabled, Address = saved.Address, Model = saved.Model, SendNames = saved.SendNames };
        }
        // Falls back to 60 when the page has no semantic section.
        maxCandidates = page.Semantic?.MaxCandidates ?? 60;
    }

    private async Task SaveAsync()
    {
        if (busy) return;
        busy = true;
        try
        {
            // Time is sent as invariant "HH:mm", so 2:30 becomes "02:30". Translation and the
            // candidate count are sent as null when the loaded page lacked those sections.
            var result = await Client.SaveSystemAsync(new SystemSettingsInput(
                new BackupSettings(
                    backup.Enabled,
                    backup.Time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    backup.Folder, backup.Keep, backup.Engine),
                new MailSettings(mail.Enabled, mail.Host, mail.Port, mail.Security, mail.Username, mail.Password, false, mail.From),
                page?.Translation is null ? null :
                new TranslationSettings(translation.Enabled, translation.Address, translation.Model,
                    translation.Key, false, translation.SendNames),
                page?.Semantic is null ? null : maxCandidates));
            notice = $"WorkspaceAction_{result.Code}";
            // A reload happens only on "Saved", so other codes keep the form as the user edited
            // it.
            if (result.Code == "Saved") await LoadAsync();
        }
        finally { busy = false; }
    }

    private async Task TestAsync()
    {
        if (busy) return;
        await SaveAsync();
        // SaveAsync reports its outcome only through notice, so a test mail is requested only
        // after the save returned "Saved".
        if (notice != "WorkspaceAction_Saved") return;
        var result = await Client.RequestTestMailAsync();
        notice = $"WorkspaceAction_{result.Code}";
    }

    /// <summary>Discards one model database after the administrator has confirmed it.</summary>
    private async Task DiscardAsync(AiKnowledgeModel model)
    {
        if (busy || pendingDiscard != model) return;
        busy = true;
        try
        {
            var result = await Client.DiscardAiKnowledgeAsync(
                new AiKnowledgeDiscard(model.Model, model.Answers, model.Descriptions));
            pendingDiscard = null;
            // On "Discarded" the error notice is cleared and a message is built from the returned
            // id (0 if null) and the model name. For any other code, the notice is set and the
            // message is cleared.
            notice = result.Code == "Discarded" ? null : $"WorkspaceAction_{result.Code}";
            discarded = result.Code == "Discarded"
                ? Look.Format("AiKnowledgeDiscarded", result.Id ?? 0, model.Model)
                : null;
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>Asks the backend to determine the semantic search capabilities.</summary>
    private async Task CheckSemanticAsync()
    {
        // Setting busy makes SaveAsync and DiscardAsync return early until the check finishes.
        busy = true;
        try
        {
            notice = $"WorkspaceAction_{(await Client.CheckSemanticSearchAsync()).Code}";
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>Switches semantic search without changing the other system settings.</summary>
    private async Task SwitchSemanticAsync(bool enabled)
    {
        busy = true;
        try
        {
            notice = $"WorkspaceAction_{(await Client.SetSemanticSearchAsync(enabled)).Code}";
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Defaults are used until a page loads: backup at 02:30, keeping 14.
    /// </summary>
    private sealed class BackupDraft
    {
        public bool Enabled { get; set; }
        public TimeOnly Time { get; set; } = new(2, 30);
        public string Folder { get; set; } = "";
        public int Keep { get; set; } = 14;
        public string Engine { get; set; } = "";
    }

    /// <summary>
    /// Defaults are port 587 with StartTls.
    /// </summary>
    private sealed class MailDraft
    {
        public bool Enabled { get; set; }
        public string Host { get; set; } = "";
        public int Port { get; set; } = 587;
        public string Security { get; set; } = "StartTls";
        public string Username { get; set; } = "";
        public string? Password { get; set; }
        public string From { get; set; } = "";
    }

    private sealed class TranslationDraft
    {
        public bool Enabled { get; set; }
        public string Address { get; set; } = "";
        public string Model { get; set; } = "";
        /// <summary>
        /// Key stays null unless it is entered, as it is never filled from the loaded page.
        /// </summary>
        public string? Key { get; set; }
        public bool SendNames { get; set; }
    }
}
