/*
 * Checks that the connected MySQL, PostgreSQL or SQL Server database holds exactly the schema
 * described by embedded reference resources. It can also create that schema in an empty database,
 * or add the three tables of the first migration. Each path opens its own unpooled connection,
 * takes a named schema lock and reads the live schema. MySQL is compared by normalized SHOW CREATE
 * text; the other providers by a Structure read from the catalogs. Any difference throws
 * InvalidOperationException, and the SchemaVersion history must end as the single row
 * FirstVersion, written only right after creation or migration.
 */
using MySql.Data.MySqlClient;
using Microsoft.Data.SqlClient;
using Npgsql;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvotix.Data;

// Prüft alle generierten DDL-Abbilder gegen die verbundene Datenbank.
public static partial class SchemaGuard
{
    /// <summary>
    /// Order matters: RunMigrationAsync runs migration statement i only when entry i is missing, so
    /// entry i must be the table that statement creates; a missing AiSearchJob, the last entry,
    /// also runs every statement after these three.
    /// </summary>
    private static readonly string[] MigrationTables = ["SchemaVersion", "CoordinatorNode", "AiSearchJob"];
    /// <summary>
    /// An existing SchemaVersion table must be empty before a migration may run.
    /// </summary>
    private const string MigrationTable = "SchemaVersion";
    /// <summary>
    /// The only known history version; a history is accepted only when it is exactly this value,
    /// and it also names the migration script resource.
    /// </summary>
    private const int FirstVersion = 20261122;

    /// <summary>
    /// Without initialize this only validates; with it, a completely empty database receives the
    /// full schema and its first history row, while any other difference still throws.
    /// </summary>
    public static async Task ValidateAsync(IxvotixDatabaseProvider provider, string connectionString,
        bool initialize = false)
    {
        if (provider == IxvotixDatabaseProvider.MySql)
            await ValidateMySqlAsync(connectionString, initialize, false);
        else
            await ValidateOtherAsync(provider, connectionString, initialize, false);
    }

    /// <summary>
    /// Runs the same checks, but missing migration tables are created and an empty history gets its
    /// first row; a completely empty database is still rejected because initialize is false.
    /// </summary>
    public static Task MigrateAsync(IxvotixDatabaseProvider provider, string connectionString)
        => provider == IxvotixDatabaseProvider.MySql
            ? ValidateMySqlAsync(connectionString, false, true)
            : ValidateOtherAsync(provider, connectionString, false, true);

