/*
 * Converts a masking profile to and from an indented JSON document that carries a fixed format id.
 * Both directions go through the private document records, which mirror the profile and its rules.
 * Export reduces each user to a name string. Import first checks the format id, then rebuilds the
 * profile, then validates every rule through its function before returning anything. Each
 * rejection is a MaskingFormatException carrying an error code and a detail argument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalmeBex.Models;

namespace DalmeBex.Serialization;

/// <summary>
/// JSON import/export of <see cref="MaskingProfile"/> so a whole masking
/// configuration round-trips. Names are emitted camelCase and enums as
/// strings for a human-readable, diff-friendly file.
/// </summary>
public static class MaskingProfileJson
{
    /// <summary>
    /// Written into every export and required to match exactly on import, so changing this value
    /// makes previously exported files fail with ProfileFormatUnsupported.
    /// </summary>
    private const string FormatId = "dbmasking-profile/v1";

    /// <summary>
    /// Shared by Export and Import so the names and enum spellings written are the ones read back;
    /// because enums are stored by member name, renaming an enum member breaks older files, and
    /// null strings are left out of the output entirely.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Export(MaskingProfile profile)
    {
        // Users are flattened to their UserName alone, so Import can restore only that one field.
        var document = new ProfileDocument(
            Format: FormatId,
            Name: profile.Name,
            Description: profile.Description,
            ConnectionName: profile.ConnectionName,
            Provider: profile.Provider,
            Scope: profile.Scope,
            Users: profile.Users.Select(u => u.UserName).ToList(),
            Rules: profile.Rules.Select(r => new RuleDocument(
                Schema: r.Schema,
                Table: r.Table,
                Column: r.Column,
                DataType: r.DataType,
                Category: r.Category,
                Function: r.FunctionType,
                Prefix: r.Prefix,
                Padding: r.Padding,
                Suffix: r.Suffix,
                RandomStart: r.RandomStart,
                RandomEnd: r.RandomEnd)).ToList());

        return JsonSerializer.Serialize(document, Options);
    }

    /// <summary>Parses a profile; throws if the format id is unrecognised or any rule is invalid.</summary>
    public static MaskingProfile Import(string json)
    {
        // Deserialize yields null when the whole input is the JSON literal null, and that case is
        // reported as ProfileDocumentEmpty.
        var document = JsonSerializer.Deserialize<ProfileDocument>(json, Options)
            ?? throw new MaskingFormatException(MaskingErrorCodes.ProfileDocumentEmpty, "Empty profile document.");

        // Checked before any mapping, so a file of another format fails fast and carries the
        // unrecognised id as its argument.
        if (document.Format != FormatId)
        {
            throw new MaskingFormatException(
                MaskingErrorCodes.ProfileFormatUnsupported,
                $"Unsupported profile format '{document.Format}'.",
                document.Format);
        }

        var profile = new MaskingProfile
        {
            Name = document.Name,
            Description = document.Description,
            ConnectionName = document.ConnectionName,
            Provider = document.Provider,
            Scope = document.Scope,
            Users = document.Users.Select(u => new MaskingProfileUser { UserName = u }).ToList(),
            Rules = document.Rules.Select(r => new MaskingRule
            {
                Schema = r.Schema,
                Table = r.Table,
                Column = r.Column,
                DataType = r.DataType,
                Category = r.Category,
                FunctionType = r.Function,
                Prefix = r.Prefix,
                Padding = r.Padding,
                Suffix = r.Suffix,
                RandomStart = r.RandomStart,
                RandomEnd = r.RandomEnd
            }).ToList()
        };

        // Reject the whole file up front rather than saving a half-valid profile.
        var problems = profile.Rules
            .SelectMany(r => r.ToFunction().Validate().Select(e => $"{r.Key}: {e}"))
            .ToList();

        if (problems.Count > 0)
        {
            // Each problem is already prefixed with its rule key, so two failures give a detail
            // such as "K1: e1; K2: e2", used both in the message and as the single argument.
            var detail = string.Join("; ", problems);
            throw new MaskingFormatException(MaskingErrorCodes.ProfileRulesInvalid, "Invalid rules: " + detail, detail);
        }

        return profile;
    }

    private sealed record ProfileDocument(
        string Format,
        string Name,
        string Description,
        string ConnectionName,
        DatabaseProviderType Provider,
        MaskingScope Scope,
        List<string> Users,
        List<RuleDocument> Rules);

    private sealed record RuleDocument(
        string Schema,
        string Table,
        string Column,
        string DataType,
        ColumnDataCategory Category,
        MaskFunctionType Function,
        int Prefix,
        string Padding,
        int Suffix,
        decimal RandomStart,
        decimal RandomEnd);
}
