namespace DalmeBex.Models;

/// <summary>
/// A suggested mask for one column, with the reason it was suggested.
/// </summary>
public sealed record MaskingSuggestion(
    string Schema,
    string Table,
    string Column,
    MaskFunction Function,
    string Reason);