    /// <summary>
    /// No transaction is used on this path, so each CREATE takes effect as soon as it runs.
    /// </summary>
    private static async Task ValidateMySqlAsync(string connectionString, bool initialize, bool migrate)
    {
        // With pooling off, disposing the connection closes the server session, so session
        // settings and anything held by the session do not stay behind in a pool.
        var builder = new MySqlConnectionStringBuilder(connectionString) { Pooling = false };
        // The name is required because the routine and event counts filter on DATABASE() and the
        // lock name is derived from it.
        if (string.IsNullOrWhiteSpace(builder.Database))
            throw new InvalidOperationException("ConnectionStrings:Ixvotix muss eine Datenbank benennen.");

        await using var connection = new MySqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
        // Values 0 and 2 keep table names in their stored letter case, which the ordinal,
        // case-sensitive name sets below rely on.
        if (Convert.ToInt32(await ScalarAsync(connection, "SELECT @@lower_case_table_names")) is not (0 or 2))
            throw new InvalidOperationException("Das Ixvotix-Schema benötigt MySQL mit lower_case_table_names=0 (Windows: 2).");

        await using var schemaFile = typeof(SchemaGuard).Assembly.GetManifestResourceStream("Ixvotix.Schema.json")!;
        using var schema = await JsonDocument.ParseAsync(schemaFile);
        var tables = schema.RootElement.GetProperty("table_ddl");
        var triggers = schema.RootElement.GetProperty("trigger_ddl");
        // Taken before any reading, so no other process using the same lock can change the schema
        // between these reads and the creation steps.
        await AcquireSchemaLockAsync(IxvotixDatabaseProvider.MySql, connection);

        // SHOW FULL TABLES also lists views, so a view shows up as an extra table in the
        // comparison.
        var actualTables = await NamesAsync(connection, "SHOW FULL TABLES");
        var actualTriggers = await NamesAsync(connection, "SHOW TRIGGERS");
        // Stored routines and events are never part of the reference; they are counted so that
        // they block both initialization and validation.
        var otherObjects = Convert.ToInt32(
            await ScalarAsync(connection,
                            """
                            SELECT (SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE())
                                 + (SELECT COUNT(*) FROM information_schema.EVENTS WHERE EVENT_SCHEMA = DATABASE())
                            """));
        // Initialization is allowed only when the database has no tables, triggers, routines or
        // events at all.
        var created = actualTables.Count == 0 && actualTriggers.Count == 0 && otherObjects == 0;
        if (created)
        {
            if (!initialize)
                throw new InvalidOperationException("Das Ixvotix-Schema ist leer. Führe zuerst db-init aus.");
            // Foreign key checks are off so tables can be created in JSON order even when one
            // references a table defined later; the finally restores them even if a CREATE fails.
            await ExecuteAsync(connection, "SET SESSION FOREIGN_KEY_CHECKS = 0");
            try
            {
                foreach (var table in tables.EnumerateObject())
                    await ExecuteAsync(connection, TableDdl(table.Value.GetString()!));
            }
            finally { await ExecuteAsync(connection, "SET SESSION FOREIGN_KEY_CHECKS = 1"); }
            // Triggers come after tables because each one names its table.
            foreach (var trigger in triggers.EnumerateObject())
                await ExecuteAsync(connection, TriggerDdl(trigger.Value.GetString()!));
            // Re-read so the comparisons below see the newly created objects.
            actualTables = await NamesAsync(connection, "SHOW FULL TABLES");
            actualTriggers = await NamesAsync(connection, "SHOW TRIGGERS");
        }
        // In the created case this count was already zero, so only a non-empty database can fail
        // here.
        if (otherObjects != 0) throw new InvalidOperationException("Das Ixvotix-Schema enthält zusätzliche Routinen oder Events.");
        // Column 2 of SHOW CREATE TRIGGER holds the statement text; TriggerDdl normalizes both the
        // live and the reference text.
        await CompareAsync(connection, triggers, actualTriggers, "TRIGGER", 2, TriggerDdl);
        var missingTables = MigrationTables.Where(name => !actualTables.Contains(name))
            .ToHashSet(StringComparer.Ordinal);
        // During a migration all other tables are first compared exactly, so the script only runs
        // on an otherwise matching schema. An existing SchemaVersion must be empty, because a
        // recorded version with missing tables is an unknown state.
        if (migrate && missingTables.Count > 0)
        {
            await CompareAsync(connection, tables, actualTables, "TABLE", 1, TableDdl, missingTables);
            if (actualTables.Contains(MigrationTable))
                await CheckMigrationHistoryAsync(connection, IxvotixDatabaseProvider.MySql, false, null, true);
            await RunMigrationAsync(connection, IxvotixDatabaseProvider.MySql, null, missingTables);
            actualTables = await NamesAsync(connection, "SHOW FULL TABLES");
        }
        // The full comparison now includes the migration tables.
        await CompareAsync(connection, tables, actualTables, "TABLE", 1, TableDdl);
        // The history row is written only right after creation or migration; plain validation of
        // an empty history throws.
        await CheckMigrationHistoryAsync(connection, IxvotixDatabaseProvider.MySql, created || migrate, null);
    }

