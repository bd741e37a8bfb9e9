namespace DalmeBex.Models;

/// <summary>Sample of rows as seen via the preview login — i.e. with masking applied.</summary>
public sealed class DataPreview
{
    public List<string> Columns { get; init; } = new();
    /// <summary>
    /// One object array per sampled row, positioned to match Columns.
    /// </summary>
    public List<object[]> Rows { get; init; } = new();
    public string? ViewedAs { get; init; }
}
