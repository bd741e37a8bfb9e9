using System.Globalization;

namespace DalmeBex.Models;

/// <summary>
/// A user-facing message with a stable identifier. The <see cref="Code"/> never changes and is
/// what callers assert on; the <see cref="Text"/> is the display form.
///
/// <paramref name="Text"/> carries the <see cref="Arguments"/> already substituted in — they are
/// available separately so a client can highlight the values.
/// </summary>
public sealed record MaskingMessage(string Code, string Text, IReadOnlyList<string>? Arguments = null)
{
    /// <summary>
    /// Invariant culture keeps rendered arguments identical on every machine; with no arguments,
    /// Arguments is null rather than an empty list.
    /// </summary>
    internal static MaskingMessage Create(string code, string text, params object[] args) => new(code, text,
        args.Length == 0 ? null : [.. args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "")]);

    /// <summary>
    /// Never null, so callers can enumerate without checking.
    /// </summary>
    public IReadOnlyList<string> Args => Arguments ?? [];

    public override string ToString() => Text;
}
