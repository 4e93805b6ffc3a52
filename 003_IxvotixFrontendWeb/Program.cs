using Ixvotix.Data;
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

var app = builder.Build();

app.Run();
