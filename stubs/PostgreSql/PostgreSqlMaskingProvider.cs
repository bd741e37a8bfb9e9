// Stand-in for the PostgreSQL provider package, which is not part of this library and can't be had
// here. PostgreSQL has no built-in dynamic data masking, so this provider records each rule's mask
// function on its column, as the comment MASKED WITH (FUNCTION = '...'), and masks when previewing:
// for a user the profile masks, each ruled column is read through an SQL expression made from its
// function. It runs against a real PostgreSQL server through Npgsql.
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;
using DalmeBex.Models;
using DalmeBex.Providers;

namespace DalmeBex.PostgreSql;

/// <summary>PostgreSQL masking provider (stand-in); registered with <c>AddProvider&lt;PostgreSqlMaskingProvider&gt;()</c>.</summary>
public sealed class PostgreSqlMaskingProvider : MaskingProviderBase
{
    static readonly Regex RecordedMask = new(@"^MASKED WITH \(FUNCTION = '(.*)'\)$", RegexOptions.Singleline);

    public override DatabaseProviderType Type => DatabaseProviderType.PostgreSql;
    public override string DisplayName => "PostgreSQL";
    public override string MaskingTechnology => "Mask functions recorded as column comments, applied by the preview";
    public override string Requirements => "Ownership of the masked tables";
    /// <summary>PostgreSQL's DDL is transactional, so a script runs in one transaction.</summary>
    public override bool SupportsTransactionalScripts => true;
    public override bool SupportsImpersonatedPreview => false;

    public override DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    public override async Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default)
    {
        var rows = await QueryAsync(connection, """
            SELECT c.table_schema, c.table_name, c.column_name, c.data_type, c.character_maximum_length,
                   c.is_nullable = 'YES', c.ordinal_position,
                   col_description(format('%I.%I', c.table_schema, c.table_name)::regclass, c.ordinal_position)
            FROM information_schema.columns c
            WHERE c.table_schema NOT IN ('pg_catalog', 'information_schema') AND c.table_schema NOT LIKE 'pg\_%'
            ORDER BY c.table_schema, c.table_name, c.ordinal_position
            """, r =>
        {
            var dataType = r.GetString(3);
            var category = Categorize(dataType);
            var mask = RecordedMask.Match(GetString(r, 7) ?? "");
            return (Schema: r.GetString(0), Table: r.GetString(1), Column: new ColumnInfo
            {
                Name = r.GetString(2),
                DataType = dataType,
                Category = category,
                MaxLength = GetInt(r, 4),
                IsNullable = GetBool(r, 5),
                Ordinal = GetInt(r, 6) ?? 0,
                IsMaskable = category != ColumnDataCategory.Binary,
                NotMaskableReason = category == ColumnDataCategory.Binary ? "Binary columns are not masked." : null,
                ExistingMask = mask.Success ? mask.Groups[1].Value : null,
            });
        }, ct);

        return new DatabaseSchema
        {
            Provider = Type,
            DatabaseName = connection.Database,
            ServerVersion = connection.ServerVersion,
            Tables = rows.GroupBy(x => (x.Schema, x.Table))
                .Select(g => new TableInfo { Schema = g.Key.Schema, Name = g.Key.Table, Columns = g.Select(x => x.Column).ToList() })
                .ToList(),
        };
    }

    public override async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default) =>
        await QueryAsync(connection,
            "SELECT rolname, rolsuper, rolname = current_user FROM pg_roles WHERE rolcanlogin ORDER BY rolname",
            r => new DatabaseUser
            {
                Name = r.GetString(0),
                Type = GetBool(r, 1) ? "superuser" : "login",
                AlwaysSeesRealData = GetBool(r, 1),
                IsConnectionUser = GetBool(r, 2),
            }, ct);

    public override MaskingScript BuildApplyScript(MaskingPlan plan) => BuildScript(plan, (rule, column, function) =>
        new ScriptStatement($"COMMENT ON COLUMN {ColumnName(plan, rule, column)} IS {SqlString($"MASKED WITH (FUNCTION = '{function}')")}",
            $"Mask {rule.Key} with {function}"));

    public override MaskingScript BuildRemoveScript(MaskingPlan plan) => BuildScript(plan, (rule, column, _) =>
        new ScriptStatement($"COMMENT ON COLUMN {ColumnName(plan, rule, column)} IS NULL", $"Unmask {rule.Key}"));

    public override async Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table,
        string? asUser, int maxRows, CancellationToken ct = default)
    {
        // Only a user that the profile masks sees masked values; anyone else, or no user, sees real ones.
        var masked = asUser is not null && plan.MaskedUsers.Contains(asUser, StringComparer.OrdinalIgnoreCase);
        var functions = masked
            ? ValidRules(plan, []).Where(v => table.Columns.Contains(v.Column)).ToDictionary(v => v.Column, v => v.Function)
            : [];

        await EnsureOpenAsync(connection, ct);
        await using var cmd = (NpgsqlCommand)connection.CreateCommand();
        var columns = table.Columns.Select(c => functions.TryGetValue(c, out var f)
            ? $"{MaskExpression(cmd, Quote(c.Name), c.Category, f)} AS {Quote(c.Name)}"
            : Quote(c.Name));
        cmd.CommandText = $"SELECT {string.Join(", ", columns)} FROM {Quote(table.Schema)}.{Quote(table.Name)} LIMIT @limit";
        cmd.Parameters.AddWithValue("limit", maxRows);
        return await ReadPreviewAsync(cmd, asUser, ct);
    }

    private MaskingScript BuildScript(MaskingPlan plan, Func<MaskingRule, ColumnInfo, MaskFunction, ScriptStatement> statement)
    {
        var warnings = new List<string>();
        // ValidRules fills the warnings as it is enumerated, so the statements are listed first.
        var statements = ValidRules(plan, warnings).Select(v => statement(v.Rule, v.Column, v.Function)).ToList();
        return new MaskingScript { Provider = Type, Statements = statements, Warnings = warnings, BatchSeparator = "" };
    }

    /// <summary>The column's quoted name, spelled as the database has it.</summary>
    private static string ColumnName(MaskingPlan plan, MaskingRule rule, ColumnInfo column)
    {
        var table = plan.Schema.FindTable(rule.Schema, rule.Table)!;
        return $"{Quote(table.Schema)}.{Quote(table.Name)}.{Quote(column.Name)}";
    }

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>The SQL that reads a column masked by the function; its values go in as parameters.</summary>
    private static string MaskExpression(NpgsqlCommand cmd, string column, ColumnDataCategory category, MaskFunction function)
    {
        string P(object value)
        {
            var name = "m" + cmd.Parameters.Count;
            cmd.Parameters.AddWithValue(name, value);
            return "@" + name;
        }

        return function.Type switch
        {
            MaskFunctionType.Email => $"left({column}::text, 1) || {P("XXX@XXXX.com")}",
            MaskFunctionType.Partial => $"left({column}::text, {P(function.Prefix)}) || {P(function.Padding)} || right({column}::text, {P(function.Suffix)})",
            MaskFunctionType.Random => $"round(({P(function.RandomStart)} + random() * ({P(function.RandomEnd)} - {P(function.RandomStart)}))::numeric, 2)",
            MaskFunctionType.FixedText => P(function.Padding),
            _ => category switch
            {
                ColumnDataCategory.Text => P("XXXX"),
                ColumnDataCategory.Numeric => P(0),
                ColumnDataCategory.DateTime => P(new DateTime(1900, 1, 1)),
                ColumnDataCategory.Boolean => P(false),
                _ => "NULL",
            },
        };
    }
}
