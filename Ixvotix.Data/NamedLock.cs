/*
 * Takes and releases a named exclusive lock, choosing the SQL by provider. AcquireAsync polls on
 * PostgreSQL and lets SQL Server and MySQL/MariaDB wait on the server, then reports whether the
 * lock was obtained. ReleaseAsync sends the matching unlock. Both run one scalar command through
 * ScalarAsync, and the caller must pass the same open connection to both.
 */
using System.Data.Common;

namespace Ixvotix.Data;

// A named lock held by the database session of an open connection: MySQL/MariaDB
// GET_LOCK, a PostgreSQL session advisory lock, a SQL Server session applock.
// It is released on the same connection, or when that session ends.
public static class NamedLock
{
    public static async Task<bool> AcquireAsync(IxvotixDatabaseProvider provider, DbConnection connection,
        string name, TimeSpan timeout, CancellationToken ct = default)
    {
        switch (provider)
        {
            case IxvotixDatabaseProvider.PostgreSql:
                var until = DateTime.UtcNow + timeout;
                while (true)
                {
                    // pg_try_advisory_lock never waits, so the loop tries again every 100 ms; a
                    // null or false answer counts as not held.
                    if (await ScalarAsync(connection, "SELECT pg_try_advisory_lock(hashtextextended(@n, 0))", name, null, ct) is true)
                        return true;
                    // The deadline is checked after a failed try, so a zero timeout still makes
                    // one attempt; cancellation makes the delay throw instead of returning false.
                    if (DateTime.UtcNow >= until) return false;
                    await Task.Delay(TimeSpan.FromMilliseconds(100), ct);
                }
            case IxvotixDatabaseProvider.SqlServer:
                var result = await ScalarAsync(connection,
                    "DECLARE @r int; EXEC @r = sp_getapplock @Resource = @n, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = @t; SELECT @r",
                    name, (int)timeout.TotalMilliseconds, ct);
                // sp_getapplock returns a non-negative code when it grants the lock; @t is the
                // timeout in milliseconds, truncated to an int.
                return Convert.ToInt32(result) >= 0;
            // Any other provider uses GET_LOCK, which waits in whole seconds, so 2.5 s rounds up
            // to 3; a NULL answer becomes 0 and counts as failure.
            default:
                return Convert.ToInt64(await ScalarAsync(connection, "SELECT GET_LOCK(@n, @t)", name,
                    (int)Math.Ceiling(timeout.TotalSeconds), ct) ?? 0L) == 1;
        }
    }

    public static async Task ReleaseAsync(IxvotixDatabaseProvider provider, DbConnection connection, string name)
    {
        var sql = provider switch
        {
            IxvotixDatabaseProvider.PostgreSql => "SELECT pg_advisory_unlock(hashtextextended(@n, 0))",
            IxvotixDatabaseProvider.SqlServer => "EXEC sp_releaseapplock @Resource = @n, @LockOwner = 'Session'",
            _ => "SELECT RELEASE_LOCK(@n)"
        };
        // CancellationToken.None stops a cancelled caller from skipping the unlock; the answer is
        // ignored.
        await ScalarAsync(connection, sql, name, null, CancellationToken.None);
    }

    private static async Task<object?> ScalarAsync(DbConnection connection, string sql, string name, int? timeout,
        CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        Add(command, "@n", name);
        if (timeout is not null) Add(command, "@t", timeout.Value);
        var value = await command.ExecuteScalarAsync(ct);
        // DBNull becomes null, so callers can test with "is true" and "??".
        return value is DBNull ? null : value;
    }

    private static void Add(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
