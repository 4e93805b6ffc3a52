using Ixvotix.Data;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

var provider = IxvotixDatabase.Parse(builder.Configuration[IxvotixDatabase.ProviderKey]);
var connectionString = builder.Configuration.GetConnectionString("Ixvotix")
    ?? throw new InvalidOperationException("ConnectionStrings:Ixvotix fehlt.");
builder.Services.AddDbContextFactory<IxvotixDbContext>(options => options.UseIxvotix(provider, connectionString));

var app = builder.Build();

app.Run();
