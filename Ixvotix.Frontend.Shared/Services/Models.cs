using System.Collections.Generic;

namespace Ixvotix.Frontend.Shared.Services
{
    /// <summary>
    /// Payload for a password change, carrying the current password together with the new one.
    /// </summary>
    public record PasswordChange(string Current, string New);

    /// <summary>A schedule entry as shown in the UI.</summary>
    public record ScheduleItem(long Id, string Type, string Time, int Weekdays, bool Enabled, long? EngineId, string EngineName);

    /// <summary>Payload for creating or updating a schedule entry.</summary>
    public record ScheduleInput(string Type, string Time, int Weekdays, bool Enabled, long? EngineId);

    /// <summary>The schedule list together with the engines its entries can run on.</summary>
    public record SchedulePage(IReadOnlyList<ScheduleItem> Items, IReadOnlyList<EngineOption> Engines)
    {
        /// <summary>The task types a schedule entry can run.</summary>
        public static readonly IReadOnlyList<string> Types = ["Work", "Rebase", "Maintenance", "Analyze", "FaceGroups"];
    }

    /// <summary>The database backup settings.</summary>
    public record BackupSettings(bool Enabled, string Time, string Folder, int Keep, string Engine);

    /// <summary>The SMTP settings for email notifications.</summary>
    public record MailSettings(bool Enabled, string Host, int Port, string Security, string Username, string Password, bool HasPassword, string From);
}
