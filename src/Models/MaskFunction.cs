/*
 * Describes one masking function and its parameters, built through the static factories, which set
 * the type plus only the fields that type uses. Padding carries the partial padding and also the
 * fixed text. IsApplicableTo limits each type to a column category, ValidationErrors checks the
 * parameters of the current type, and ToString renders a call-like text form such as partial(2,
 * "XXXX", 1).
 */
using System.Text.RegularExpressions;

namespace DalmeBex.Models;

/// <summary>SQL Server DDM function definition.</summary>
public sealed record MaskFunction
{
    /// <summary>
    /// Anchored at both ends, so the whole value must be 1 to 100 characters from the set. No quote
    /// character is allowed, so a value that passes cannot close the double quotes ToString puts
    /// around Padding.
    /// </summary>
    static readonly Regex SafeText = new(@"^[A-Za-z0-9 \-\*#\._@/()+:,]{1,100}$", RegexOptions.Compiled);

    public MaskFunctionType Type { get; init; } = MaskFunctionType.Default;
    public int Prefix { get; init; }
    /// <summary>
    /// Read as the padding for Partial and as the text for FixedText; other types ignore it.
    /// </summary>
    public string Padding { get; init; } = "XXXX";
    public int Suffix { get; init; }
    /// <summary>
    /// Only Random reads the range; the 1 to 100 defaults stay on records built by the other
    /// factories.
    /// </summary>
    public decimal RandomStart { get; init; } = 1;
    public decimal RandomEnd { get; init; } = 100;

    public static MaskFunction Default() => new() { Type = MaskFunctionType.Default };
    public static MaskFunction Email() => new() { Type = MaskFunctionType.Email };
    public static MaskFunction Partial(int prefix, string padding, int suffix) =>
        new() { Type = MaskFunctionType.Partial, Prefix = prefix, Padding = padding, Suffix = suffix };
    public static MaskFunction Random(decimal start, decimal end) =>
        new() { Type = MaskFunctionType.Random, RandomStart = start, RandomEnd = end };
    public static MaskFunction Fixed(string text) =>
        new() { Type = MaskFunctionType.FixedText, Padding = text };

    /// <summary>Whether the function is meaningful for the given column shape.</summary>
    public bool IsApplicableTo(ColumnDataCategory category) => Type switch
    {
        MaskFunctionType.Default => true,
        MaskFunctionType.Email or MaskFunctionType.Partial or MaskFunctionType.FixedText => category == ColumnDataCategory.Text,
        MaskFunctionType.Random => category == ColumnDataCategory.Numeric,
        _ => false
    };

    /// <summary>
    /// Keeps only the message text of each error, dropping the codes.
    /// </summary>
    public IEnumerable<string> Validate() => ValidationErrors().Select(e => e.Text);

    /// <summary>
    /// Errors are yielded lazily, one per failed check, so Partial can report up to three at once;
    /// Default, Email and unlisted types never yield anything. Example: Prefix -1 with Padding ""
    /// yields PrefixOutOfRange then PaddingInvalid.
    /// </summary>
    public IEnumerable<MaskingMessage> ValidationErrors()
    {
        switch (Type)
        {
            case MaskFunctionType.Partial:
                if (Prefix < 0 || Prefix > 1000) yield return new MaskingMessage(MaskingErrorCodes.PrefixOutOfRange, "Prefix must be between 0 and 1000.");
                if (Suffix < 0 || Suffix > 1000) yield return new MaskingMessage(MaskingErrorCodes.SuffixOutOfRange, "Suffix must be between 0 and 1000.");
                // A null Padding is tested as "", which fails the one-character minimum, so null
                // is reported as invalid padding.
                if (!SafeText.IsMatch(Padding ?? ""))
                    yield return new MaskingMessage(MaskingErrorCodes.PaddingInvalid, "Padding must be 1-100 characters of letters, digits, spaces or - * # . _ @ / ( ) + : ,");
                break;
            case MaskFunctionType.FixedText:
                if (!SafeText.IsMatch(Padding ?? ""))
                    yield return new MaskingMessage(MaskingErrorCodes.FixedTextInvalid, "Fixed text must be 1-100 characters of letters, digits, spaces or - * # . _ @ / ( ) + : ,");
                break;
            case MaskFunctionType.Random:
                // Equal bounds pass, so random(5, 5) is accepted.
                if (RandomStart > RandomEnd) yield return new MaskingMessage(MaskingErrorCodes.RandomRangeInvalid, "Random start must be less than or equal to random end.");
                break;
        }
    }

    /// <summary>
    /// Only the Random case uses invariant formatting, so a decimal 1.5 prints as "1.5" on every
    /// culture and never as "1,5", which would read as an extra argument.
    /// </summary>
    public override string ToString() => Type switch
    {
        MaskFunctionType.Default => "default()",
        MaskFunctionType.Email => "email()",
        MaskFunctionType.Partial => $"partial({Prefix}, \"{Padding}\", {Suffix})",
        MaskFunctionType.Random => FormattableString.Invariant($"random({RandomStart}, {RandomEnd})"),
        MaskFunctionType.FixedText => $"fixed(\"{Padding}\")",
        _ => Type.ToString()
    };
}
