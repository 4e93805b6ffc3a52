/*
 * Runs the certificate worker against a local ACME test server and checks issuance, renewal and a
 * failed order in one pass. The static constructor points the ACME client library at that server
 * before any order is placed. The test issues one certificate directly and stores it as the
 * active, due row next to two pending rows, then lets CertificateWorker run until all three rows
 * have a finished attempt. ServeAsync answers the HTTP-01 challenges from the Challenges map of
 * the same store the issuer and worker were built with.
 */
using System.Collections.Concurrent;
using Certes;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ixvotix.Tests;

// Certificates from the pebble ACME server of .ci/services; it fetches the HTTP-01 answers of every name
// from 127.0.0.1:5002, where the test answers from CertificateStore.Challenges (not for broken.ixvotix.test).
public class AcmeTests
{
    static AcmeTests()
    {
        // Setting these static Certes values sends every order to the local directory and trusts
        // its certificate; the state folder comes from IXVOTIX_STATE, else /tmp/ixvotix-ci.
        WellKnownServers.LetsEncryptV2 = new Uri("https://127.0.0.1:14000/dir");
        WellKnownServers.TrustedCertificate = (Environment.GetEnvironmentVariable("IXVOTIX_STATE") ?? "/tmp/ixvotix-ci") + "/pebble/cert.pem";
    }

    [Fact]
    public async Task WorkerIssuesRenewsAndKeepsTheServersError()
    {
        var contexts = await EngineConnectionTests.ContextsAsync(IxvotixDatabaseProvider.MySql);
        var protection = new EphemeralDataProtectionProvider();
        var store = new CertificateStore(new ConfigurationBuilder().Build());
        var issuer = new AcmeIssuer(contexts, protection, store);
        await using var answers = await ServeAsync(store.Challenges);

        // This direct order for renew.ixvotix.test supplies the certificate the worker is later to
        // replace.
        var old = await issuer.IssueAsync(["renew.ixvotix.test"], "admin@example.org", false, null, _ => { }, default);
        // Pebble offers no renewal information: renewal after two thirds of the lifetime.
        Assert.Equal(old.Certificate.NotAfter.ToUniversalTime() - (old.Certificate.NotAfter - old.Certificate.NotBefore) / 3, old.RenewAfter);
        await using (var db = await contexts.CreateDbContextAsync())
        {
            // This row holds the old certificate in protected form, is marked active, and gets
            // from Row a RenewAfter an hour in the past, so it is due at once.
            var served = Row("renew.ixvotix.test", "Valid", CertificateService.Protect(protection, old.Pfx), old.Certificate.Thumbprint);
            served.IsActive = true;
            db.Certificate.Add(served);
            // The two pending rows have no certificate; broken.ixvotix.test is the name the
            // challenge server refuses.
            db.Certificate.Add(Row("new.ixvotix.test", "Pending", null, null));
            db.Certificate.Add(Row("broken.ixvotix.test", "Pending", null, null));
            await db.SaveChangesAsync();
            // Activate makes the old certificate the one the store serves, so a later change of
            // store.Active shows that the worker swapped it.
            store.Activate(served.Id, old.Pfx);
        }

        var worker = new CertificateWorker(contexts, protection, store, issuer, NullLogger<CertificateWorker>.Instance);
        await worker.StartAsync(default);
        List<Certificate> rows = [];
        // Polls once a second for up to 120 s, until three rows have an attempt time and a log
        // other than the in-progress text Läuft …, that is, until every order has finished.
        for (var i = 0; i < 120 && rows.Count(x => x.LastAttempt != null && x.Log != "Läuft …") < 3; i++)
        {
            await Task.Delay(1000);
            await using var db = await contexts.CreateDbContextAsync();
            rows = await db.Certificate.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
        }
        await worker.StopAsync(default);

        // Rows are ordered by id, so indexes 0, 1 and 2 are the renew, new and broken rows in
        // insert order.
        Assert.NotEqual(old.Certificate.Thumbprint, rows[0].Thumbprint);
        Assert.Contains("Ersatzbestellung", rows[0].Log);
        Assert.Equal(rows[0].Thumbprint, store.Active!.Thumbprint);
        Assert.Equal(["Valid", "Valid", "Failed"], rows.Select(x => x.Status));
        Assert.Contains("ACME-Konto verwendet", rows[1].Log);
        // Single throws unless the stored PFX unpacks to exactly one chain certificate.
        Assert.NotNull(CertificateStore.Load(CertificateService.Unprotect(protection, rows[1].Pfx), null).chain.Single());
        // The failed order keeps the server's 404 in its status message and stores no PFX.
        Assert.Contains("404", rows[2].StatusMessage);
        Assert.Null(rows[2].Pfx);
    }

    /// <summary>
    /// RenewAfter is set only when a PFX is given, and then to an hour back, so rows with a
    /// certificate are due for renewal immediately.
    /// </summary>
    private static Certificate Row(string domains, string status, byte[]? pfx, string? thumbprint) => new()
    {
        Domains = domains, Provider = Certificate.LetsEncrypt, Status = status, Pfx = pfx, Thumbprint = thumbprint,
        AutoRenew = true, RenewAfter = pfx is null ? null : DateTime.UtcNow.AddHours(-1), CreationDate = DateTime.UtcNow,
    };

    private static async Task<WebApplication> ServeAsync(ConcurrentDictionary<string, string> challenges)
    {
        // Empty: the web app's appsettings.json in the test output would bind its own endpoints.
        var builder = WebApplication.CreateEmptyBuilder(new());
        builder.WebHost.UseKestrelCore().UseUrls("http://127.0.0.1:5002");
        builder.Services.AddRoutingCore();
        var app = builder.Build();
        // A token found in the map is answered with its text; a missing token, or any request
        // whose Host is broken.ixvotix.test, gets 404, and that is what makes that order fail.
        app.MapGet("/.well-known/acme-challenge/{token}", (string token, HttpRequest request) =>
            request.Host.Host != "broken.ixvotix.test" && challenges.TryGetValue(token, out var answer) ? Results.Text(answer) : Results.NotFound());
        await app.StartAsync();
        // The caller's await using stops and disposes the app when the test ends.
        return app;
    }
}
