using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Ein gezogenes Zertifikat samt Ablaufdaten und Erneuerungsempfehlung.</summary>
internal sealed record IssuedCertificate(byte[] Pfx, X509Certificate2 Certificate, DateTime RenewAfter);

/// <summary>
/// Lässt Zertifikate bei Let's Encrypt ziehen – per ACME, kostenlos.
///
/// Der Ablauf ist immer derselbe: Bestellung, Nachweis, Ausstellung. Als Nachweis dient
/// der HTTP-01-Weg: Let's Encrypt ruft eine Datei unter
/// http://&lt;domain&gt;/.well-known/acme-challenge/&lt;token&gt; ab; die errechnete Autorisierung
/// wird dafür im <see cref="CertificateStore"/> hinterlegt.
///
/// Beliebige Namen gehen nebeneinander: pro Name ein eigener Nachweis, und zum Schluss
/// ein Zertifikat, das sie alle trägt.
/// </summary>
internal sealed class AcmeIssuer
{
    /// <summary>Der Abstand zwischen zwei Abfragen bei Let's Encrypt.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>Maximale Anzahl Abrufe: ~180 Sekunden.</summary>
    private const int MaximumPolls = 90;

    private readonly IDbContextFactory<IxvotixDbContext> contexts;
    private readonly IDataProtectionProvider protection;
    private readonly CertificateStore store;

    /// <summary>Der Zweck, unter dem der Kontoschlüssel geschützt wird.</summary>
    private const string KeyPurpose = "Ixvotix.Acme.AccountKey";

    public AcmeIssuer(IDbContextFactory<IxvotixDbContext> contexts, IDataProtectionProvider protection, CertificateStore store)
    {
        this.contexts = contexts;
        this.protection = protection;
        this.store = store;
    }

