/*
 * Tests for SchemaGuard and the EF model against fresh MySQL and PostgreSQL databases.
 * InitializedAsync builds a database the way db-init does, through ValidateAsync with initialize
 * set, and can then apply one raw SQL statement per provider to damage the schema. Validation must
 * fail on an empty or altered schema and pass after initialization or migration. A round trip
 * checks that tenants, configs and media items read back with their values, byte arrays and UTC
 * timestamps intact.
 */
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Npgsql;

namespace Ixvotix.Tests;

public class SchemaTests
{
    // A fresh database after db-init, then changed by the provider's statement, if one is given.
    private static async Task<string> InitializedAsync(IxvotixDatabaseProvider provider, string? postgreSql = null, string? mySql = null)
    {
        var connectionString = await FreshDatabase.CreateAsync(provider);
        await SchemaGuard.ValidateAsync(provider, connectionString, initialize: true);
        // Picks the statement for the provider under test; if that one is null the database is
        // returned untouched.
        if ((provider == IxvotixDatabaseProvider.PostgreSql ? postgreSql : mySql) is not { } sql) return connectionString;
        // A raw ADO.NET connection runs the schema change outside EF, so the model cannot hide or
        // repair it.
        await using System.Data.Common.DbConnection connection = provider == IxvotixDatabaseProvider.PostgreSql
            ? new NpgsqlConnection(connectionString) : new MySqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
        return connectionString;
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task EmptyDatabaseNeedsDbInitThenValidates(IxvotixDatabaseProvider provider)
    {
        var connectionString = await FreshDatabase.CreateAsync(provider);
        // An empty database is rejected, and the message points the operator to db-init.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SchemaGuard.ValidateAsync(provider, connectionString));
        Assert.Contains("db-init", error.Message);

        await SchemaGuard.ValidateAsync(provider, connectionString, initialize: true);
        await SchemaGuard.ValidateAsync(provider, connectionString);
    }

    private static IxvotixDbContext Context(IxvotixDatabaseProvider provider, string connectionString)
    {
        var options = new DbContextOptionsBuilder<IxvotixDbContext>();
        options.UseIxvotix(provider, connectionString);
        return new IxvotixDbContext(options.Options);
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task EfModelMatchesTheSchemaFiles(IxvotixDatabaseProvider provider)
    {
        var connectionString = await FreshDatabase.CreateAsync(provider);
        // EnsureCreated builds the schema from the EF model alone; MigrateAsync must then accept
        // that schema without throwing, which ties the model to the schema files.
        await using (var db = Context(provider, connectionString))
            await db.Database.EnsureCreatedAsync();
        await SchemaGuard.MigrateAsync(provider, connectionString);
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task DbMigrateAddsTheMigrationTables(IxvotixDatabaseProvider provider)
    {
        // PostgreSQL needs quoted identifiers to keep the mixed-case table names, while MySQL
        // takes them bare.
        var connectionString = await InitializedAsync(provider,
            "DROP TABLE \"SchemaVersion\", \"CoordinatorNode\", \"AiSearchJob\"", "DROP TABLE SchemaVersion, CoordinatorNode, AiSearchJob");
        // With the three tables gone, validation fails until MigrateAsync recreates them.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SchemaGuard.ValidateAsync(provider, connectionString));

        await SchemaGuard.MigrateAsync(provider, connectionString);
        await SchemaGuard.ValidateAsync(provider, connectionString);
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task ChangedColumnIsReported(IxvotixDatabaseProvider provider)
    {
        // MySQL's MODIFY restates the whole column definition, so NOT NULL is repeated there to
        // change only the length.
        var connectionString = await InitializedAsync(provider,
            "ALTER TABLE \"MediaItem\" ALTER COLUMN \"Name\" TYPE varchar(100)", "ALTER TABLE MediaItem MODIFY Name varchar(100) NOT NULL");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SchemaGuard.ValidateAsync(provider, connectionString));
        // The error names the table whose column differs.
        Assert.Contains("MediaItem", error.Message);
    }

    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task TenantAndMediaItemRoundTrip(IxvotixDatabaseProvider provider)
    {
        var connectionString = await InitializedAsync(provider);
        // A fixed UTC instant, so both the value and its Kind can be compared after reading back.
        var created = new DateTime(2026, 11, 22, 8, 30, 0, DateTimeKind.Utc);
        await using (var db = Context(provider, connectionString))
        {
            var tenant = new Tenant { Name = "Familie", CreationDate = created, Config = new Config { TimeZone = "Europe/Berlin" } };
            tenant.MediaItem.Add(new MediaItem { Name = "a.jpg", RelativeLocation = "2026/a.jpg", CreationDate = created, ContentHash = [1, 2, 3] });
            db.Tenant.Add(tenant);
            await db.SaveChangesAsync();
        }

        // A second context, so the values come from the database and not from the first context's
        // tracked entities.
        await using (var db = Context(provider, connectionString))
        {
            // SingleAsync holds because the fresh database contains only the one media item added
            // above.
            var item = await db.MediaItem.Include(x => x.IdTenantNavigation).ThenInclude(x => x!.Config).SingleAsync();
            // MediaType was never set above; the test expects "Image" after the round trip.
            Assert.Equal(("Familie", "Europe/Berlin", "2026/a.jpg", "Image"),
                (item.IdTenantNavigation.Name, item.IdTenantNavigation.Config!.TimeZone, item.RelativeLocation, item.MediaType));
            Assert.Equal([1, 2, 3], item.ContentHash!);
            Assert.Equal(created, item.IdTenantNavigation.CreationDate);
            // Checks that reading back yields a UTC DateTime, not merely the same ticks.
            Assert.Equal(DateTimeKind.Utc, item.IdTenantNavigation.CreationDate.Kind);
        }
    }
}
