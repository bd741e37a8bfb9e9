/*
 * Connection-name-based masking operations built on the registered providers, taking whole
 * MaskingProfiles instead of plans. AddDalmeBex registers a local MaskingService, while
 * UseRemoteServer swaps in RemoteMaskingService, so callers use the same interface either way.
 */
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Providers;

namespace DalmeBex.Services;

/// <summary>High-level masking operations: connections, schema discovery, suggestions, scripts, apply/remove and preview.</summary>
public interface IMaskingService
{
    IReadOnlyList<IDatabaseMaskingProvider> Providers { get; }

    IDatabaseMaskingProvider GetProvider(DatabaseProviderType type);

    Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct = default);

    Task<DatabaseProviderType> DetectProviderAsync(string connectionName, CancellationToken ct = default);

    /// <summary>
    /// The outcome is reported as a flag with a message; the provider argument defaults to Unknown.
    /// </summary>
    Task<(bool Success, string Message)> TestConnectionAsync(string connectionName,
        DatabaseProviderType provider = DatabaseProviderType.Unknown, CancellationToken ct = default);

    /// <summary>
    /// Unknown is the default provider argument here too; forceRefresh is off by default.
    /// </summary>
    Task<DatabaseSchema> GetSchemaAsync(string connectionName,
        DatabaseProviderType provider = DatabaseProviderType.Unknown, bool forceRefresh = false,
        CancellationToken ct = default);

    Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(string connectionName,
        DatabaseProviderType provider = DatabaseProviderType.Unknown, bool forceRefresh = false,
        CancellationToken ct = default);

    /// <summary>
    /// Synchronous, because it works on a schema that has already been loaded.
    /// </summary>
    IReadOnlyList<MaskingSuggestion> SuggestRules(DatabaseSchema schema);

    /// <summary>
    /// Setting remove asks for the script that removes the profile's masking instead of applying
    /// it.
    /// </summary>
    Task<MaskingScript> GenerateScriptAsync(MaskingProfile profile, bool remove = false,
        CancellationToken ct = default);

    Task<MaskingExecutionResult> ApplyAsync(MaskingProfile profile, CancellationToken ct = default);

    Task<MaskingExecutionResult> RemoveAsync(MaskingProfile profile, CancellationToken ct = default);

    /// <summary>
    /// schema may be null, and asUser is optional.
    /// </summary>
    Task<DataPreview> PreviewDataAsync(MaskingProfile profile, string? schema, string table,
        string? asUser, CancellationToken ct = default);
}
