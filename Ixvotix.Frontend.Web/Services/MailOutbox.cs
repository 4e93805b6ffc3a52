using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Queues administrator mails as system settings; a newer notification of the
/// same kind replaces the one still waiting.
/// </summary>
internal static class MailOutbox
{
    public static async Task QueueAsync(IxvotixDbContext db, string key, string subject, string body, CancellationToken ct)
    {
        var name = "Mail.Outbox." + key;
        // Only the body is cut to 800 characters; the subject stays whole.
        var value = JsonSerializer.Serialize(new MailPayload<string, string>(subject, body.Length > 800 ? body[..800] : body));
        var row = await db.SystemSetting.SingleOrDefaultAsync(x => x.Name == name, ct);
        // Nothing is saved here; the caller must call SaveChanges for the queued mail to persist.
        if (row is null) db.SystemSetting.Add(new() { Name = name, Value = value });
        else row.Value = value;
    }
}
