/*
 * Shared base for providers built on ADO.NET connections: subclasses supply connection creation,
 * schema and user reads, script building and previews. The rest of the class holds reusable
 * pieces. ExecuteAsync runs a script's statements in order, inside one transaction when the engine
 * supports it. The query, scalar, preview and field-reading helpers first open the connection when
 * needed. Categorize maps a raw type name onto the categories that MaskFunction.IsApplicableTo
 * checks. ValidRules resolves a plan's rules against the schema and reports each skipped or
 * altered rule as a warning.
 */
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using DalmeBex.Detection;
using DalmeBex.Models;

namespace DalmeBex.Providers;

/// <summary>Shared plumbing for ADO.NET based providers.</summary>
public abstract class MaskingProviderBase : IDatabaseMaskingProvider
{
    public abstract DatabaseProviderType Type { get; }
    public abstract string DisplayName { get; }
    public abstract string MaskingTechnology { get; }
    public abstract string Requirements { get; }
    public abstract bool SupportsTransactionalScripts { get; }
    /// <summary>
    /// Defaults to every MaskFunctionType value; ValidRules skips any rule whose type is not in
    /// this collection.
    /// </summary>
    public virtual IReadOnlyCollection<MaskFunctionType> SupportedFunctions { get; } = Enum.GetValues<MaskFunctionType>();

    /// <summary>Impersonated preview is enabled only where it is proven safe and reliable for a provider.</summary>
    public abstract bool SupportsImpersonatedPreview { get; }

    /// <summary>
    /// Matched against the lowercased, trimmed type name from the start, and the closing \b lets
    /// suffixes such as "(10,2)" follow. Example: "bigint" and "decimal(10,2)" match, but
    /// "interval" does not, because no word boundary follows the leading "int".
    /// </summary>
    static readonly Regex NumericType = new(
        @"^((tiny|small|medium|big)?int(eger)?[248]?|(small|big)?serial[248]?|dec(imal)?|numeric|number|float[48]?|double( precision)?|real|(small)?money|binary_(float|double))\b",
        RegexOptions.Compiled);