    /// <summary>
    /// Returns the lock name so the caller can release the same lock.
    /// </summary>
    private static async Task<string> AcquireSchemaLockAsync(IxvotixDatabaseProvider provider, DbConnection connection)
    {
        var name = "ixvotix-schema";
        if (provider == IxvotixDatabaseProvider.MySql)
        {
            var database = (string)(await ScalarAsync((MySqlConnection)connection, "SELECT DATABASE()"))!;
            // For MySQL the name is the hex SHA-256 of the database name, a fixed 64 characters
            // that are distinct for each database.
            name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Ixvotix schema " + database)));
        }
        // Waits at most 30 seconds; a false result means another holder kept the lock.
        if (!await NamedLock.AcquireAsync(provider, connection, name, TimeSpan.FromSeconds(30)))
            throw new InvalidOperationException("Ein anderer Prozess prüft oder ändert gerade das Ixvotix-Schema.");
        return name;
    }

    /// <summary>
    /// The name sets must match exactly, case-sensitive, before any definition is read. Each
    /// definition is then taken from column definitionColumn of SHOW CREATE and compared as a
    /// string after normalize and NormalizeLines run on both sides. Names in omit are dropped from
    /// the expected set, so they are neither required nor allowed.
    /// </summary>
    private static async Task CompareAsync(MySqlConnection connection, JsonElement expected,
        HashSet<string> actual, string kind, int definitionColumn, Func<string, string> normalize,
        IReadOnlySet<string>? omit = null)
    {
        var expectedItems = expected.EnumerateObject().Where(item => omit?.Contains(item.Name) != true).ToList();
        var expectedNames = expectedItems.Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        if (!actual.SetEquals(expectedNames))
        {
            // Example: expected {A, B} and actual {B, C} report "Fehlt [A], zusätzlich [C]";
            // sorting keeps the message stable.
            var missing = string.Join(", ", expectedNames.Except(actual).Order());
            var extra = string.Join(", ", actual.Except(expectedNames).Order());
            throw new InvalidOperationException($"Ixvotix-Schemaabweichung ({kind}). Fehlt [{missing}], zusätzlich [{extra}].");
        }

        foreach (var item in expectedItems)
        {
            await using var command = new MySqlCommand("SHOW CREATE " + kind + " " + Quote(item.Name), connection);
            await using var reader = await command.ExecuteReaderAsync();
            // A missing row or a NULL definition counts as a mismatch, just like different text.
            if (!await reader.ReadAsync() || reader.IsDBNull(definitionColumn) ||
                NormalizeLines(normalize(reader.GetString(definitionColumn))) != NormalizeLines(normalize(item.Value.GetString()!)))
                throw new InvalidOperationException($"Ixvotix-Schemaabweichung bei {kind} {item.Name}.");
        }
    }

    /// <summary>
    /// Doubles embedded backticks, so a`b becomes `a``b`.
    /// </summary>
    private static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// Makes line endings and trailing blanks irrelevant: "a  \r\nb\n" becomes "a\nb".
    /// </summary>
    private static string NormalizeLines(string ddl) => string.Join('\n', ddl.Replace("\r\n", "\n").Split('\n').Select(line => line.TrimEnd())).Trim();

    /// <summary>
    /// Removes the table's current counter value, which changes with the data: ") ENGINE=InnoDB
    /// AUTO_INCREMENT=42 DEFAULT" becomes ") ENGINE=InnoDB DEFAULT".
    /// </summary>
    private static string TableDdl(string ddl) => AutoIncrement().Replace(ddl, "$1");
    /// <summary>
    /// Drops a leading DEFINER clause and lowercases the table name after ON. For example, "CREATE
    /// DEFINER=`app`@`%` TRIGGER `t1` AFTER INSERT ON `Orders`" becomes "CREATE TRIGGER `t1` AFTER
    /// INSERT ON `orders`", so the account and the reported name case do not matter.
    /// </summary>
    public static string TriggerDdl(string ddl) => TriggerTable().Replace(
        Definer().Replace(ddl, "CREATE TRIGGER "),
        match => match.Groups[1].Value + match.Groups[2].Value.ToLowerInvariant() + "`");

