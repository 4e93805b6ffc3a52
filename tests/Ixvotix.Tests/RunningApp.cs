/*
 * Runs the built web app as a child process for end-to-end tests. StartAsync first creates an
 * empty database, runs the app's db-init verb against it and requires a zero exit code, then
 * starts the app on two OS-chosen loopback ports. It polls /health until the app answers at all.
 * Settings reach the app only through environment variables, so each instance gets its own
 * database provider, connection string and endpoints. Helpers build HTTPS clients, open EF
 * contexts on the same database and seed users; disposal kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Ixvotix.Tests;

// The web app as it runs: its built Ixvotix.Frontend.Web.dll, started on free 127.0.0.1 ports
// (HTTP and HTTPS) against a fresh database that the app's own db-init verb has set up.
public sealed class RunningApp : IAsyncDisposable
{
    /// <summary>
    /// Maps the test's output folder to the web project's output folder by swapping the path
    /// segment, keeping the configuration and framework tail after it.
    /// </summary>
    private static readonly string Bin = AppContext.BaseDirectory.Replace("tests/Ixvotix.Tests", "Ixvotix.Frontend.Web");
    private readonly Process process;
    private readonly StringBuilder output;

    private RunningApp(IxvotixDatabaseProvider provider, string connectionString, Process process, StringBuilder output, int http, int https)
    {
        (Provider, ConnectionString, this.process, this.output) = (provider, connectionString, process, output);
        Http = new($"http://127.0.0.1:{http}");
        Https = new($"https://127.0.0.1:{https}");
    }

    public IxvotixDatabaseProvider Provider { get; }
    public string ConnectionString { get; }
    public Uri Http { get; }
    public Uri Https { get; }
    /// <summary>
    /// Locked because the output and error handlers append from their own threads while a test may
    /// read.
    /// </summary>
    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Starts the app; settings are extra configuration as environment variables (e.g. "Acme__Directory=…").</summary>
    public static async Task<RunningApp> StartAsync(IxvotixDatabaseProvider provider = IxvotixDatabaseProvider.MySql, params string[] settings)
    {
        var connectionString = await FreshDatabase.CreateAsync(provider);
        // db-init runs as a separate process and must exit before the app is started on the same
        // database.
        var (init, initOutput) = Run(provider, connectionString, settings, "db-init");
        using (init)
        {
            await init.WaitForExitAsync();
            if (init.ExitCode != 0) throw new InvalidOperationException("db-init: " + initOutput);
        }

        // Binding port 0 lets the OS pick each port; the listeners are closed again before the app
        // binds them.
        var (http, https) = (FreePort(), FreePort());
        // The environment-variable names with double underscores become the
        // Kestrel:Endpoints:Http:Url and Https:Url configuration keys inside the app.
        var (process, output) = Run(provider, connectionString,
            [.. settings, $"Kestrel__Endpoints__Http__Url=http://127.0.0.1:{http}", $"Kestrel__Endpoints__Https__Url=https://127.0.0.1:{https}"]);
        var app = new RunningApp(provider, connectionString, process, output, http, https);
        using var probe = new HttpClient();
        // Polls every 200 ms. Any HTTP response counts as started, even 503 from an app without an
        // engine; only a failed connection keeps the loop going.
        for (var started = Stopwatch.StartNew(); ; await Task.Delay(200))
        {
            // If the process died or 60 seconds passed, the process is cleaned up first and its
            // captured output goes into the exception.
            if (process.HasExited || started.Elapsed > TimeSpan.FromSeconds(60))
            {
                await app.DisposeAsync();
                throw new InvalidOperationException("The app did not start: " + app.Output);
            }
            try { await probe.GetAsync(new Uri(app.Http, "/health")); return app; }
            catch (HttpRequestException) { }
        }
    }

    /// <summary>A client of the HTTPS endpoint (the development certificate is accepted) that keeps cookies and does not follow redirects.</summary>
    public HttpClient Client() => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        AllowAutoRedirect = false
    }) { BaseAddress = Https };

    /// <summary>A client signed in over the mobile API: it sends the access token the login gave.</summary>
    public async Task<HttpClient> SignedInClientAsync(string username, string password)
    {
        var client = Client();
        var login = await (await client.PostAsJsonAsync("/api/mobile/login", new { username, password }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        // Uses the login's access token directly, with no refresh step.
        client.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("accessToken").GetString());
        return client;
    }

    /// <summary>
    /// Each call returns a new context on the app's database; the caller disposes it.
    /// </summary>
    public IxvotixDbContext Database()
    {
        var options = new DbContextOptionsBuilder<IxvotixDbContext>();
        options.UseIxvotix(Provider, ConnectionString);
        return new(options.Options);
    }

    /// <summary>Adds a user with the given password who administers a tenant of its own; returns the tenant's id.</summary>
    public async Task<long> AddUserAsync(string username, string password)
    {
        await using var db = Database();
        // Email is left empty and the security stamp is a fresh GUID, so each added user has its
        // own stamp.
        var user = new User { Username = username, Firstname = username, Lastname = username, Email = "", SecurityStamp = Guid.NewGuid().ToString() };
        user.Password = new PasswordHasher<User>().HashPassword(user, password);
        // The tenant, its owner, its config and the admin role are linked through navigations, so
        // the single SaveChangesAsync below inserts all of them together.
        var tenant = new Tenant { OwnerNavigation = user, Name = username, CreationDate = DateTime.UtcNow, Config = new Config() };
        tenant.TenantRole.Add(new TenantRole { IdUserNavigation = user, Role = TenantRole.TenantAdmin, CreationDate = DateTime.UtcNow });
        db.Tenant.Add(tenant);
        await db.SaveChangesAsync();
        // The id is read after saving, once the database has assigned it.
        return tenant.Id;
    }

    public async ValueTask DisposeAsync()
    {
        // Only kills if still running, then waits either way so the process has ended before
        // disposal completes.
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        process.Dispose();
    }

    private static (Process, StringBuilder) Run(IxvotixDatabaseProvider provider, string connectionString, string[] settings, params string[] args)
    {
        // As `dotnet run --project Ixvotix.Frontend.Web` does: in the project folder, in Development.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(Bin, "Ixvotix.Frontend.Web.dll"), .. args])
        {
            WorkingDirectory = Path.Combine(Bin, "../../.."),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        start.Environment["Database__Provider"] = IxvotixDatabase.Name(provider);
        start.Environment["ConnectionStrings__Ixvotix"] = connectionString;
        // Splits at the first '=' only, so the value may itself contain '='. For example
        // "Acme__Directory=/tmp/a" sets Acme__Directory to "/tmp/a". A setting with no '=' makes
        // the range start at -1 and throws.
        foreach (var setting in settings) start.Environment[setting[..setting.IndexOf('=')]] = setting[(setting.IndexOf('=') + 1)..];
        var output = new StringBuilder();
        var process = Process.Start(start)!;
        // Data is null once a stream ends; AppendLine then adds just a newline.
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        // Asynchronous reading must start after Process.Start and after the handlers are attached,
        // or early lines are lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return (process, output);
    }

    internal static int FreePort()
    {
        // Port 0 asks the OS for any free loopback port; the listener is disposed on return, which
        // frees the port for the app.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