    public abstract DbConnection CreateConnection(string connectionString);
    public abstract Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default);
    public abstract MaskingScript BuildApplyScript(MaskingPlan plan);
    public abstract MaskingScript BuildRemoveScript(MaskingPlan plan);
    public abstract Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table,
        string? asUser, int maxRows, CancellationToken ct = default);

    /// <summary>
    /// Delegates scoring to ConnectionStringDetector, passing this provider's Type.
    /// </summary>
    public virtual int ScoreConnectionString(string connectionString) =>
        ConnectionStringDetector.Score(Type, connectionString);

    public virtual async Task<MaskingExecutionResult> ExecuteAsync(DbConnection connection, MaskingScript script, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        // Without transactional script support tx stays null, and each statement commits on its
        // own as it runs.
        var tx = SupportsTransactionalScripts ? await connection.BeginTransactionAsync(ct) : null;
        var executed = 0;
        var warnings = new List<string>(script.Warnings);

        try
        {
            foreach (var statement in script.Statements)
            {
                try
                {
                    await using var cmd = connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = PrepareSql(statement.Sql);
                    // Each statement gets its own limit of 300 seconds.
                    cmd.CommandTimeout = 300;
                    await cmd.ExecuteNonQueryAsync(ct);
                    executed++;
                }
                catch (DbException ex) when (statement.ContinueOnError)
                {
                    // A DbException on a statement marked ContinueOnError becomes a warning, and
                    // the statement still counts as executed, so a full run reports all
                    // statements.
                    warnings.Add($"Ignored error in '{statement.Description}': {ex.Message}");
                    executed++;
                }
                catch (Exception ex)
                {
                    // Rollback is given CancellationToken.None, so a cancelled ct cannot stop the
                    // rollback. This catch also takes DbExceptions on statements that are not
                    // ContinueOnError, and cancellation exceptions.
                    if (tx is not null) await tx.RollbackAsync(CancellationToken.None);
                    // With a transaction the count is reported as 0, since the rollback undid
                    // everything. Without one, the count is what already took effect. Example: if
                    // the third of five statements fails, executed is 2 and the error says 2
                    // statements were committed.
                    return new MaskingExecutionResult
                    {
                        Success = false,
                        Script = script,
                        StatementsExecuted = tx is null ? executed : 0,
                        TotalStatements = script.Statements.Count,
                        Error = ex.Message + (tx is null && executed > 0
                            ? $" ({executed} statement(s) were already committed; this engine does not support transactional DDL)."
                            : " (transaction rolled back)."),
                        FailedStatement = statement.Sql,
                        Warnings = warnings
                    };
                }
            }

            // Commit happens only after every statement ran or was ignored, never part-way
            // through.
            if (tx is not null) await tx.CommitAsync(ct);
        }
        finally
        {
            // Disposal sits in finally, so it runs on the failure return and also when CommitAsync
            // throws.
            if (tx is not null) await tx.DisposeAsync();
        }

        return new MaskingExecutionResult { Success = true, Script = script, StatementsExecuted = executed, TotalStatements = script.Statements.Count, Warnings = warnings };
    }

    /// <summary>
    /// Hook that lets a subclass rewrite each statement just before it runs; here it returns the
    /// text unchanged.
    /// </summary>
    protected virtual string PrepareSql(string sql) => sql;

    protected static async Task EnsureOpenAsync(DbConnection connection, CancellationToken ct)
    {
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(ct);
    }

    /// <summary>
    /// Each parameter gets a name and value from its tuple, with null sent as DBNull. map is called
    /// once per row, and every row is read into the list before the reader is disposed, so map must
    /// not keep the reader.
    /// </summary>
    protected static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql,
        Func<DbDataReader, T> map, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await EnsureOpenAsync(connection, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        var list = new List<T>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) list.Add(map(reader));
        return list;
    }

    protected static async Task<object?> ScalarAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        await EnsureOpenAsync(connection, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var v = await cmd.ExecuteScalarAsync(ct);
        // A database NULL is normalised to null, matching how the field readers treat NULL.
        return v is DBNull ? null : v;
    }

    protected static async Task<DataPreview> ReadPreviewAsync(DbCommand cmd, string? viewedAs, CancellationToken ct)
    {
        var preview = new DataPreview { ViewedAs = viewedAs };

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // The loop body is empty, and the condition moves past leading result sets that have no
        // columns. If no set has columns, the preview ends with no columns and no rows.
        do { /* skip result sets without columns */ }
        while (reader.FieldCount == 0 && await reader.NextResultAsync(ct));

        for (var i = 0; i < reader.FieldCount; i++) preview.Columns.Add(reader.GetName(i));

        while (await reader.ReadAsync(ct))
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                // Binary values are shown as hex of at most the first 32 bytes. Example: a 40-byte
                // value gives "0x" plus 64 hex digits.
                row[i] = value is byte[] bytes ? "0x" + Convert.ToHexString(bytes.Take(32).ToArray()) : value;
            }
            preview.Rows.Add(row);
        }

        return preview;
    }

    protected static string? GetString(DbDataReader r, int i) =>
        r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i));

    protected static int? GetInt(DbDataReader r, int i) =>
        r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i));

    /// <summary>
    /// NULL reads as false, not as a missing value.
    /// </summary>
    protected static bool GetBool(DbDataReader r, int i) =>
        !r.IsDBNull(i) && Convert.ToBoolean(r.GetValue(i));

    /// <summary>
    /// The tests run in order and the first match wins. Examples: "bit" is Boolean, "smallmoney"
    /// Numeric, "nvarchar(max)" Text, "datetime2" DateTime, "varbinary" Binary, and any name
    /// starting with "interval" is Other before the date and time test.
    /// </summary>
    public static ColumnDataCategory Categorize(string dataType)
    {
        var t = dataType.Trim().ToLowerInvariant();
        if (t is "bit" or "bool" or "boolean") return ColumnDataCategory.Boolean;
        if (NumericType.IsMatch(t)) return ColumnDataCategory.Numeric;
        if (t.Contains("char") || t.Contains("text") || t.Contains("clob") || t is "string" or "citext" or "sysname") return ColumnDataCategory.Text;
        if (t.StartsWith("interval")) return ColumnDataCategory.Other;
        if (t.Contains("date") || t.Contains("time") || t == "year") return ColumnDataCategory.DateTime;
        if (t.Contains("binary") || t.Contains("blob") || t.Contains("raw") || t is "image" or "bytea" or "bfile") return ColumnDataCategory.Binary;
        return ColumnDataCategory.Other;
    }

    /// <summary>Resolves masking rules against the live schema, skipping anything that vanished or is invalid.</summary>
    protected IEnumerable<(MaskingRule Rule, ColumnInfo Column, MaskFunction Function)> ValidRules(MaskingPlan plan, List<string> warnings)
    {
        // The method yields lazily, so warnings are only added as the caller enumerates it. Checks
        // run in order: column missing, not maskable, invalid parameters, unsupported type, then
        // wrong category.
        foreach (var rule in plan.Profile.Rules)
        {
            var column = plan.Schema.FindColumn(rule.Schema, rule.Table, rule.Column);
            if (column is null)
            {
                warnings.Add($"Column {rule.Key} no longer exists and was skipped.");
                continue;
            }
            if (!column.IsMaskable)
            {
                warnings.Add($"Column {rule.Key} cannot be masked: {column.NotMaskableReason}");
                continue;
            }
            var function = rule.ToFunction();
            var errors = function.Validate().ToList();
            if (errors.Count > 0) { warnings.Add($"Rule {rule.Key} is invalid and was skipped: {string.Join(" ", errors)}"); continue; }
            if (!SupportedFunctions.Contains(function.Type)) { warnings.Add($"{DisplayName} does not support {function.Type} (column {rule.Key}); skipped."); continue; }
            // An unsuitable function for the column's category is replaced by the default mask
            // rather than skipped, and a warning is recorded.
            if (!function.IsApplicableTo(column.Category))
            {
                warnings.Add($"{function.Type} cannot be applied to {column.DataType} column {rule.Key}; default mask used instead.");
                function = MaskFunction.Default();
            }
            yield return (rule, column, function);
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles any inner single quote, so it's becomes
    /// 'it''s'.
    /// </summary>
    protected static string SqlString(string value) => "'" + value.Replace("'", "''") + "'";
}
