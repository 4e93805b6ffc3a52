/*
 * Checks uploading, activating, listing and downloading a certificate through CertificateService
 * on both database engines. The test makes a self-signed P-256 certificate for fotos.example.org,
 * uploads its PEM together with the private key, and follows it into the CertificateStore that the
 * service shares with the worker and issuer. A non-admin upload and an upload with replaced data
 * are refused first.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ixvotix.Data;
using Ixvotix.Frontend.Web.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

/// <summary>
/// Shares the Accounts collection with AccountTests because Site clears the same role cache.
/// </summary>
[Collection("Accounts")]
public class CertificateTests
{
    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task UploadedPemIsActivatedAndDownloaded(IxvotixDatabaseProvider provider)
    {
        var site = await Site.CreateAsync(provider);
        await site.UserAsync("chef", admin: true);
        await site.UserAsync("dora");
        var store = new CertificateStore(new ConfigurationBuilder().Build());
        // The worker and issuer are built because CertificateService takes them in its
        // constructor.
        var worker = new CertificateWorker(site.Contexts, site.Protection, store, new AcmeIssuer(site.Contexts, site.Protection, store), NullLogger<CertificateWorker>.Instance);
        var certificates = new CertificateService(site.Contexts, site.Queries, site.Protection, store, worker);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=fotos.example.org", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("fotos.example.org");
        request.CertificateExtensions.Add(names.Build());
        // Validity starts a day back and ends in 90 days.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
        // The certificate PEM is sent Base64-encoded in Data, and the key as PEM text.
        var upload = new Ixvotix.Frontend.Shared.Services.CertificateUpload("fotos.pem",
            Convert.ToBase64String(Encoding.ASCII.GetBytes(made.ExportCertificatePem())), "", key.ExportPkcs8PrivateKeyPem());

        var chef = await site.SignInAsync("chef");
        Assert.Equal("Forbidden", (await certificates.UploadAsync(await site.SignInAsync("dora"), upload, default)).Code);
        // Replacing Data with four Base64 characters gives InvalidCertificate.
        Assert.Equal("InvalidCertificate", (await certificates.UploadAsync(chef, upload with { Data = "QUJD" }, default)).Code);
        var saved = await certificates.UploadAsync(chef, upload, default);
        Assert.Equal("Saved", saved.Code);
        // Activation swaps the store's active certificate, which is checked by thumbprint.
        Assert.Equal("Saved", (await certificates.ActivateAsync(chef, saved.Id, default)).Code);
        Assert.Equal(made.Thumbprint, store.Active!.Thumbprint);
        Assert.Equal(["fotos.example.org"], (await certificates.PageAsync(chef, default))!.Items.Single(x => x.IsActive).Domains);

        var download = await certificates.DownloadAsync(chef, saved.Id!.Value, default);
        // The downloaded PEM holds both the certificate and the key, so the same text is passed
        // for each, and the result has a private key.
        using var loaded = X509Certificate2.CreateFromPem(download!.Pem, download.Pem);
        Assert.Equal(made.Thumbprint, loaded.Thumbprint);
        Assert.True(loaded.HasPrivateKey);
    }
}
