/*
 * Maps a configured provider name to a database enum value and back to a display name, and applies
 * the matching EF Core provider to an options builder. The value read under ProviderKey goes
 * through Parse, and the result feeds UseIxvotix. FromProviderName recovers the enum from an EF
 * Core provider assembly name.
 */
using Microsoft.EntityFrameworkCore;
using MySql.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Ixvotix.Data;

public static class IxvotixDatabase
{
    public const string ProviderKey = "Database:Provider";

    /// <summary>
    /// Trimming and lowercasing make " Postgres " yield PostgreSql, and whitespace-only input falls
    /// back to MySql. Unknown names throw.
    /// </summary>
    public static IxvotixDatabaseProvider Parse(string? name)
    {
        return name?.Trim().ToLowerInvariant() switch
        {
            "mysql" or "" or null => IxvotixDatabaseProvider.MySql,
            "postgresql" or "postgres" => IxvotixDatabaseProvider.PostgreSql,
            "sqlserver" or "mssql" => IxvotixDatabaseProvider.SqlServer,
            _ => throw new ArgumentException("Database:Provider muss MySQL, PostgreSQL oder SqlServer sein.")
        };
    }

    /// <summary>
    /// Lowercasing these names gives spellings that Parse accepts, so Parse(Name(p)) returns p.
    /// </summary>
    public static string Name(IxvotixDatabaseProvider provider)
    {
        return provider switch
        {
            IxvotixDatabaseProvider.PostgreSql => "PostgreSQL",
            IxvotixDatabaseProvider.SqlServer => "SqlServer",
            _ => "MySQL"
        };
    }

    /// <summary>
    /// MySQL is the default arm and is the only one that rewrites the connection string and adds an
    /// interceptor.
    /// </summary>
    public static DbContextOptionsBuilder UseIxvotix(this DbContextOptionsBuilder options, IxvotixDatabaseProvider provider, string connectionString)
    {
        return provider switch
        {
            IxvotixDatabaseProvider.PostgreSql => options.UseNpgsql(connectionString),
            IxvotixDatabaseProvider.SqlServer => options.UseSqlServer(connectionString),
            // char(36) columns (tokens, keys) are strings in the model, not Guids
            _ => options.UseMySQL(new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connectionString) { OldGuids = true }.ConnectionString)
                .AddInterceptors(MariaDbDelete.Instance)
        };
    }

    /// <summary>
    /// Any name not listed, whatever its provider, maps to MySql.
    /// </summary>
    public static IxvotixDatabaseProvider FromProviderName(string providerName)
    {
        return providerName switch
        {
            "Npgsql.EntityFrameworkCore.PostgreSQL" => IxvotixDatabaseProvider.PostgreSql,
            "Microsoft.EntityFrameworkCore.SqlServer" => IxvotixDatabaseProvider.SqlServer,
            _ => IxvotixDatabaseProvider.MySql
        };
    }
}
