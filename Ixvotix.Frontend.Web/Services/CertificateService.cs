/*
 * Manages the web server's TLS certificates on behalf of a signed-in Ixvotix admin, and every
 * public action first checks that admin through AdminAsync. ACME requests are stored as pending
 * rows and handed to the CertificateWorker by id. Uploaded certificates are stored at once, and
 * rows can also be renewed, activated, deleted and downloaded. The key material is kept as a
 * PKCS#12 blob under a fixed data-protection purpose. Activation and deletion also update the
 * shared CertificateStore that Kestrel reads during handshakes. The domain check puts probe tokens
 * into the store's Probes map, which the /.well-known route of the app serves.
 */
using System.Net;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// The web server's certificates for the Ixvotix admin: requests at Let's Encrypt (issued by the
/// <see cref="CertificateWorker"/>), own uploads, activation, renewal and download. The PFX is
/// stored protected by data protection.
/// </summary>
internal sealed class CertificateService(
    IDbContextFactory<IxvotixDbContext> contexts,
    IxvotixQueries sessions,
    IDataProtectionProvider protection,
    CertificateStore store,
    CertificateWorker worker)
{
    /// <summary>
    /// Protect and Unprotect must use this same purpose. A blob protected under another purpose
    /// cannot be read back.
    /// </summary>
    private const string Purpose = "Ixvotix.Certificate.Pfx";

    /// <summary>
    /// Redirects are not followed, so a domain that redirects the probe elsewhere counts as a wrong
    /// answer. The 10-second timeout bounds each probe.
    /// </summary>
    private static readonly HttpClient Probe = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    public static byte[] Protect(IDataProtectionProvider protection, byte[] pfx) => protection.CreateProtector(Purpose).Protect(pfx);

    public static byte[] Unprotect(IDataProtectionProvider protection, byte[] stored) => protection.CreateProtector(Purpose).Unprotect(stored);

    /// <summary>The host names of a list separated by commas, semicolons or white space, in lower case.</summary>
    public static string[] SplitDomains(string? domains) =>
        (domains ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// A dot is required, so a single label such as "localhost" is refused. The total length is
    /// capped at 253 characters.
    /// </summary>
    private static bool ValidDomain(string domain) =>
        domain.Length <= 253 && domain.Contains('.') && Uri.CheckHostName(domain) == UriHostNameType.Dns;

    /// <summary>The signed-in Ixvotix admin's id, else null.</summary>
    private async Task<long?> AdminAsync(IxvotixDbContext db, ClaimsPrincipal principal, CancellationToken ct)
    {
        // An invalid session or a name identifier that is not a number ends the check before any
        // role lookup.
        if (!await sessions.IsSessionValidAsync(principal, ct)
            || !long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var user))
            return null;
        return (await AccountRoles.LoadAsync(db, user, ct)).IsIxvotixAdmin ? user : null;
    }

    public async Task<CertificatesPage?> PageAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is null)
            return null;
        // The newest rows come first, and rows created at the same moment are ordered by
        // descending id.
        var rows = await db.Certificate.AsNoTracking().OrderByDescending(x => x.CreationDate).ThenByDescending(x => x.Id).ToListAsync(ct);
        var items = rows.Select(x => new CertificateItem(x.Id, SplitDomains(x.Domains), x.Provider, x.Email, x.Status, x.StatusMessage,
            x.NotBefore, x.NotAfter, x.IsActive, x.AutoRenew, x.RenewAfter, x.LastAttempt, x.Log, worker.Running.ContainsKey(x.Id))).ToList();
        var served = store.Select();
        // A missing HTTPS port is passed as the first flag. The name shown for the served
        // certificate is its DNS name, else its subject.
        return new(items, store.HttpsPort is null, store.HttpPort, store.HttpsPort, served?.GetNameInfo(X509NameType.DnsName, false) ?? served?.Subject,
            served?.NotAfter.ToUniversalTime());
    }

    /// <summary>Records a Let's Encrypt request; the worker issues it right away.</summary>
    public async Task<WorkspaceAction> RequestAsync(ClaimsPrincipal principal, CertificateRequestInput input, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is not { } user)
            return new("Forbidden");
        var domains = SplitDomains(input.Domains);
        // A request needs 1 to 100 distinct names, each of which must pass ValidDomain.
        if (domains.Length is 0 or > 100 || !domains.All(ValidDomain))
            return new("CertificateCheck_Invalid");
        if (!MailAddress.TryCreate(input.Email?.Trim(), out _))
            return new("InvalidEmail");
        if (!input.AcceptTerms)
            return new("TermsRequired");

        var row = new Certificate
        {
            Domains = string.Join(",", domains), Provider = input.Staging ? Certificate.LetsEncryptStaging : Certificate.LetsEncrypt,
            Email = input.Email!.Trim(), Status = "Pending", AutoRenew = true, CreationDate = DateTime.UtcNow,
        };
        db.Certificate.Add(row);
        AccountService.Audit(db, "Zertifikat für {domains} angefordert von {actor}", new { domains = row.Domains, actor = await AccountService.NameAsync(db, user, ct) });
        // Saving comes before enqueueing, because the worker receives only the row id, which the
        // database assigns on save.
        await db.SaveChangesAsync(ct);
        worker.Enqueue(row.Id);
        return new("Started", row.Id);
    }

    public async Task<CertificateCheck?> CheckAsync(ClaimsPrincipal principal, string domains, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        return await AdminAsync(db, principal, ct) is null ? null : new(await CheckDomainsAsync(SplitDomains(domains), ct));
    }

    /// <summary>Whether each domain resolves and reaches this server on port 80, where Let's Encrypt
    /// asks for the challenge: a probe token is served and fetched back by the domain.</summary>
    private async Task<List<CertificateCheckItem>> CheckDomainsAsync(string[] domains, CancellationToken ct)
    {
        var items = new List<CertificateCheckItem>();
        foreach (var domain in domains)
        {
            if (!ValidDomain(domain))
            {
                items.Add(new(domain, [], "Invalid", ""));
                continue;
            }

            IPAddress[] addresses;
            try { addresses = await Dns.GetHostAddressesAsync(domain, ct); }
            catch (System.Net.Sockets.SocketException) { addresses = []; }
            var shown = addresses.Select(x => x.ToString()).ToList();
            if (addresses.Length == 0)
            {
                items.Add(new(domain, shown, "NoAddress", ""));
                continue;
            }

            // The token and the expected value are each random, so a stale or foreign server
            // cannot answer correctly by chance.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            store.Probes[token] = value;
            try
            {
                using var response = await Probe.GetAsync($"http://{domain}/.well-known/acme-challenge/{token}", ct);
                var answer = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(ct) : null;
                // Only a success status whose trimmed body equals the value counts as Ok. Any
                // other answer means the name reaches a different server, and the HTTP status code
                // is kept as the detail.
                items.Add(new(domain, shown, answer?.Trim() == value ? "Ok" : "WrongAddress", ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException && !ct.IsCancellationRequested)
            {
                items.Add(new(domain, shown, "Unreachable", exception.Message));
            }
            finally
            {
                // The token is removed whatever the outcome, so it is served only during its own
                // probe.
                store.Probes.TryRemove(token, out _);
            }
        }
        return items;
    }

    /// <summary>Stores an own certificate: a PFX (with its password) or PEM with the key in the same
    /// file or in a separate key file; chain certificates come along.</summary>
    public async Task<WorkspaceAction> UploadAsync(ClaimsPrincipal principal, CertificateUpload upload, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is not { } user)
            return new("Forbidden");
        X509Certificate2 leaf;
        X509Certificate2Collection chain;
        try
        {
            var data = Convert.FromBase64String(upload.Data ?? "");
            // The ASCII view is used only to detect PEM text. A binary PFX does not contain the
            // marker.
            var text = Encoding.ASCII.GetString(data);
            if (text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
            {
                var all = new X509Certificate2Collection();
                all.ImportFromPem(text);
                // Without a separate key file, the key is looked for in the same PEM text as the
                // certificates.
                leaf = X509Certificate2.CreateFromPem(text, string.IsNullOrWhiteSpace(upload.KeyPem) ? text : upload.KeyPem);
                // Every other certificate in the file, matched by thumbprint, becomes the chain.
                chain = new X509Certificate2Collection(all.Where(x => x.Thumbprint != leaf.Thumbprint).ToArray());
            }
            else
            {
                (leaf, chain) = CertificateStore.Load(data, string.IsNullOrEmpty(upload.Password) ? null : upload.Password);
            }
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException)
        {
            return new("InvalidCertificate");
        }

        if (leaf.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
            return new("CertificateExpired");
        // The domains come from the DNS names of the subject alternative names. Only when there
        // are none does the subject's DNS name stand in.
        var domains = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(x => x.EnumerateDnsNames()).ToList();
        if (domains.Count == 0)
            domains.Add(leaf.GetNameInfo(X509NameType.DnsName, false));
        var pfx = new X509Certificate2Collection(leaf);
        pfx.AddRange(chain);
        var row = new Certificate
        {
            Domains = string.Join(",", domains), Provider = Certificate.Custom, Email = "",
            Pfx = Protect(protection, pfx.Export(X509ContentType.Pkcs12)!), Thumbprint = leaf.Thumbprint,
            NotBefore = leaf.NotBefore.ToUniversalTime(), NotAfter = leaf.NotAfter.ToUniversalTime(),
            Status = "Valid", CreationDate = DateTime.UtcNow,
        };
        db.Certificate.Add(row);
        AccountService.Audit(db, "Zertifikat für {domains} hochgeladen von {actor}", new { domains = row.Domains, actor = await AccountService.NameAsync(db, user, ct) });
        await db.SaveChangesAsync(ct);
        return new("Saved", row.Id);
    }

    /// <summary>Issues a Let's Encrypt certificate again now (also a failed request).</summary>
    public async Task<WorkspaceAction> RenewAsync(ClaimsPrincipal principal, long id, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is null)
            return new("Forbidden");
        if (await db.Certificate.SingleOrDefaultAsync(x => x.Id == id, ct) is not { } row || row.Provider == Certificate.Custom)
            return new("Invalid");
        if (worker.Running.ContainsKey(id))
            return new("Started", id);
        // A row that already has a certificate keeps its status while the new issue runs. Only a
        // row that never got one goes back to Pending.
        if (row.Pfx is null)
            row.Status = "Pending";
        row.LastAttempt = null;
        await db.SaveChangesAsync(ct);
        worker.Enqueue(id);
        return new("Started", id);
    }

    public async Task<WorkspaceAction> SetAutoRenewAsync(ClaimsPrincipal principal, long id, bool enabled, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is null)
            return new("Forbidden");
        if (await db.Certificate.SingleOrDefaultAsync(x => x.Id == id, ct) is not { } row || row.Provider == Certificate.Custom)
            return new("Invalid");
        row.AutoRenew = enabled;
        await db.SaveChangesAsync(ct);
        return new("Saved", id);
    }

    /// <summary>Lets the web server use the certificate from the next handshake on; null goes back to
    /// the certificate of the installation.</summary>
    public async Task<WorkspaceAction> ActivateAsync(ClaimsPrincipal principal, long? id, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is not { } user)
            return new("Forbidden");
        // The query loads the rows that are active now together with the chosen one, which is
        // enough to move the active flag in one save.
        var rows = await db.Certificate.Where(x => x.IsActive || x.Id == id).ToListAsync(ct);
        var chosen = rows.SingleOrDefault(x => x.Id == id);
        // Only a valid, unexpired row that holds key material can be activated. A null id skips
        // this check and switches back to the installation's certificate.
        if (id is not null && (chosen is not { Status: "Valid", Pfx: not null } || chosen.NotAfter <= DateTime.UtcNow))
            return new("Invalid");
        if (chosen is not null)
        {
            // The store is switched before the database. If the blob cannot be unprotected,
            // nothing is saved and the rows stay as they were.
            try { store.Activate(chosen.Id, Unprotect(protection, chosen.Pfx)); }
            catch (CryptographicException) { return new("InvalidCertificate"); }
        }
        else
        {
            store.Deactivate();
        }
        // For example, with row 3 active and id 7 chosen, row 3 becomes inactive and row 7 active.
        // With a null id, every loaded row becomes inactive.
        foreach (var row in rows)
            row.IsActive = row.Id == id;
        AccountService.Audit(db, "Zertifikat {domains} aktiviert von {actor}", new { domains = chosen?.Domains ?? "der Installation", actor = await AccountService.NameAsync(db, user, ct) });
        await db.SaveChangesAsync(ct);
        return new("Saved", id);
    }

    public async Task<WorkspaceAction> DeleteAsync(ClaimsPrincipal principal, long id, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is not { } user)
            return new("Forbidden");
        if (await db.Certificate.SingleOrDefaultAsync(x => x.Id == id, ct) is not { } row)
            return new("Invalid");
        // The store is cleared when either the row or the store marks this certificate as active,
        // so the server does not keep serving a deleted certificate.
        if (row.IsActive || store.ActiveId == id)
            store.Deactivate();
        db.Certificate.Remove(row);
        AccountService.Audit(db, "Zertifikat für {domains} gelöscht von {actor}", new { domains = row.Domains, actor = await AccountService.NameAsync(db, user, ct) });
        await db.SaveChangesAsync(ct);
        return new("Saved", id);
    }

    /// <summary>The certificate, its chain and its private key as one PEM file.</summary>
    public async Task<CertificateDownload?> DownloadAsync(ClaimsPrincipal principal, long id, CancellationToken ct)
    {
        await using var db = await contexts.CreateDbContextAsync(ct);
        if (await AdminAsync(db, principal, ct) is null
            || await db.Certificate.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.Pfx != null, ct) is not { } row)
            return null;
        var (leaf, chain) = CertificateStore.Load(Unprotect(protection, row.Pfx), null);
        var pem = new StringBuilder().AppendLine(leaf.ExportCertificatePem());
        foreach (var certificate in chain)
            pem.AppendLine(certificate.ExportCertificatePem());
        // The private key comes last in the file, as PKCS#8 PEM, taken from RSA first and
        // otherwise from ECDSA.
        pem.AppendLine(leaf.GetRSAPrivateKey()?.ExportPkcs8PrivateKeyPem() ?? leaf.GetECDsaPrivateKey()?.ExportPkcs8PrivateKeyPem());
        // The file is named after the first stored domain, with "ixvotix" used when the row lists
        // none.
        return new((SplitDomains(row.Domains).FirstOrDefault() ?? "ixvotix") + ".pem", pem.ToString());
    }
}
