/*
 * Adapts an EF Core model, written with MySQL column types and default SQL, to PostgreSQL and SQL
 * Server, and lets LINQ predicates compare text ignoring case on PostgreSQL. Model building first
 * gives every DateTime property outside LocalTimes a converter that marks read values as UTC.
 * Then, for non-MySQL providers, it rewrites column types, default SQL, key names, SQL Server
 * triggers and byte columns. That order matters, because the PostgreSQL timestamp converter is
 * added only where no converter is set yet.
 */
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Ixvotix.Data.Models;

namespace Ixvotix.Data;

// Provider bound schema setup.
public partial class IxvotixDbContext {
  private void OnModelCreatingPartial(ModelBuilder modelBuilder) {
    foreach (var entity in modelBuilder.Model.GetEntityTypes()) {
      foreach (var property in entity.GetProperties()) {
        if (LocalTimes.Contains((entity.ClrType, property.Name))) continue;
        if (property.ClrType == typeof(DateTime))
          property.SetValueConverter(Utc);
        else if (property.ClrType == typeof(DateTime?))
          property.SetValueConverter(NullableUtc);
      }
    }
    ApplyProviderTypes(modelBuilder);
  }

  public IxvotixDatabaseProvider Provider => IxvotixDatabase.FromProviderName(Database.ProviderName);

  private void ApplyProviderTypes(ModelBuilder modelBuilder) {
    var provider = Provider;
    // The model's types and defaults are MySQL spellings such as uuid() and json_array, so MySQL
    // needs no rewriting.
    if (provider is IxvotixDatabaseProvider.MySql) return;
    foreach (var entity in modelBuilder.Model.GetEntityTypes()) {
      var key = entity.FindPrimaryKey();
      if (key is not null) key.SetName(null);
      if (provider is IxvotixDatabaseProvider.SqlServer) {
        var table = entity.GetTableName();
        // Declaring a trigger makes EF Core avoid a bare OUTPUT clause when saving to SQL Server;
        // for a table T the name is trg_T_ixvotix.
        if (table is not null) entity.AddTrigger("trg_" + table + "_ixvotix");
      }
      foreach (var property in entity.GetProperties()) ApplyProviderType(property, provider);
    }
  }

  /// <summary>
  /// Any provider other than PostgreSQL gets the SQL Server variants; types and defaults absent
  /// from the tables stay unchanged.
  /// </summary>
  private static void ApplyProviderType(IMutableProperty property, IxvotixDatabaseProvider provider) {
    var postgreSql = provider == IxvotixDatabaseProvider.PostgreSql;
    var column = property.GetColumnType();
    // The lookup ignores case: a column typed datetime becomes timestamp(0) without time zone on
    // PostgreSQL and datetime2(0) on SQL Server.
    if (column is not null && ColumnTypes.TryGetValue(column, out var columnType))
      property.SetColumnType(postgreSql ? columnType.PostgreSql : columnType.SqlServer);
    // Default SQL must match a key exactly, parentheses included; (uuid()) becomes
    // (gen_random_uuid()::text) on PostgreSQL.
    var sql = property.GetDefaultValueSql();
    if (sql is not null && DefaultValues.TryGetValue(sql, out var values))
      property.SetDefaultValueSql(postgreSql ? values.PostgreSql : values.SqlServer);
    var clr = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
    // This uses the already rewritten column type. Only DateTime properties still without a
    // converter qualify, which are the LocalTimes ones, and their kind is cleared before Npgsql
    // writes them.
    if (postgreSql && clr == typeof(DateTime) && property.GetColumnType() == "timestamp(0) without time zone" && property.GetValueConverter() is null)
      property.SetValueConverter(PostgreSqlTimestamp);
    // smallint covers both sbyte (-128..127) and byte (0..255); nullability is kept, so byte? maps
    // to short?.
    if (clr == typeof(sbyte) || clr == typeof(byte)) {
      property.SetColumnType("smallint");
      property.SetProviderClrType(property.ClrType == clr ? typeof(short) : typeof(short?));
    }
  }

  public static bool IsLocalTime(Type entity, string property) => LocalTimes.Contains((entity, property));
  private static readonly ValueConverter<TimeOnly, TimeSpan> TimeOfDay = new(value => value.ToTimeSpan(), value => TimeOnly.FromTimeSpan(value));
  private static readonly Dictionary<string, (string PostgreSql, string SqlServer)> ColumnTypes = new(StringComparer.OrdinalIgnoreCase) {
    ["datetime"] = ("timestamp(0) without time zone", "datetime2(0)"),
    ["time"] = ("time(0) without time zone", "time(0)"),
    ["json"] = ("jsonb", "nvarchar(max)"),
    ["text"] = ("text", "nvarchar(max)"),
    ["blob"] = ("bytea", "varbinary(max)"),
    ["mediumblob"] = ("bytea", "varbinary(max)"),
    ["char(36)"] = ("character(36)", "nchar(36)"),
    ["char(64)"] = ("character(64)", "nchar(64)"),
    ["varbinary(2048)"] = ("bytea", "varbinary(2048)"),
    ["varbinary(1024)"] = ("bytea", "varbinary(1024)"),
  };