    /// <summary>Zieht ein Zertifikat für die Namen – erstmals oder nach dem Ablauf der bisherigen.</summary>
    /// <param name="replaces">Die Zertifikats-ID der ausgetauschten Bescheinigung (siehe
    /// <see cref="CertificateId"/>), damit Let's Encrypt die Erneuerung als solche zählt.</param>
    /// <param name="log">Nimmt die Fortschrittsmeldungen entgegen.</param>
    public async Task<IssuedCertificate> IssueAsync(
        IReadOnlyList<string> domains, string email, bool staging, string? replaces, Action<string> log, CancellationToken ct)
    {
        IAcmeContext acme = await ContextAsync(staging, email, log, ct);

        // Beim Erneuern die bisherige Bescheinigung melden, sonst zählt Let's Encrypt die Erneuerung nicht
        // als solche.
        log(replaces is null ? "Bestellung bei Let's Encrypt angelegt" : "Ersatzbestellung (Erneuerung) bei Let's Encrypt angelegt");
        IOrderContext order = replaces is null
            ? await acme.NewOrder(domains.ToList())
            : await acme.NewReplacementOrder(domains.ToList(), replaces);
        foreach (IAuthorizationContext authorization in await order.Authorizations())
        {
            ct.ThrowIfCancellationRequested();
            Certes.Acme.Resource.Authorization status = await authorization.Resource();
            string domain = status.Identifier.Value;
            // Authorizations the account already holds as valid need no new challenge.
            if (status.Status == AuthorizationStatus.Valid)
            {
                log($"{domain}: bereits bestätigt");
                continue;
            }

            IChallengeContext challenge = await authorization.Http();
            // The answer must be in the store before Validate, because Let's Encrypt may fetch the
            // file as soon as it is asked to validate. The finally block removes the token again
            // on success, failure and cancellation alike.
            store.Challenges[challenge.Token] = challenge.KeyAuthz;
            try
            {
                log($"{domain}: Nachweis unter http://{domain}/.well-known/acme-challenge/{challenge.Token} bereitgestellt");
                await challenge.Validate();
                // Each round waits first and then polls. It gives up once attempt reaches
                // MaximumPolls, which is 91 polls at 2 s each, about 182 s.
                for (int attempt = 0; ; attempt++)
                {
                    // This delay is the loop's only cancellation point, because the ACME calls
                    // here take no token.
                    await Task.Delay(PollInterval, ct);
                    Challenge result = await challenge.Resource();
                    if (result.Status == ChallengeStatus.Valid)
                    {
                        break;
                    }

                    if (result.Status == ChallengeStatus.Invalid)
                    {
                        throw new AcmeException($"{domain}: Let's Encrypt konnte den Nachweis nicht abrufen: {result.Error?.Detail ?? "unbekannter Fehler"}");
                    }

                    if (attempt >= MaximumPolls)
                    {
                        throw new AcmeException($"{domain}: Let's Encrypt hat den Nachweis nicht rechtzeitig geprüft.");
                    }
                }

                log($"{domain}: bestätigt");
            }
            finally
            {
                store.Challenges.TryRemove(challenge.Token, out _);
            }
        }

        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This requires at least one name, since the first one becomes the CN. The same key signs
        // the request and is later joined to the issued certificate.
        CertificateRequest request = new(new X500DistinguishedName($"CN={domains[0]}"), key, HashAlgorithmName.SHA256);

        // Das Zertifikat trägt alle angefragten Namen.
        SubjectAlternativeNameBuilder names = new();
        foreach (string domain in domains)
        {
            names.AddDnsName(domain);
        }

        request.CertificateExtensions.Add(names.Build());

        log("Zertifikat beantragt");
        await order.Finalize(request.CreateSigningRequest());
        // Polling comes before the delay here, because the order may already be valid right after
        // Finalize.
        for (int attempt = 0; ; attempt++)
        {
            Order result = await order.Resource();
            if (result.Status == OrderStatus.Valid)
            {
                break;
            }

            if (result.Status == OrderStatus.Invalid)
            {
                throw new AcmeException($"Let's Encrypt hat die Bestellung abgelehnt: {result.Error?.ToString() ?? "unbekannter Fehler"}");
            }

            if (attempt >= MaximumPolls)
            {
                throw new AcmeException("Let's Encrypt hat das Zertifikat nicht rechtzeitig ausgestellt.");
            }

            await Task.Delay(PollInterval, ct);
        }

        CertificateChain chain = await order.Download();
        using X509Certificate2 issued = X509CertificateLoader.LoadCertificate(chain.Certificate.ToDer());
        // The copy carries the private key and is handed to the caller. Only the key-less instance
        // from the download is disposed here.
        X509Certificate2 leaf = issued.CopyWithPrivateKey(key);
        // Leaf first, then the issuer certificates, so the PFX carries the whole chain.
        X509Certificate2Collection bundle = new(leaf);
        foreach (IEncodable issuer in chain.Issuers)
        {
            bundle.Add(X509CertificateLoader.LoadCertificate(issuer.ToDer()));
        }

        byte[] pfx = bundle.Export(X509ContentType.Pfx);
        log($"Zertifikat ausgestellt, gültig bis {leaf.NotAfter.ToUniversalTime():yyyy-MM-dd HH:mm} UTC");
        DateTime renewAfter = await RenewAfterAsync(acme, chain.GetRenewalInfoCertificateId(), leaf, log);
        return new IssuedCertificate(pfx, leaf, renewAfter);
    }

    /// <summary>Erneuerungsempfehlung (ARI) für ein bereits ausgestelltes Zertifikat, erhoben ohne ein neues zu ziehen.</summary>
    /// <returns>Der Zeitpunkt, ab dem erneuert werden soll – <c>null</c>, wenn kein ARI angeboten wird.</returns>
    public async Task<DateTime?> RenewalWindowAsync(X509Certificate2 certificate, bool staging, CancellationToken ct)
    {
        // No account key is given, because the renewal info query needs none.
        AcmeContext acme = new(staging ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2);
        string? id = CertificateId(certificate);
        if (id is null)
        {
            return null;
        }

        RenewalInfo info = await acme.GetRenewalInfo(id);
        // The token is not passed to GetRenewalInfo, so cancellation takes effect only after the
        // request returns.
        ct.ThrowIfCancellationRequested();
        return info.SuggestedWindow is { } window ? Pick(window.Start, window.End) : null;
    }

    /// <summary>
    /// Die Zertifikats-ID für ARI nach RFC 9773: der Base64url-codierte Authority-Key-Identifier,
    /// ein Punkt, die Base64url-codierte Seriennummer. Ohne AKID keine ID.
    /// </summary>
    public static string? CertificateId(X509Certificate2 certificate)
    {
        // This is null when the certificate has no Authority Key Identifier extension, and then
        // there is no ID.
        ReadOnlyMemory<byte>? keyId = certificate.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().FirstOrDefault()?.KeyIdentifier;
        if (keyId is null)
        {
            return null;
        }

        // The serial number is used in its encoded big-endian order. Example: bytes FB FF give
        // "+/8=" in Base64 and "-_8" in Base64url.
        return Base64Url(keyId.Value.Span) + "." + Base64Url(certificate.SerialNumberBytes.Span);
    }

