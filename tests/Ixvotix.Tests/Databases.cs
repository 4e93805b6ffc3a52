using System.Data.Common;
using Ixvotix.Data;
using MySql.Data.MySqlClient;
using Npgsql;

namespace Ixvotix.Tests;

// The two servers .ci/services starts on 127.0.0.1.
public static class Databases
{
    public static readonly IxvotixDatabaseProvider[] Served = [IxvotixDatabaseProvider.MySql, IxvotixDatabaseProvider.PostgreSql];

    public static string ConnectionString(IxvotixDatabaseProvider provider, string database = "ixvotix_test") => provider switch
    {
        IxvotixDatabaseProvider.PostgreSql => $"Host=127.0.0.1;Port=5432;Database={database};Username=ixvotix;Password=ixvotix",
        _ => $"Server=127.0.0.1;Port=3306;Database={database};User=ixvotix;Password=ixvotix;AllowUserVariables=true"
    };

    public static async Task<DbConnection> OpenAsync(IxvotixDatabaseProvider provider, string database = "ixvotix_test")
    {
        // Every provider but PostgreSQL uses MySQL.
        DbConnection connection = provider == IxvotixDatabaseProvider.PostgreSql
            ? new NpgsqlConnection(ConnectionString(provider, database))
            : new MySqlConnection(ConnectionString(provider, database));
        await connection.OpenAsync();
        return connection;
    }
}

// A fresh, empty database of its own for each test that changes a schema, so
// that tests (and parallel runs) never meet in one database.
public static class FreshDatabase
{
    public static async Task<string> CreateAsync(IxvotixDatabaseProvider provider)
    {
        // The prefix and 12 lower-case hex digits give a short unique name that needs no quoting
        // on either server.
        var name = "ixvotix_t" + Guid.NewGuid().ToString("N")[..12];
        // CREATE DATABASE needs a connection to a database that already exists.
        await using var connection = await Databases.OpenAsync(provider, provider == IxvotixDatabaseProvider.PostgreSql ? "postgres" : "ixvotix_test");
        await using var command = connection.CreateCommand();
        command.CommandText = provider == IxvotixDatabaseProvider.PostgreSql
            ? $"CREATE DATABASE {name}"
            : $"CREATE DATABASE {name} CHARACTER SET utf8mb4";
        await command.ExecuteNonQueryAsync();
        return Databases.ConnectionString(provider, name);
    }
}
