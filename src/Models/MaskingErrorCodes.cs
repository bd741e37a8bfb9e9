/*
 * Masking failure codes as string constants; each value is its own constant name through nameof,
 * so renaming a constant changes the code that callers receive.
 */
namespace DalmeBex.Models;

/// <summary>Stable codes for masking failures.</summary>
public static class MaskingErrorCodes
{
    /// <summary>
    /// Failures in looking up or naming a profile.
    /// </summary>
    public const string ProfileNotFound = nameof(ProfileNotFound);
    public const string ProfileNameExists = nameof(ProfileNameExists);
    /// <summary>
    /// Failures in resolving a connection or the provider that serves it.
    /// </summary>
    public const string ConnectionNotRegistered = nameof(ConnectionNotRegistered);
    public const string ProviderNotDetected = nameof(ProviderNotDetected);
    public const string ProviderNotInstalled = nameof(ProviderNotInstalled);
    /// <summary>
    /// Targets that could not be found in the database.
    /// </summary>
    public const string TableNotFound = nameof(TableNotFound);
    public const string DatabaseUserNotFound = nameof(DatabaseUserNotFound);
    public const string MySqlDatabaseRequired = nameof(MySqlDatabaseRequired);
    /// <summary>
    /// Failures when importing a profile document.
    /// </summary>
    public const string ProfileDocumentEmpty = nameof(ProfileDocumentEmpty);
    public const string ProfileFormatUnsupported = nameof(ProfileFormatUnsupported);
    public const string ProfileRulesInvalid = nameof(ProfileRulesInvalid);
    /// <summary>
    /// Checks on the parameters of individual masking rules.
    /// </summary>
    public const string PrefixOutOfRange = nameof(PrefixOutOfRange);
    public const string SuffixOutOfRange = nameof(SuffixOutOfRange);
    public const string PaddingInvalid = nameof(PaddingInvalid);
    public const string FixedTextInvalid = nameof(FixedTextInvalid);
    public const string RandomRangeInvalid = nameof(RandomRangeInvalid);
    /// <summary>
    /// Failures when talking to a remote backend rather than the database itself.
    /// </summary>
    public const string BackendUnreachable = nameof(BackendUnreachable);
    public const string BackendUnauthorized = nameof(BackendUnauthorized);
    public const string BackendForbidden = nameof(BackendForbidden);
    public const string BackendNotFound = nameof(BackendNotFound);
    public const string BackendError = nameof(BackendError);
}