    private static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Der Zeitpunkt, ab dem das frische Zertifikat erneuert werden soll. Mit Empfehlung (ARI) wird
    /// eine zufällige Zeit im empfohlenen Fenster gewählt; ohne Empfehlung gelten zwei Drittel
    /// der Lebensdauer.
    /// </summary>
    private static async Task<DateTime> RenewAfterAsync(IAcmeContext acme, string id, X509Certificate2 leaf, Action<string> log)
    {
        try
        {
            RenewalInfo info = await acme.GetRenewalInfo(id);
            if (info.SuggestedWindow is { } window)
            {
                DateTime due = Pick(window.Start, window.End);
                log($"Erneuerung laut Let's Encrypt (ARI) ab {due:yyyy-MM-dd HH:mm} UTC");
                return due;
            }
        }
        catch (Exception error) when (error is AcmeException or HttpRequestException)
        {
            log($"Keine Erneuerungsempfehlung (ARI) erhalten: {error.Message}");
        }

        // Example: a 90-day certificate gives a renewal time 30 days before NotAfter, that is on
        // day 60.
        TimeSpan lifetime = leaf.NotAfter.ToUniversalTime() - leaf.NotBefore.ToUniversalTime();
        return leaf.NotAfter.ToUniversalTime() - lifetime / 3;
    }

    /// <summary>Wählt eine zufällige Zeit im Fenster.</summary>
    private static DateTime Pick(DateTimeOffset start, DateTimeOffset end)
    {
        // An inverted window is clamped to zero, so the start is returned.
        double window = Math.Max(0, (end - start).TotalSeconds);
        return start.UtcDateTime.AddSeconds(Random.Shared.NextDouble() * window);
    }

    private async Task<IAcmeContext> ContextAsync(bool staging, string email, Action<string> log, CancellationToken ct)
    {
        Uri server = staging ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2;

        // Ein Konto je Umgebung, sonst kämen Produktion und Testumgebung durcheinander.
        string name = "Acme.AccountKey." + (staging ? "Staging" : "Production");
        await using IxvotixDbContext db = await contexts.CreateDbContextAsync(ct);
        // Two rows with the same name make this throw.
        SystemSetting? row = await db.SystemSetting.SingleOrDefaultAsync(x => x.Name == name, ct);
        // The purpose must stay unchanged. Otherwise stored keys can no longer be unprotected and
        // a new account gets registered.
        IDataProtector protector = protection.CreateProtector(KeyPurpose);

        if (row?.Value is string stored)
        {
            try
            {
                // A key protected with lost or rotated keys raises CryptographicException. That
                // case, like an ACME error, leads to a new account.
                AcmeContext existing = new(server, KeyFactory.FromPem(protector.Unprotect(stored)));
                IAccountContext account = await existing.Account();
                if (!string.IsNullOrWhiteSpace(email))
                {
                    // This replaces the contact list, and true agrees to the terms of service.
                    await account.Update(new List<string> { "mailto:" + email }, true);
                }

                log("ACME-Konto verwendet" + (staging ? " (Testumgebung)" : ""));
                return existing;
            }
            catch (Exception error) when (error is AcmeException or CryptographicException)
            {
                log("Gespeichertes ACME-Konto nicht nutzbar, neues Konto wird angelegt: " + error.Message);
            }
        }

        IKey key = KeyFactory.NewKey(KeyAlgorithm.ES256);
        AcmeContext acme = new(server, key);
        if (string.IsNullOrWhiteSpace(email))
        {
            // Without an email the account is registered with no contact.
            await acme.NewAccount(new List<string>(), true);
        }
        else
        {
            await acme.NewAccount(email, true);
        }

        // An existing row that held an unusable key is overwritten, so the new account replaces
        // the old one.
        if (row is null)
        {
            db.SystemSetting.Add(new SystemSetting { Name = name, Value = protector.Protect(key.ToPem()) });
        }
        else
        {
            row.Value = protector.Protect(key.ToPem());
        }

        // This is saved only after registration succeeded, so a failed registration leaves the
        // stored value untouched.
        await db.SaveChangesAsync(ct);
        log("ACME-Konto angelegt" + (staging ? " (Testumgebung)" : ""));
        return acme;
    }
}
