using System.Text.Json;
using System.Text.Json.Serialization;
using DalmeBex.Models;

namespace DalmeBex.Remote;

/// <summary>
/// Shared wire constants and JSON options used between the client and a
/// remote masking agent.
/// </summary>
public static class RemoteContract
{
    /// <summary>Default route prefix of the agent API.</summary>
    public const string DefaultPrefix = "api/dbmasking";

    /// <summary>Shared-secret header.</summary>
    public const string ApiKeyHeader = "X-DalmeBex-Key";

    public const string UserHeader = "X-DalmeBex-User";

    /// <summary>
    /// The names of the fields in an error body, which both client and agent rely on.
    /// </summary>
    public const string ErrorCodeField = "code";

    public const string ErrorArgsField = "args";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. System.Text.Json locks this
    /// shared instance after first use, so it cannot be modified later.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>Describes one database provider and its masking capabilities.</summary>
public sealed record ProviderInfo(
    DatabaseProviderType Type,
    string DisplayName,
    string MaskingTechnology,
    string Requirements,
    IReadOnlyList<MaskFunctionType> SupportedFunctions,
    bool SupportsTransactionalScripts,
    bool SupportsImpersonatedPreview);
