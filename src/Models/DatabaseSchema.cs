namespace DalmeBex.Models;

/// <summary>Root of the in-memory schema graph for one connection at a point in time.</summary>
public sealed class DatabaseSchema
{
    public required DatabaseProviderType Provider { get; init; }
    public required string DatabaseName { get; init; }
    public string? ServerVersion { get; init; }
    /// <summary>
    /// Snapshot time in UTC; the live schema may have changed since.
    /// </summary>
    public DateTimeOffset LoadedAt { get; init; } = DateTimeOffset.UtcNow;
    public List<TableInfo> Tables { get; init; } = new();
    /// <summary>
    /// Property keys match ignoring case.
    /// </summary>
    public Dictionary<string, string> Properties { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Schema and table compare ignoring case; the first match wins, and the result is null when
    /// none is found.
    /// </summary>
    public TableInfo? FindTable(string schema, string table) =>
        Tables.FirstOrDefault(t =>
            string.Equals(t.Schema, schema, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.Name, table, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when either the table or the column is missing; the column name also compares ignoring
    /// case.
    /// </summary>
    public ColumnInfo? FindColumn(string schema, string table, string column) =>
        FindTable(schema, table)?.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One table (including views) and its columns.</summary>
public sealed class TableInfo
{
    public required string Schema { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// <c>schema.name</c>, or just the name when <see cref="Schema"/> is empty.
    /// </summary>
    public string FullName => string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name;
    public List<ColumnInfo> Columns { get; init; } = new();
}

/// <summary>One column, its provider type, and how it was categorized.</summary>
public sealed class ColumnInfo
{
    public required string Name { get; init; }
    public required string DataType { get; init; }
    public ColumnDataCategory Category { get; init; }
    public int? MaxLength { get; init; }
    public bool IsNullable { get; init; }
    public int Ordinal { get; init; }

    /// <summary>False for things the engine can't mask in place (BLOB/IMAGE).</summary>
    public bool IsMaskable { get; init; } = true;
    public string? NotMaskableReason { get; init; }

    /// <summary>An existing masking function already applied to this column, if any.</summary>
    public string? ExistingMask { get; init; }
}

/// <summary>A database login, surfaced so administrators can see who they're applying masking to.</summary>
public sealed class DatabaseUser
{
    public required string Name { get; init; }
    public string? Type { get; init; }
    /// <summary>
    /// MaskingPlan leaves these users out of MaskedUsers under every scope except
    /// ListedUsersOnly.
    /// </summary>
    public bool AlwaysSeesRealData { get; init; }
    public string? Notes { get; init; }
    /// <summary>True for the login the connection itself authenticated as.</summary>
    public bool IsConnectionUser { get; init; }
    /// <summary>
    /// The server login this user maps to, when the provider can say; null otherwise.
    /// </summary>
    public string? Login { get; init; }
}
