using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Ixvotix.Data;
using Ixvotix.Frontend.Shared;

namespace Ixvotix.Frontend.Web.Services;

internal sealed class CertificateStore
{
    /// <summary>
    /// Certificate and context travel in one record, so a single reference swap replaces both and
    /// no reader sees one without the other.
    /// </summary>
    private volatile Served? served;
    private readonly Lazy<X509Certificate2> fallback;

    public ConcurrentDictionary<string, string> Challenges { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, string> Probes { get; } = new(StringComparer.Ordinal);

    public CertificateStore(IConfiguration configuration)
    {
        // Lazy defers the file and store lookup until a handshake finds nothing activated; an
        // exception from LoadFallback is cached and rethrown on every later access.
        fallback = new Lazy<X509Certificate2>(() => LoadFallback(configuration));
    }

    public X509Certificate2? Active => served?.Certificate;
    public long? ActiveId { get; private set; }
    public int? HttpPort { get; set; }
    public int? HttpsPort { get; set; }

    public X509Certificate2 Select()
    {
        return served?.Certificate ?? fallback.Value;
    }

    public void Configure(HttpsConnectionAdapterOptions https)
    {
        // Connection and requested host name are ignored, so every handshake gets the same
        // certificate.
        https.ServerCertificateSelector = (_, _) => Select();

        // A managed listener completes its handshake from the selected
        // certificate; SslStreamCertificateContext is what makes the presented
        // chain complete enough for a browser to validate. Left unset, it is
        // built per connection from the certificate's embedded authorities.
        https.OnAuthenticate = (_, ssl) =>
        {
            var context = Context;
            // With nothing activated, the selector's fallback is left in place.
            if (context is null) return;

            // Cleared so the context is the only certificate source left on the options.
            ssl.ServerCertificateSelectionCallback = null;
            ssl.ServerCertificate = null;
            ssl.ServerCertificateContext = context;
        };
    }

    public SslStreamCertificateContext? Context => served?.Context;

    public void Activate(long id, byte[] pfx)
    {
        var (certificate, extra) = Load(pfx, null);
        // With offline set, the chain is built from the bundled certificates and local stores
        // only, with no network fetch of missing authorities.
        served = new Served(certificate, SslStreamCertificateContext.Create(certificate, extra, true));
        ActiveId = id;
    }

    public void Deactivate()
    {
        served = null;
        ActiveId = null;
    }

    /// <summary>Loads a PKCS #12 container, keeping its chain certificates.</summary>
    public static (X509Certificate2 leaf, X509Certificate2Collection chain) Load(byte[] pfx, string? password)
    {
        // EphemeralKeySet keeps the imported keys out of the persisted Windows key store.
        var imported = X509CertificateLoader.LoadPkcs12Collection(
            pfx,
            password,
            OperatingSystem.IsWindows()
                ? X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet
                : X509KeyStorageFlags.DefaultKeySet);

        // The first certificate with a private key is taken as the leaf; LoadActiveAsync catches
        // the exception thrown when there is none.
        var leaf = imported.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new CryptographicException("Die Datei enthält keinen privaten Schlüssel.");

        var chain = new X509Certificate2Collection();
        // Identity rather than equality, so only the chosen leaf instance is left out.
        foreach (var certificate in imported)
            if (!ReferenceEquals(certificate, leaf)) chain.Add(certificate);

        // On Windows the key of a PKCS #12 import is bound to its CryptoAPI
        // container, which SslStreamCertificateContext cannot use; a second
        // import through PFX yields a key it can bind. Elsewhere the same key
        // stays exportable and the certificate can hand over as it is.
        if (OperatingSystem.IsWindows())
            leaf = X509CertificateLoader.LoadPkcs12(leaf.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);

        return (leaf, chain);
    }

    public async Task LoadActiveAsync(IServiceProvider services, ILogger logger)
    {
        var dbFactory = services.GetRequiredService<IDbContextFactory<IxvotixDbContext>>();
        await using var db = await dbFactory.CreateDbContextAsync();

        // Only the first active row with a PFX is used; without one, whatever is served stays.
        var active = await db.Certificate.Where(x => x.IsActive && x.Pfx != null).FirstOrDefaultAsync();
        if (active is null) return;

        try
        {
            Activate(active.Id, CertificateService.Unprotect(
                services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>(), active.Pfx!));
        }
        catch (CryptographicException ex)
        {
            // Only cryptographic failures are logged here; other exceptions reach the caller.
            logger.LogError(ex, "Ixvotix certificate {Id} cannot be loaded; the configured certificate is served.", active.Id);
        }
    }

    /// <summary>
    /// The certificate the host terminates with when none has been activated: the one
    /// configured for Kestrel, else the ASP.NET Core development certificate in the personal store.
    /// </summary>
    private static X509Certificate2 LoadFallback(IConfiguration configuration)
    {
        // Kestrel's own certificate settings first.
        foreach (var section in new[] { "Kestrel:Endpoints:Https:Certificate", "Kestrel:Certificates:Default" })
        {
            var path = configuration[$"{section}:Path"];
            // A missing or nonexistent path falls through to the next section.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;

            var key = configuration[$"{section}:KeyPath"];
            // A KeyPath marks a PEM pair; without one the path is read as PKCS #12 with the
            // optional password.
            if (!string.IsNullOrEmpty(key))
                return Reimport(X509Certificate2.CreateFromPemFile(path, key));

            return X509CertificateLoader.LoadPkcs12FromFile(path, configuration[$"{section}:Password"], X509KeyStorageFlags.Exportable);
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        // Among unexpired certificates with a key and this extension, the latest-expiring wins;
        // with none, null is returned.
        return store.Certificates
            .Where(certificate => certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now
                && certificate.Extensions.Any(extension => extension.Oid?.Value == "1.3.6.1.4.1.311.84.1.1"))
            .OrderByDescending(certificate => certificate.NotAfter)
            .FirstOrDefault()!;
    }

    private static X509Certificate2 Reimport(X509Certificate2 certificate)
    {
        return OperatingSystem.IsWindows()
            // On Windows the key of a PKCS #12 import is bound to its CryptoAPI
            // container, which SslStreamCertificateContext cannot use.
            ? X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable)
            : certificate;
    }

    private sealed record Served(X509Certificate2 Certificate, SslStreamCertificateContext Context);
}
