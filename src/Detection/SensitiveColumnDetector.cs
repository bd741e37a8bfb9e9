using System.Text.RegularExpressions;
using DalmeBex.Models;

namespace DalmeBex.Detection;

/// <summary>
/// A column-name pattern (a regular expression, matched ignoring case), the function to suggest
/// for a match and why.
/// </summary>
public sealed record SensitiveColumnPattern(string Pattern, MaskFunction Function, string Reason);

/// <summary>Suggests masking rules for columns whose names look sensitive.</summary>
public sealed class SensitiveColumnDetector
{
    private readonly List<(Regex Name, SensitiveColumnPattern Pattern)> _patterns;

    public SensitiveColumnDetector(IEnumerable<SensitiveColumnPattern> patterns)
        => _patterns = patterns.Select(p => (new Regex(p.Pattern, RegexOptions.IgnoreCase), p)).ToList();

    /// <summary>
    /// One suggestion for each maskable column that a pattern matches, from the first matching
    /// pattern. A function that does not fit the column's category becomes Default.
    /// </summary>
    public IReadOnlyList<MaskingSuggestion> Suggest(DatabaseSchema schema) =>
    [
        .. from table in schema.Tables
           from column in table.Columns
           where column.IsMaskable
           let match = _patterns.FirstOrDefault(p => p.Name.IsMatch(column.Name)).Pattern
           where match is not null
           select new MaskingSuggestion(table.Schema, table.Name, column.Name,
               match.Function.IsApplicableTo(column.Category) ? match.Function : MaskFunction.Default(),
               match.Reason)
    ];
}
