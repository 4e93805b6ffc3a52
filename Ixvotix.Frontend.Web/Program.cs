/*
 * Runs the web front end, or runs a one-off command and exits. An "ai-evaluate" argument hands the
 * rest of the arguments to the evaluation command. Otherwise the database schema is migrated,
 * initialized or checked, and the db-init and db-migrate verbs stop right after that. A normal
 * start registers the services, the cookie and bearer sign-in, per-address rate limits and the
 * ACME settings. It then loads the active certificate before serving, starts the host and tells
 * the certificate store which ports it listens on.
 */
using System.Threading.RateLimiting;
using Certes;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared;
using Ixvotix.Frontend.Shared.Services;
using Ixvotix.Frontend.Web.Components;
using Ixvotix.Frontend.Web.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

// The remaining arguments after the verb go to the command, and its result becomes the process
// exit code.
if (args is ["ai-evaluate", .. var evaluate])
{
    Environment.ExitCode = await AiEvaluation.CommandAsync(evaluate);
    return;
}

var builder = WebApplication.CreateBuilder(args);

// The provider and connection string are needed before anything else, because the schema check
// below runs ahead of service registration.
var provider = IxvotixDatabase.Parse(builder.Configuration[IxvotixDatabase.ProviderKey]);
var connectionString = builder.Configuration.GetConnectionString("Ixvotix")
    ?? throw new InvalidOperationException("ConnectionStrings:Ixvotix fehlt.");
var verb = args.FirstOrDefault(arg => arg is "db-init" or "db-migrate");
try
{
    // Without a verb the schema is still validated on every start, just without initializing it.
    if (verb == "db-migrate") await SchemaGuard.MigrateAsync(provider, connectionString);
    else await SchemaGuard.ValidateAsync(provider, connectionString, initialize: verb == "db-init");
}
catch (InvalidOperationException error)
{
    // A schema problem ends the process with exit code 1 and only its message, not a stack trace.
    Console.Error.WriteLine(error.Message);
    Environment.ExitCode = 1;
    return;
}
// The database verbs are one-shot maintenance runs and never start the web host.
if (verb is not null) return;
builder.Services.AddDbContextFactory<IxvotixDbContext>(options => options.UseIxvotix(provider, connectionString));

var services = builder.Services;
services.AddSingleton(TimeProvider.System);
services.AddSingleton<IPasswordHasher<User>, PasswordHasher<User>>();
services.AddSingleton<LoginGuard>();
services.AddSingleton<FirstSetupAccess>();
services.AddSingleton<AiServerPool>();
services.AddSingleton<SemanticText>();
services.AddSingleton<ClapText>();
services.AddSingleton<SemanticIndex>();
services.AddSingleton<SearchCoordinatorSignal>();
services.AddHostedService<SearchBackground>();
services.AddSingleton<AiSearchService>();
services.AddSingleton<AiSearchQueue>();
services.AddSingleton<AiEvaluationRunner>();
services.AddHostedService<SearchCoordinator>();
services.AddSingleton<AcmeIssuer>();
services.AddSingleton<CertificateWorker>();
// The hosted service resolves the same singleton, so services that inject CertificateWorker queue
// work on the instance that is actually running.
services.AddHostedService(host => host.GetRequiredService<CertificateWorker>());
services.AddScoped<TenantWorkspaceService>();
services.AddScoped<IxvotixQueries>();
services.AddScoped<AdminService>();
services.AddScoped<AccountService>();
services.AddScoped<TwoFactorService>();
services.AddScoped<EngineService>();
services.AddScoped<EngineConnection>();
services.AddScoped<IxvotixSetup>();
services.AddScoped<MediaItemFiles>();
services.AddScoped<SearchAdminService>();
services.AddScoped<CertificateService>();
services.AddScoped<IIxvotixClient, WebIxvotixClient>();
services.AddScoped<Appearance>();
services.AddScoped<WorkspaceNavigation>();

services.AddDataProtection();
// Data protection keys are kept in the database through DatabaseKeyRepository rather than in the
// default key store.
services.AddOptions<KeyManagementOptions>().Configure<IDbContextFactory<IxvotixDbContext>>(
    (options, contexts) => options.XmlRepository = new DatabaseKeyRepository(contexts));

services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/login";
        options.ExpireTimeSpan = SessionEndpoints.SessionLifetime;
        options.Events.OnValidatePrincipal = SessionEndpoints.ValidateCookieAsync;
    })
    .AddBearerToken(SessionEndpoints.MobileScheme, options =>
    {
        options.BearerTokenExpiration = SessionEndpoints.SessionLifetime;
        options.RefreshTokenExpiration = SessionEndpoints.RefreshLifetime;
    });
services.AddAuthorization();
services.AddCascadingAuthenticationState();

services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // The login page names a refused sign-in "rate".
    options.OnRejected = (context, _) =>
    {
        // Only sign-in posts get a redirect, to the login page with error=rate. Other limited
        // routes answer with the bare 429 status.
        if (context.HttpContext.Request.Path.StartsWithSegments("/session/login"))
            context.HttpContext.Response.Redirect($"{context.HttpContext.Request.PathBase}/login?error=rate");
        return ValueTask.CompletedTask;
    };
    // Each policy allows its count of requests per client IP address in a fixed one-minute window.
    // Connections without a remote address share the empty-string partition.
    foreach (var (policy, permits) in new[] { (SessionEndpoints.LoginLimit, 20), (SessionEndpoints.StorageTestLimit, 10), (SessionEndpoints.MediaItemLimit, 600) })
        options.AddPolicy(policy, context => RateLimitPartition.GetFixedWindowLimiter(
            context.Connection.RemoteIpAddress?.ToString() ?? "",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = TimeSpan.FromMinutes(1) }));
});

services.AddRazorComponents().AddInteractiveServerComponents();
services.AddOpenApi();

// An empty or missing setting leaves the built-in ACME directory addresses unchanged.
if (builder.Configuration["Acme:Directory"] is { Length: > 0 } directory) WellKnownServers.LetsEncryptV2 = new(directory);
if (builder.Configuration["Acme:StagingDirectory"] is { Length: > 0 } staging) WellKnownServers.LetsEncryptStagingV2 = new(staging);
WellKnownServers.TrustedCertificate = builder.Configuration["Acme:TrustedCertificate"];

var certificates = new CertificateStore(builder.Configuration);
services.AddSingleton(certificates);
// HTTPS handshakes take their certificate from the store, so a certificate activated later applies
// without a restart.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(certificates.Configure));

var app = builder.Build();

// The active certificate has to be loaded before the first HTTPS connection can arrive.
await certificates.LoadActiveAsync(app.Services, app.Logger);

app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.UseAntiforgery();

app.MapStaticAssets();
// The route answers both the tokens of running ACME orders and the probe tokens of the domain
// check, in that order, with the plain-text answer.
app.MapGet("/.well-known/acme-challenge/{token}", (string token, CertificateStore store) =>
    store.Challenges.TryGetValue(token, out var answer) || store.Probes.TryGetValue(token, out answer) ? Results.Text(answer, "text/plain") : Results.NotFound());
app.MapIxvotixSessions();
app.MapIxvotixHealth();
app.MapIxvotixHelp();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Routes).Assembly);

await app.StartAsync();
// The ports are known only after start. Any address that is not https counts as the HTTP port.
foreach (var address in app.Urls.Select(url => new Uri(url)))
{
    if (address.Scheme == Uri.UriSchemeHttps) certificates.HttpsPort = address.Port;
    else certificates.HttpPort = address.Port;
}
await app.WaitForShutdownAsync();
