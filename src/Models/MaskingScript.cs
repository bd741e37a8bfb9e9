namespace DalmeBex.Models;

/// <summary>
/// One statement in a masking script, already in its final executable form for the connection's
/// provider.
///
/// <see cref="ContinueOnError"/> marks statements whose failure shouldn't stop the rest of the
/// script (e.g. revoking permissions a user never held).
/// </summary>
public sealed record ScriptStatement(string Sql, string Description, bool ContinueOnError = false);

/// <summary>
/// The executable form of a masking/revoke operation, already rendered for the connection's
/// provider. <see cref="BatchSeparator"/> carries the provider's batch-terminator keyword — e.g.
/// T-SQL's <c>GO</c>. <see cref="ToText"/> renders it between statements.
/// </summary>
public sealed class MaskingScript
{
    public required DatabaseProviderType Provider { get; init; }
    public List<ScriptStatement> Statements { get; init; } = new();
    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// The provider's batch terminator, written after each statement by <see cref="ToText"/>.
    /// <c>GO</c> by default.
    /// </summary>
    public string BatchSeparator { get; init; } = "GO";

    /// <summary>Human-readable script text, for preview/export.</summary>
    public string ToText()
    {
        var sb = new System.Text.StringBuilder();
        // Warnings are written as SQL comment lines, so they never form statements.
        foreach (var w in Warnings)
            sb.AppendLine($"-- WARNING: {w}");
        if (Warnings.Count > 0)
            sb.AppendLine();

        foreach (var s in Statements)
        {
            // Each statement is written as its description comment, the SQL, the separator, then a
            // blank line, e.g. "-- Mask email", the SQL, "GO", blank.
            sb.AppendLine($"-- {s.Description}");
            sb.AppendLine(s.Sql);
            // A null or empty separator drops that line entirely, for providers with no batch
            // terminator.
            if (!string.IsNullOrEmpty(BatchSeparator))
                sb.AppendLine(BatchSeparator);
            sb.AppendLine();
        }
        return sb.ToString();
    }
}

/// <summary>Outcome of applying or revoking a script, including which statement failed if any.</summary>
public sealed class MaskingExecutionResult
{
    public bool Success { get; init; }
    public int StatementsExecuted { get; init; }
    /// <summary>
    /// Comparing with StatementsExecuted shows how far a failed run got.
    /// </summary>
    public int TotalStatements { get; init; }
    public string? Error { get; init; }
    public string? FailedStatement { get; init; }
    public List<string> Warnings { get; init; } = new();
    public required MaskingScript Script { get; init; }
}
