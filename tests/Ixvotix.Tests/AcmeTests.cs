using System.Collections.Concurrent;
using Certes;
using Ixvotix.Data;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Ixvotix.Tests;

// Certificates from the pebble ACME server of .ci/services; it fetches the HTTP-01 answers of every name from 127.0.0.1:5002.
public class AcmeTests
{
    static AcmeTests()
    {
        WellKnownServers.LetsEncryptV2 = new Uri("https://127.0.0.1:14000/dir");
        WellKnownServers.TrustedCertificate = (Environment.GetEnvironmentVariable("IXVOTIX_STATE") ?? "/tmp/ixvotix-ci") + "/pebble/cert.pem";
    }

    [Fact]
    public async Task IssuesAndRenewsWithTheStoredAccount()
    {
        var (issuer, store) = await IssuerAsync();
        await using var answers = await ServeAsync(store.Challenges);
        var log = new List<string>();

        var first = await issuer.IssueAsync(["acme.ixvotix.test"], "admin@example.org", false, null, log.Add, default);
        Assert.Equal("CN=acme.ixvotix.test", first.Certificate.Subject);
        Assert.NotEmpty(CertificateStore.Load(first.Pfx, null).chain);
        // Pebble offers no renewal information: renewal after two thirds of the lifetime.
        Assert.Equal(first.Certificate.NotAfter.ToUniversalTime() - (first.Certificate.NotAfter - first.Certificate.NotBefore) / 3, first.RenewAfter);

        var renewed = await issuer.IssueAsync(["acme.ixvotix.test"], "admin@example.org", false, AcmeIssuer.CertificateId(first.Certificate), log.Add, default);
        Assert.Contains("ACME-Konto verwendet", log);
        Assert.NotEqual(first.Certificate.SerialNumber, renewed.Certificate.SerialNumber);
    }

    [Fact]
    public async Task FailedChallengeCarriesTheServersError()
    {
        var (issuer, store) = await IssuerAsync();
        await using var answers = await ServeAsync(new ConcurrentDictionary<string, string>());

        var error = await Assert.ThrowsAsync<AcmeException>(() => issuer.IssueAsync(["acme.ixvotix.test"], "", false, null, _ => { }, default));
        Assert.Contains("404", error.Message);
        Assert.Empty(store.Challenges);
    }

    private static async Task<(AcmeIssuer, CertificateStore)> IssuerAsync()
    {
        var cs = await FreshDatabase.CreateAsync(IxvotixDatabaseProvider.MySql);
        await SchemaGuard.ValidateAsync(IxvotixDatabaseProvider.MySql, cs, initialize: true);
        var options = new DbContextOptionsBuilder<IxvotixDbContext>();
        options.UseIxvotix(IxvotixDatabaseProvider.MySql, cs);
        var contexts = new PooledDbContextFactory<IxvotixDbContext>(options.Options);
        var store = new CertificateStore(new ConfigurationBuilder().Build());
        return (new AcmeIssuer(contexts, new EphemeralDataProtectionProvider(), store), store);
    }

    private static async Task<WebApplication> ServeAsync(ConcurrentDictionary<string, string> challenges)
    {
        var app = WebApplication.Create();
        app.Urls.Add("http://127.0.0.1:5002");
        app.MapGet("/.well-known/acme-challenge/{token}", (string token) => challenges.TryGetValue(token, out var answer) ? Results.Text(answer) : Results.NotFound());
        await app.StartAsync();
        return app;
    }
}
