namespace Ixvotix.Data;

// Which database engine the context and factory target. MySql is the default
// and the baseline all queries are written against.
public enum IxvotixDatabaseProvider
{
    /// <summary>
    /// MySql is declared first, so it is the enum's zero value and what
    /// default(IxvotixDatabaseProvider) yields.
    /// </summary>
    MySql,
    PostgreSql,
    SqlServer
}
