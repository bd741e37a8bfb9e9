namespace DalmeBex.Models;

/// <summary>
/// One row of the masking history — a record of something that ran against a connection,
/// including the script and any error.
/// </summary>
public class MaskingAuditEntry
{
    public long Id { get; set; }
    public AuditAction Action { get; set; }

    /// <summary>
    /// Null when what ran wasn't a profile's operation.
    /// </summary>
    public int? ProfileId { get; set; }
    /// <summary>
    /// Names are stored as text, so the entry keeps the names as they were when it was written.
    /// </summary>
    public string ProfileName { get; set; } = "";
    public string ConnectionName { get; set; } = "";
    public string? PerformedBy { get; set; }
    /// <summary>
    /// When false, Error holds the reason and Script holds what was attempted.
    /// </summary>
    public bool Success { get; set; }
    public int StatementsExecuted { get; set; }
    /// <summary>
    /// The script this operation ran.
    /// </summary>
    public string? Script { get; set; }
    /// <summary>
    /// Why the operation failed, if it did.
    /// </summary>
    public string? Error { get; set; }
    /// <summary>
    /// The time the operation happened, stamped with <see cref="DateTimeOffset.UtcNow"/>.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