    /// <summary>
    /// The lookahead keeps the following space, so the next table option stays separated; an
    /// AUTO_INCREMENT at the very end is left alone.
    /// </summary>
    [GeneratedRegex(@"(\) ENGINE=\w+) AUTO_INCREMENT=\d+(?= )")]
    private static partial Regex AutoIncrement();

    [GeneratedRegex(@"^CREATE DEFINER=`[^`]+`@`[^`]+` TRIGGER ")]
    private static partial Regex Definer();

    [GeneratedRegex(@"^(CREATE TRIGGER `[^`]+` (?:BEFORE|AFTER) (?:INSERT|UPDATE|DELETE) ON `)([^`]+)`")]
    private static partial Regex TriggerTable();

    /// <summary>
    /// Collects the first column of every row, which is the object name for both SHOW statements
    /// used here, into an ordinal set.
    /// </summary>
    private static async Task<HashSet<string>> NamesAsync(MySqlConnection connection, string sql)
    {
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var names = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync()) names.Add(reader.GetString(0));
        return names;
    }

    private static async Task<object?> ScalarAsync(MySqlConnection connection, string sql, string? value = null)
    {
        await using var command = new MySqlCommand(sql, connection);
        if (value is not null) command.Parameters.AddWithValue("@value", value);
        return await command.ExecuteScalarAsync();
    }

    private static async Task ExecuteAsync(MySqlConnection connection, string sql)
    {
        await using var command = new MySqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs migration statements selectively. For example, with CoordinatorNode and AiSearchJob
    /// missing, statements 1 and 2 run, followed by every statement from index 3 on. All commands
    /// share the caller's transaction, which may be null for MySQL.
    /// </summary>
    private static async Task RunMigrationAsync(DbConnection connection, IxvotixDatabaseProvider provider,
        DbTransaction? transaction, IReadOnlySet<string> missing)
    {
        using var script = new StreamReader(Resource($"Ixvotix.Migrations.{provider}.{FirstVersion}.sql"));
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = 300;
        // The script is split on every semicolon, so no single statement may contain one itself.
        var statements = (await script.ReadToEndAsync()).Split(
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < MigrationTables.Length; i++)
            if (missing.Contains(MigrationTables[i]))
            {
                command.CommandText = statements[i];
                await command.ExecuteNonQueryAsync();
            }
        if (missing.Contains("AiSearchJob"))
            foreach (var statement in statements.Skip(MigrationTables.Length))
            {
                command.CommandText = statement;
                await command.ExecuteNonQueryAsync();
            }
    }

    /// <summary>
    /// Accepted outcomes: versions exactly [FirstVersion] passes without changes. An empty history
    /// passes under allowEmpty and gets FirstVersion inserted under record. Any other content,
    /// including [FirstVersion] under allowEmpty, throws.
    /// </summary>
    private static async Task CheckMigrationHistoryAsync(DbConnection connection, IxvotixDatabaseProvider provider,
        bool record, DbTransaction? transaction, bool allowEmpty = false)
    {
        // Identifier quoting for each provider; anything other than MySQL or PostgreSQL uses SQL
        // Server brackets.
        var (table, version, time) = provider switch
        {
            IxvotixDatabaseProvider.MySql => ("`SchemaVersion`", "`Version`", "`AppliedAt`"),
            IxvotixDatabaseProvider.PostgreSql => ("\"SchemaVersion\"", "\"Version\"", "\"AppliedAt\""),
            _ => ("[SchemaVersion]", "[Version]", "[AppliedAt]")
        };
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT {version} FROM {table} ORDER BY {version}";
        var versions = new List<int>();
        // The reader is disposed before the same command is reused for the insert.
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                versions.Add(reader.GetInt32(0));
        if (allowEmpty || !versions.SequenceEqual([FirstVersion]))
        {
            if (versions.Count > 0) throw new InvalidOperationException(
                "Die Ixvotix-Migrationshistorie enthält einen unbekannten Stand.");
            if (allowEmpty) return;
            if (!record) throw new InvalidOperationException("Die Ixvotix-Migrationshistorie ist leer. Führe db-migrate aus.");
            command.CommandText = $"INSERT INTO {table} ({version}, {time}) VALUES (@version, @appliedAt)";
            var versionParameter = command.CreateParameter();
            versionParameter.ParameterName = "@version";
            versionParameter.Value = FirstVersion;
            command.Parameters.Add(versionParameter);
            var timeParameter = command.CreateParameter();
            timeParameter.ParameterName = "@appliedAt";
            // The current UTC time is passed with Unspecified kind, so it is written as a plain
            // timestamp without any time-zone typing.
            timeParameter.Value = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            command.Parameters.Add(timeParameter);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// PostgreSQL and SQL Server path. It compares catalog data with the JSON reference and keeps
    /// all DDL and the history insert in one transaction. That transaction is committed only after
    /// the re-read schema matches, and the lock is released in the finally.
    /// </summary>
    private static async Task ValidateOtherAsync(IxvotixDatabaseProvider provider, string connectionString,
        bool initialize, bool migrate)
    {
        // Every provider other than PostgreSql is opened through SqlClient.
        await using DbConnection connection = provider == IxvotixDatabaseProvider.PostgreSql
            ? new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString)
            : new SqlConnection(new SqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString);
        await connection.OpenAsync();
        var name = provider == IxvotixDatabaseProvider.PostgreSql ? "PostgreSql" : "SqlServer";
        using var reference = await JsonDocument.ParseAsync(Resource("Ixvotix.Schema." + name + ".json"));
        var lockName = await AcquireSchemaLockAsync(provider, connection);
        try
        {
            if (provider == IxvotixDatabaseProvider.SqlServer)
            {
                await using var collation = connection.CreateCommand();
                collation.CommandText = "SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(DB_NAME(), 'Collation'))";
                // Only collation names containing _CI, the case-insensitive ones, are accepted; a
                // null result is rejected too.
                if (await collation.ExecuteScalarAsync() is not string collationName || !collationName.Contains("_CI", StringComparison.Ordinal))
                    throw new InvalidOperationException("Die SQL-Server-Datenbank braucht eine Sortierung ohne Unterscheidung von Groß- und Kleinschreibung, zum Beispiel Latin1_General_100_CI_AI.");
            }
            var actual = await ReadAsync(connection, provider);
            // Tables is filled from the column query, so an empty map means the current schema has
            // no base table.
            if (actual.Tables.Count == 0)
            {
                if (!initialize) throw new InvalidOperationException("Die Datenbank enthält kein Ixvotix-Schema. Führe zuerst db-init aus.");
                using var script = new StreamReader(Resource("Ixvotix.Schema." + name + ".sql"));
                // Disposing an uncommitted transaction rolls it back, so a failed creation or
                // check leaves the database empty.
                await using var transaction = await connection.BeginTransactionAsync();
                await CreateAsync(connection, provider, await script.ReadToEndAsync(), transaction);
                // The re-read passes the transaction, which SqlClient requires for every command
                // on a connection with a pending transaction.
                actual = await ReadAsync(connection, provider, transaction);
                EnsureMatches(reference.RootElement, actual);
                await CheckMigrationHistoryAsync(connection, provider, true, transaction);
                await transaction.CommitAsync();
            }
            else if (!migrate)
            {
                EnsureMatches(reference.RootElement, actual);
                await CheckMigrationHistoryAsync(connection, provider, false, null);
            }
            else
            {
                // Both the migration and plain history recording run inside this transaction.
                await using var migration = await connection.BeginTransactionAsync();
                var missingTables = MigrationTables.Where(table => !actual.Tables.ContainsKey(table))
                    .ToHashSet(StringComparer.Ordinal);
                if (missingTables.Count != 0)
                {
                    EnsureMatches(reference.RootElement, actual, missingTables);
                    if (actual.Tables.ContainsKey(MigrationTable))
                        await CheckMigrationHistoryAsync(connection, provider, false, migration, true);
                    await RunMigrationAsync(connection, provider, migration, missingTables);
                    actual = await ReadAsync(connection, provider, migration);
                }
                EnsureMatches(reference.RootElement, actual);
                await CheckMigrationHistoryAsync(connection, provider, true, migration);
                await migration.CommitAsync();
            }
        }
        finally { await NamedLock.ReleaseAsync(provider, connection, lockName); }
    }

    /// <summary>
    /// Missing embedded resources throw instead of returning null.
    /// </summary>
    private static Stream Resource(string name)
        => typeof(SchemaGuard).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Ressource " + name + " fehlt.");

    /// <summary>
    /// PostgreSQL receives the whole script as one command. SQL Server scripts are split at lines
    /// holding only GO, which is a client-side batch separator; the split needs LF line endings.
    /// </summary>
    private static async Task CreateAsync(DbConnection connection, IxvotixDatabaseProvider provider,
        string script, DbTransaction transaction)
    {
        var statements = provider == IxvotixDatabaseProvider.PostgreSql
            ? [script]
            : script.Split("\nGO\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Single-line pieces starting with "--" are pure comments and are skipped; a piece that
        // starts with a comment but has more lines still runs.
        foreach (var statement in statements.Where(text => !text.StartsWith("--", StringComparison.Ordinal) || text.Contains('\n')))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = 300;
            command.CommandText = statement;
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Live schema keyed by table name: columns with normalized type and nullability, non-primary
    /// indexes with uniqueness, foreign key and check names per table, and one flat set of trigger
    /// names.
    /// </summary>
    internal sealed record Structure(Dictionary<string, List<(string Name, string Type, bool Nullable)>> Tables,
        Dictionary<string, List<(string Name, bool Unique)>> Indexes,
        Dictionary<string, HashSet<string>> ForeignKeys,
        Dictionary<string, HashSet<string>> Checks, HashSet<string> Triggers);

    /// <summary>
    /// Reads only the current (PostgreSQL) or default (SQL Server) schema, and runs every query in
    /// the given transaction so it sees uncommitted DDL.
    /// </summary>
    private static async Task<Structure> ReadAsync(DbConnection connection, IxvotixDatabaseProvider provider,
        DbTransaction? transaction = null)
    {
        var postgres = provider == IxvotixDatabaseProvider.PostgreSql;
        var structure = new Structure(new(StringComparer.Ordinal), new(StringComparer.Ordinal),
            new(StringComparer.Ordinal), new(StringComparer.Ordinal), new(StringComparer.Ordinal));
        // Rows come ordered by table and column position, so each column list keeps definition
        // order; the PostgreSQL filter excludes views.
        foreach (var row in await RowsAsync(connection, postgres
            ? """
              SELECT table_name, column_name, data_type, character_maximum_length, datetime_precision, is_nullable
              FROM information_schema.columns WHERE table_schema = current_schema()
                AND table_name IN (SELECT table_name FROM information_schema.tables
                                   WHERE table_schema = current_schema() AND table_type = 'BASE TABLE')
              ORDER BY table_name, ordinal_position
              """
            : """
              SELECT t.name, c.name, ty.name, c.max_length, c.scale, CASE WHEN c.is_nullable = 1 THEN 'YES' ELSE 'NO' END
              FROM sys.columns c
              JOIN sys.tables t ON t.object_id = c.object_id
              JOIN sys.types ty ON ty.user_type_id = c.user_type_id
              WHERE t.schema_id = SCHEMA_ID()
              ORDER BY t.name, c.column_id
              """, transaction))
        {
            var table = (string)row[0]!;
            if (!structure.Tables.TryGetValue(table, out var columns)) structure.Tables[table] = columns = [];
            columns.Add(((string)row[1]!, postgres ? PostgreSqlType(row) : SqlServerType(row), (string)row[5]! == "YES"));
        }
        // Primary keys are left out on both providers; SQL Server index type 0 is a heap, not an
        // index.
        foreach (var row in await RowsAsync(connection, postgres
            ? "SELECT c.relname, i.relname, x.indisunique FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid JOIN pg_class c ON c.oid = x.indrelid WHERE c.relnamespace = current_schema()::regnamespace AND NOT x.indisprimary"
            : "SELECT t.name, i.name, i.is_unique FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id WHERE t.schema_id = SCHEMA_ID() AND i.is_primary_key = 0 AND i.type > 0", transaction))
            Add(structure.Indexes, (string)row[0]!).Add(((string)row[1]!, Convert.ToBoolean(row[2])));
        // Both queries return 'f' for foreign keys and 'c' for checks, which chooses the target
        // map.
        foreach (var row in await RowsAsync(connection, postgres
            ? "SELECT c.relname, k.conname, k.contype::text FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid WHERE c.relnamespace = current_schema()::regnamespace AND k.contype IN ('f', 'c')"
            : "SELECT t.name, k.name, CASE WHEN k.type = 'F' THEN 'f' ELSE 'c' END FROM sys.objects k JOIN sys.tables t ON t.object_id = k.parent_object_id WHERE t.schema_id = SCHEMA_ID() AND k.type IN ('F', 'C')", transaction))
            Add((string)row[2]! == "f" ? structure.ForeignKeys : structure.Checks, (string)row[0]!).Add((string)row[1]!);
        // Internal PostgreSQL triggers, such as those behind foreign keys, are excluded.
        foreach (var row in await RowsAsync(connection, postgres
            ? "SELECT t.tgname FROM pg_trigger t JOIN pg_class c ON c.oid = t.tgrelid WHERE NOT t.tgisinternal AND c.relnamespace = current_schema()::regnamespace"
            : "SELECT r.name FROM sys.triggers r JOIN sys.tables t ON t.object_id = r.parent_id WHERE t.schema_id = SCHEMA_ID()", transaction))
            structure.Triggers.Add((string)row[0]!);
        return structure;
    }

    /// <summary>
    /// Returns the entry for key, creating an empty one first if needed.
    /// </summary>
    private static T Add<T>(Dictionary<string, T> map, string key) where T : new()
    {
        if (!map.TryGetValue(key, out var value)) map[key] = value = new T();
        return value;
    }

    /// <summary>
    /// Shortens information_schema types to the reference spelling: character varying with length
    /// 200 gives varchar(200), and timestamp without time zone with precision 6 gives timestamp(6).
    /// A null length or precision prints as empty parentheses.
    /// </summary>
    internal static string PostgreSqlType(object?[] row)
    {
        var type = (string)row[2]!;
        return type switch
        {
            "character varying" => $"varchar({row[3]})",
            "character" => $"char({row[3]})",
            "timestamp without time zone" => $"timestamp({row[4]})",
            "time without time zone" => $"time({row[4]})",
            "double precision" => "double",
            _ => type
        };
    }

    /// <summary>
    /// max_length counts bytes and is -1 for max, so nvarchar with 400 gives nvarchar(200) and -1
    /// gives nvarchar(max); datetime2 and time carry their scale.
    /// </summary>
    internal static string SqlServerType(object?[] row)
    {
        var type = (string)row[2]!;
        var length = Convert.ToInt32(row[3]);
        return type switch
        {
            "nvarchar" or "nchar" => length < 0 ? type + "(max)" : $"{type}({length / 2})",
            "varbinary" or "binary" or "varchar" or "char" => length < 0 ? type + "(max)" : $"{type}({length})",
            "datetime2" or "time" => $"{type}({row[4]})",
            _ => type
        };
    }

    /// <summary>
    /// Buffers every row before returning, with DBNull turned into null.
    /// </summary>
    private static async Task<List<object?[]>> RowsAsync(DbConnection connection, string sql,
        DbTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Returns one German message per difference; an empty list means a match. Per expected table
    /// it checks columns (type case-insensitive, plus nullability), indexes and their uniqueness,
    /// and foreign key and check names.
    /// </summary>
    internal static List<string> Compare(JsonElement expected, Structure actual,
        IReadOnlySet<string>? omit = null)
    {
        var missing = new List<string>();
        var tables = expected.GetProperty("tables");
        foreach (var table in tables.EnumerateObject().Where(table => omit?.Contains(table.Name) != true))
        {
            if (!actual.Tables.TryGetValue(table.Name, out var actualColumns))
            {
                missing.Add("Tabelle " + table.Name + " fehlt");
                continue;
            }
            var columns = actualColumns.ToDictionary(column => column.Name, column => column, StringComparer.Ordinal);
            foreach (var column in table.Value.GetProperty("columns").EnumerateArray())
            {
                var name = column.GetProperty("name").GetString()!;
                if (!columns.Remove(name, out var actualColumn))
                {
                    missing.Add($"Spalte {table.Name}.{name} fehlt");
                    continue;
                }
                if (!string.Equals(actualColumn.Type, column.GetProperty("type").GetString(), StringComparison.OrdinalIgnoreCase)
                    || actualColumn.Nullable != column.GetProperty("nullable").GetBoolean())
                    missing.Add($"Spalte {table.Name}.{name} ist {actualColumn.Type}{(actualColumn.Nullable ? " NULL" : " NOT NULL")}, " +
                        $"erwartet {column.GetProperty("type").GetString()}{(column.GetProperty("nullable").GetBoolean() ? " NULL" : " NOT NULL")}");
            }
            // Columns left after removing every expected one exist only in the database.
            missing.AddRange(columns.Keys.Select(name => $"Spalte {table.Name}.{name} ist zusätzlich"));

            var indexes = actual.Indexes.GetValueOrDefault(table.Name, []).ToDictionary(index => index.Name, index => index.Unique, StringComparer.Ordinal);
            foreach (var index in table.Value.GetProperty("indexes").EnumerateArray())
            {
                var name = index.GetProperty("name").GetString()!;
                if (!indexes.Remove(name, out var unique))
                {
                    missing.Add($"Index {table.Name}.{name} fehlt");
                    continue;
                }
                if (unique != index.GetProperty("unique").GetBoolean())
                    missing.Add($"Index {table.Name}.{name} ist {(unique ? "" : "nicht ")}eindeutig");
            }
            missing.AddRange(indexes.Keys.Select(name => $"Index {table.Name}.{name} ist zusätzlich"));

            // Only missing foreign keys and checks are reported; extra ones are not.
            foreach (var pair in new[] { ("foreign_keys", "Fremdschlüssel", actual.ForeignKeys), ("checks", "Prüfregel", actual.Checks) })
            {
                var names = pair.Item3.GetValueOrDefault(table.Name, []);
                foreach (var expectedName in table.Value.GetProperty(pair.Item1).EnumerateArray().Select(item => item.GetString()!))
                    if (!names.Contains(expectedName)) missing.Add($"{pair.Item2} {table.Name}.{expectedName} fehlt");
            }
        }
        // Extra tables are reported regardless of omit.
        missing.AddRange(actual.Tables.Keys.Where(name => !tables.TryGetProperty(name, out _))
            .Select(name => "Tabelle " + name + " ist zusätzlich"));
        // Triggers are matched by name only, across all tables, and only missing ones are
        // reported.
        foreach (var expectedName in expected.GetProperty("triggers").EnumerateArray().Select(item => item.GetString()!))
            if (!actual.Triggers.Contains(expectedName)) missing.Add("Trigger " + expectedName + " fehlt");
        return missing;
    }

    /// <summary>
    /// Lists at most 20 differences; with 23, the first 20 are followed by "(und 3 weitere)".
    /// </summary>
    private static void EnsureMatches(JsonElement expected, Structure actual, IReadOnlySet<string>? omit = null)
    {
        var missing = Compare(expected, actual, omit);
        if (missing.Count > 0)
            throw new InvalidOperationException("Das Datenbankschema weicht vom Ixvotix-Schema ab: " +
                                                string.Join("; ", missing.Take(20)) +
                                                (missing.Count > 20 ? $" (und {missing.Count - 20} weitere)" : ""));
    }
}
