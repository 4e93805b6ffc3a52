/*
 * Keeps ACME-issued certificates current: a loop wakes every 15 minutes, or as soon as ids are
 * queued, and processes every due certificate one after another. Processing records the attempt,
 * requests a new certificate, stores it encrypted, and may hand it to the certificate store to be
 * served. Each pass then looks for early renewal windows and, at most once a day, queues a mail
 * when the served certificate is close to expiry. Issuance runs only in this loop, and the Running
 * map lets other code see which ids are in progress.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Background service that keeps the web server's certificates alive: issues
/// pending requests, renews certificates that Let's Encrypt wants replaced and
/// warns the administrators before a certificate expires.
/// </summary>
internal sealed class CertificateWorker(
    IDbContextFactory<IxvotixDbContext> contexts,
    IDataProtectionProvider protection,
    CertificateStore store,
    AcmeIssuer issuer,
    ILogger<CertificateWorker> logger) : BackgroundService
{
    /// <summary>
    /// Pass length when nothing is queued; also the most time a queued id can wait after a pass
    /// finishes.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A failed renewal is retried no sooner than this, measured from the saved LastAttempt.
    /// </summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(6);
    private static readonly TimeSpan WarnBefore = TimeSpan.FromDays(14);

    /// <summary>
    /// Unbounded, so Enqueue's TryWrite isn't refused while the writer stays open, and this class
    /// never completes it.
    /// </summary>
    private readonly Channel<long> queue = Channel.CreateUnbounded<long>();
    /// <summary>
    /// In-memory time of the last renewal-window query per id, so a restart queries every
    /// certificate again.
    /// </summary>
    private readonly ConcurrentDictionary<long, DateTime> windowChecked = new();
    /// <summary>
    /// In-memory, so after a restart a warning may be mailed again on the same day.
    /// </summary>
    private DateTime warned = DateTime.MinValue;

    /// <summary>Identifiers that are currently being issued.</summary>
    public ConcurrentDictionary<long, bool> Running { get; } = new();

    /// <summary>Queues a certificate to be issued right away.</summary>
    public void Enqueue(long id) => queue.Writer.TryWrite(id);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the web host finish starting before the first run.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);

        // Cleared after each pass and refilled while waiting. Ids queued during a pass stay in the
        // channel, so the next wait returns at once.
        var forced = new HashSet<long>();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Any failure other than cancellation is only logged, and the loop goes on. Ids
                // left in that pass wait for a later one.
                await RunDueAsync(forced, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Ixvotix certificate maintenance failed.");
            }

            forced.Clear();
            // Either shutdown or the interval ends the wait. A fresh linked source is made and
            // disposed on each turn.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            wait.CancelAfter(Interval);
            try
            {
                // Blocks for the first id, then drains everything else queued so all of them run
                // in one pass.
                forced.Add(await queue.Reader.ReadAsync(wait.Token));
                while (queue.Reader.TryRead(out var id)) forced.Add(id);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // Interval elapsed — run again.
            }
        }
    }

    private async Task RunDueAsync(HashSet<long> forced, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        await using var db = await contexts.CreateDbContextAsync(ct);
        var retry = now - RetryAfterFailure;
        // Due means forced ids, pending requests never tried, or automatic renewals past
        // RenewAfter. Example: a renewal attempted at 08:00 becomes due again after 14:00. Custom
        // rows are excluded here except when forced, and ProcessAsync drops them then.
        var due = await db.Certificate.AsNoTracking()
            .Where(x => forced.Contains(x.Id)
                || (x.Provider != "Custom" && x.Status == "Pending" && x.LastAttempt == null)
                || (x.Provider != "Custom" && x.AutoRenew && x.Pfx != null && x.RenewAfter <= now
                    && (x.LastAttempt == null || x.LastAttempt < retry)))
            .Select(x => x.Id)
            .ToListAsync(ct);
        foreach (var id in due) await ProcessAsync(id, ct);

        await CheckWindowsAsync(ct);
        await WarnAsync(ct);
    }

    private async Task ProcessAsync(long id, CancellationToken ct)
    {
        // A second call for an id already in progress returns at once. The finally block removes
        // the entry even on failure.
        if (!Running.TryAdd(id, true)) return;
        var protocol = new StringBuilder();
        // Each protocol line gets a UTC time prefix. The collected text is written to row.Log at
        // the end.
        void Log(string line) => protocol.Append(DateTime.UtcNow.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)).Append(" UTC  ").AppendLine(line);

        try
        {
            await using var db = await contexts.CreateDbContextAsync(ct);
            var row = await db.Certificate.SingleOrDefaultAsync(x => x.Id == id, ct);
            if (row is null || row.Provider == "Custom") return;

            // Saved before issuing, so the retry gate counts from this attempt even if the process
            // stops mid-issue.
            row.LastAttempt = DateTime.UtcNow;
            row.Log = "Läuft …";
            await db.SaveChangesAsync(ct);

            string? replaces = null;
            if (row.Pfx is { } ownPfx)
            {
                try
                {
                    // The current certificate names the one being replaced. If it can't be
                    // decrypted or read, replaces stays null, and the audit then records a first
                    // issuance.
                    using var current = CertificateStore.Load(CertificateService.Unprotect(protection, ownPfx), null).leaf;
                    replaces = AcmeIssuer.CertificateId(current);
                }
                catch (System.Security.Cryptography.CryptographicException) { replaces = null; }
            }

            var domains = CertificateService.SplitDomains(row.Domains);
            try
            {
                var issued = await issuer.IssueAsync(domains, row.Email, row.Provider == "LetsEncryptStaging", replaces, Log, ct);
                row.Pfx = CertificateService.Protect(protection, issued.Pfx);
                row.Thumbprint = issued.Certificate.Thumbprint;
                // X509Certificate2 reports these dates in local time, so they are converted before
                // storing.
                row.NotBefore = issued.Certificate.NotBefore.ToUniversalTime();
                row.NotAfter = issued.Certificate.NotAfter.ToUniversalTime();
                row.RenewAfter = issued.RenewAfter;
                row.Status = "Valid";
                row.StatusMessage = null;

                // While no other certificate is active, a newly issued one is
                // switched on right away.
                if (!row.IsActive && !await db.Certificate.AnyAsync(x => x.IsActive && x.Id != id, ct))
                {
                    // Happens only while no other row is active. Another active certificate leaves
                    // this one stored but not served.
                    row.IsActive = true;
                    store.Activate(row.Id, issued.Pfx);
                    Log("Zertifikat wird jetzt vom Webserver verwendet");
                }
                else if (row.IsActive) store.Activate(row.Id, issued.Pfx); // the renewed certificate is served at once

                // The text chosen depends on whether a replaced certificate was found.
                AccountService.Audit(db, replaces is null ? "Zertifikat für {domains} von Let's Encrypt erhalten" : "Zertifikat für {domains} erneuert", new AuditArgs<string>(row.Domains));
            }
            catch (Exception ex) when (ex is Certes.AcmeException or HttpRequestException or System.Security.Cryptography.CryptographicException or InvalidOperationException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                Log("Fehler: " + ex.Message);
                // A renewal may fail while the old certificate is still in use;
                // in that case it keeps running and keeps trying.
                row.Status = row.Pfx is null ? "Failed" : "Valid";
                // Trims the message to 1000 characters.
                row.StatusMessage = ex.Message.Length > 1000 ? ex.Message[..1000] : ex.Message;
                db.SystemLog.Add(new() { CreationTime = DateTime.UtcNow, Message = "[ERROR] Zertifikat für " + row.Domains + ": " + row.StatusMessage,
                    MessageData = JsonSerializer.Serialize(new AuditRecord<string, string, ErrorArgs<string, string>>("ERROR", "Zertifikat für {domains}: {error}", new ErrorArgs<string, string>(row.Domains, row.StatusMessage!))) });
                logger.LogWarning(ex, "Ixvotix certificate {Id} for {Domains} failed.", id, row.Domains);
            }

            row.Log = protocol.ToString();
            // Not cancellable, so a certificate that was already issued is still persisted during
            // shutdown.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        finally
        {
            Running.TryRemove(id, out _);
        }
    }

    private async Task CheckWindowsAsync(CancellationToken ct)
    {
        // The certificate in use may want an early renewal if Let's Encrypt
        // retired it; the renewal information is asked at most once a day.
        await using var db = await contexts.CreateDbContextAsync(ct);
        // Tracked query, so RenewAfter changes are written by the save at the end.
        var automatic = await db.Certificate
            .Where(x => x.Provider != "Custom" && x.AutoRenew && x.Pfx != null && x.Status == "Valid")
            .ToListAsync(ct);
        foreach (var row in automatic)
        {
            // Example: a row checked at 10:00 is skipped until 10:00 the next day.
            if (windowChecked.TryGetValue(row.Id, out var lastChecked) && lastChecked > DateTime.UtcNow.AddDays(-1)) continue;
            // Recorded before the query, so a failed lookup also waits a day.
            windowChecked[row.Id] = DateTime.UtcNow;
            try
            {
                using var current = CertificateStore.Load(CertificateService.Unprotect(protection, row.Pfx!), null).leaf;
                var when = await issuer.RenewalWindowAsync(current, row.Provider == "LetsEncryptStaging", ct);
                // Only moves RenewAfter earlier. Example: with RenewAfter on the 20th, a window
                // starting on the 12th sets it to the 12th, while the 25th leaves it unchanged.
                // RunDueAsync then picks the row up.
                if (when is { } value && (row.RenewAfter is null || value < row.RenewAfter)) row.RenewAfter = value;
            }
            catch (Exception ex) when (ex is Certes.AcmeException or HttpRequestException or System.Security.Cryptography.CryptographicException)
            {
                logger.LogInformation("Ixvotix certificate {Id}: renewal information unavailable ({Message}).", row.Id, ex.Message);
            }
        }

        await db.SaveChangesAsync(ct);
    }

    private async Task WarnAsync(CancellationToken ct)
    {
        if (store.Active is not { } certificate) return;
        // At most one warning per day.
        if (warned > DateTime.UtcNow.AddDays(-1)) return;

        var expires = certificate.NotAfter.ToUniversalTime();
        // Example: a certificate that expires in 10 days falls inside the 14-day threshold and
        // gets a warning.
        if (expires - DateTime.UtcNow > WarnBefore) return;

        // Set before mailing, so a failed save doesn't repeat the warning within the day.
        warned = DateTime.UtcNow;
        await using var db = await contexts.CreateDbContextAsync(ct);
        // Whole days rounded down, shown as 0 once the certificate has expired.
        var days = Math.Max(0, (int)(expires - DateTime.UtcNow).TotalDays);
        // The row may be missing, so the text falls back to the certificate subject.
        var row = await db.Certificate.AsNoTracking().SingleOrDefaultAsync(x => x.Id == store.ActiveId, ct);
        var body = "Das Zertifikat des Ixvotix-Webservers für " + (row?.Domains ?? certificate.Subject) + " läuft am "
            + expires.ToString("dd.MM.yyyy HH:mm") + " UTC ab " + $"(in {days} Tagen).\n"
            + (row?.StatusMessage is { } detail ? "Letzter Fehler der Erneuerung: " + detail + "\n" : "")
            + "Bitte prüfe unter System → Zertifikate, ob Port 80 erreichbar ist, oder lade ein neues Zertifikat hoch.";
        // Uses the same key each time, so a new warning overwrites one still waiting in the
        // outbox.
        await MailOutbox.QueueAsync(db, "Certificate", "Ixvotix: Zertifikat läuft bald ab", body, ct);
        // QueueAsync only changes tracked entities, so this save is what stores the mail.
        await db.SaveChangesAsync(ct);
    }
}