  /// <summary>
  /// lower() is needed because newid() renders in upper case, while the other providers' defaults
  /// give lowercase text.
  /// </summary>
  private const string GuidToSqlServer = "(lower(convert(nchar(36), newid())))";
  private static readonly Dictionary<string, (string PostgreSql, string SqlServer)> DefaultValues = new(StringComparer.Ordinal) {
    ["(uuid())"] = ("(gen_random_uuid()::text)", GuidToSqlServer),
    ["(json_array(_utf8mb4'CPUExecutionProvider'))"] = ("('[\"CPUExecutionProvider\"]'::jsonb)", "(N'[\"CPUExecutionProvider\"]')"),
  };
  private static readonly ValueConverter<DateTime, DateTime> PostgreSqlTimestamp = new(value => DateTime.SpecifyKind(value, DateTimeKind.Unspecified), value => value);
  private static readonly HashSet<(Type Entity, string Property)> LocalTimes = new() {
    (typeof(MediaItem), nameof(Models.MediaItem.CreationDate)),
    (typeof(Event), nameof(Models.Event.StartTime)),
    (typeof(Event), nameof(Models.Event.EndTime)),
  };
  /// <summary>
  /// Writes drop the kind without shifting the clock, so a Local 10:00 is stored as 10:00 and
  /// callers must supply UTC; reads return Kind Utc.
  /// </summary>
  private static readonly ValueConverter<DateTime, DateTime> Utc = new(value => DateTime.SpecifyKind(value, DateTimeKind.Unspecified), value => DateTime.SpecifyKind(value, DateTimeKind.Utc));
  private static readonly ValueConverter<DateTime?, DateTime?> NullableUtc = new(value => value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified) : value, value => value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value);
}

public static class IxvotixText {
  /// <summary>
  /// On PostgreSQL the whole lambda is rewritten and cast back; other providers get it unchanged.
  /// </summary>
  public static Expression<Func<T, bool>> IgnoreCase<T>(IxvotixDatabaseProvider provider, Expression<Func<T, bool>> predicate) {
    return provider != IxvotixDatabaseProvider.PostgreSql ? predicate
      : (Expression<Func<T, bool>>)new ILikeRewriter().Visit(predicate);
  }

  public static IQueryable<T> WhereIgnoreCase<T>(this IQueryable<T> rows, IxvotixDatabaseProvider provider,
                                                 Expression<Func<T, bool>> predicate) =>
    rows.Where(IgnoreCase(provider, predicate));

  /// <summary>
  /// Backslash is escaped first so the escapes added for % and _ are not doubled: 50%_a\b becomes
  /// 50\%\_a\\b. Null stays null.
  /// </summary>
  public static string? LikePattern(string? value) =>
    value?.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

  public static string? ContainsPattern(string? value) => value is null ? null : "%" + LikePattern(value) + "%";

  private sealed class ILikeRewriter : ExpressionVisitor {
    private static readonly System.Reflection.MethodInfo ILike = typeof(NpgsqlDbFunctionsExtensions).GetMethod(
        nameof(NpgsqlDbFunctionsExtensions.ILike), [typeof(DbFunctions), typeof(string), typeof(string)])!;
    private static readonly System.Reflection.MethodInfo Equal = typeof(IxvotixText).GetMethod(nameof(LikePattern))!;
    private static readonly System.Reflection.MethodInfo Contains = typeof(IxvotixText).GetMethod(nameof(ContainsPattern))!;
    private static readonly Expression Functions = Expression.Property(null, typeof(EF), nameof(EF.Functions));

    /// <summary>
    /// Only instance string.Contains(string) is rewritten: x.Name.Contains(term) becomes
    /// ILike(x.Name, ContainsPattern(term)), while the char and StringComparison overloads fall
    /// through.
    /// </summary>
    protected override Expression VisitMethodCall(MethodCallExpression node) {
      return node.Method.DeclaringType == typeof(string) && node.Method.Name == nameof(string.Contains) &&
             node.Object is not null && node.Arguments.Count == 1 && node.Arguments[0].Type == typeof(string)
        ? Expression.Call(ILike, Functions, Visit(node.Object), Expression.Call(Contains, node.Arguments[0]))
        : base.VisitMethodCall(node);
    }

    /// <summary>
    /// Only == on strings is rewritten. A literal null side keeps the ordinary comparison, which EF
    /// turns into IS NULL, whereas an ILIKE against NULL matches no row.
    /// </summary>
    protected override Expression VisitBinary(BinaryExpression node) {
      if (node.NodeType != ExpressionType.Equal || node.Left.Type != typeof(string) || IsNull(node.Left) ||
          IsNull(node.Right)) return base.VisitBinary(node);
      // The value side is whichever side does not reference the row, the right by default. "Abc"
      // == x.Name becomes ILike(x.Name, LikePattern("Abc")), an exact match ignoring case because
      // the pattern is escaped. If both sides reference the row, the == is kept.
      var value = UsesRow(node.Right) && !UsesRow(node.Left) ? node.Left : node.Right;
      var text = value == node.Right ? node.Left : node.Right;
      return UsesRow(value) ? base.VisitBinary(node)
        : Expression.Call(ILike, Functions, Visit(text), Expression.Call(Equal, value));
    }

    private static bool IsNull(Expression expression) => expression is ConstantExpression { Value: null };
    private static bool UsesRow(Expression expression) { var finder = new ParameterFinder(); finder.Visit(expression); return finder.Found; }
  }

  private sealed class ParameterFinder : ExpressionVisitor {
    public bool Found { get; private set; }
    protected override Expression VisitParameter(ParameterExpression node) { Found = true; return node; }
  }
}
