using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Ixvotix.Data;

// ExecuteDelete on the MySQL provider writes "DELETE FROM `T` AS `t` ...", which
// MariaDB rejects; the multi-table form "DELETE `t` FROM `T` AS `t` ..." means the
// same on MySQL and MariaDB.
internal sealed partial class MariaDbDelete : DbCommandInterceptor
{
    /// <summary>
    /// Holds no state, so one shared instance serves every context.
    /// </summary>
    public static readonly MariaDbDelete Instance = new();

    [GeneratedRegex(@"^DELETE FROM (`[^`]+`) AS (`[^`]+`)")]
    private static partial Regex AliasedDelete();

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<int> result)
    {
        Rewrite(command);
        // The result is passed through unchanged, so the rewritten command still executes
        // normally.
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command,
        CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Rewrite(command);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Only a leading aliased DELETE is touched: "DELETE FROM `A` AS `a` WHERE ..." becomes "DELETE
    /// `a` FROM `A` AS `a` WHERE ...". Other text passes through.
    /// </summary>
    private static void Rewrite(DbCommand command)
        => command.CommandText = AliasedDelete().Replace(command.CommandText, "DELETE $2 FROM $1 AS $2");
}
