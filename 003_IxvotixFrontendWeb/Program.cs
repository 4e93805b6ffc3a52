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

var builder = WebApplication.CreateBuilder(args);

var provider = IxvotixDatabase.Parse(builder.Configuration[IxvotixDatabase.ProviderKey]);
var connectionString = builder.Configuration.GetConnectionString("Ixvotix")
    ?? throw new InvalidOperationException("ConnectionStrings:Ixvotix fehlt.");
var verb = args.FirstOrDefault(arg => arg is "db-init" or "db-migrate");
try
{
    if (verb == "db-migrate") await SchemaGuard.MigrateAsync(provider, connectionString);
    else await SchemaGuard.ValidateAsync(provider, connectionString, initialize: verb == "db-init");
}
catch (InvalidOperationException error)
{
    Console.Error.WriteLine(error.Message);
    Environment.ExitCode = 1;
    return;
}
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
services.AddScoped<Appearance>();
services.AddScoped<WorkspaceNavigation>();

services.AddDataProtection();
services.AddOptions<KeyManagementOptions>().Configure<IDbContextFactory<IxvotixDbContext>>(
    (options, contexts) => options.XmlRepository = new DatabaseKeyRepository(contexts));

services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.LoginPath = "/login");
services.AddAuthorization();
services.AddCascadingAuthenticationState();

services.AddAntiforgery();
services.AddRazorComponents().AddInteractiveServerComponents();
services.AddOpenApi();

var app = builder.Build();

app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapIxvotixHelp();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Routes).Assembly);

app.Run();
