using DalmeBex.Detection;
using DalmeBex.Models;

namespace DalmeBex.Configuration;

/// <summary>Settings of the masking engine, set through the callback of <see cref="ServiceCollectionExtensions.AddDalmeBex"/>.</summary>
public sealed class DalmeBexOptions
{
    /// <summary>
    /// Explicit connections by name. A plain dictionary: names that differ only in case are kept
    /// apart here and make OptionsConnectionResolver throw.
    /// </summary>
    public Dictionary<string, MaskingConnection> Connections { get; } = new();

    /// <summary>
    /// Opt-in: also offer the host's <c>ConnectionStrings</c> configuration section. Off by default.
    /// </summary>
    public bool IncludeConfigurationConnectionStrings { get; set; }

    /// <summary>ConnectionStrings entries never offered, compared ignoring case.</summary>
    public HashSet<string> ExcludedConfigurationConnections { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What <see cref="SensitiveColumnDetector"/> looks for, first match wins. Filled with patterns for
    /// common sensitive columns; clear or extend it to suit the host's naming.
    /// </summary>
    public List<SensitiveColumnPattern> SensitivePatterns { get; } =
    [
        new(@"e-?mail", MaskFunction.Email(), "Looks like an e-mail address."),
        new(@"phone|mobile|fax", MaskFunction.Partial(0, "XXX-XXX-", 4), "Looks like a phone number."),
        new(@"(first|last|middle|full|given|family|maiden|sur)_?name", MaskFunction.Partial(1, "XXXX", 0), "Looks like a person's name."),
        new(@"address|street|city|zip|postal|postcode", MaskFunction.Default(), "Looks like part of an address."),
        new(@"birth|dob", MaskFunction.Default(), "Looks like a birth date."),
        new(@"ssn|social_?security|national_?id|passport|tax_?id", MaskFunction.Partial(0, "XXX-XX-", 4), "Looks like a national identifier."),
        new(@"card_?(number|no|num)|credit_?card|ccn", MaskFunction.Partial(0, "XXXX-XXXX-XXXX-", 4), "Looks like a payment card number."),
        new(@"account_?(number|no|num)|iban|bank_?account", MaskFunction.Partial(0, "XXXX", 4), "Looks like an account number."),
        new(@"salary|wage|income|compensation", MaskFunction.Random(1000, 100000), "Looks like a salary."),
    ];

    /// <summary>How many rows a data preview reads at most.</summary>
    public int PreviewRowLimit { get; set; } = 20;

    /// <summary>How long a connection's schema and users are reused before they are read again.</summary>
    public TimeSpan SchemaCacheDuration { get; set; } = TimeSpan.FromMinutes(5);
}
