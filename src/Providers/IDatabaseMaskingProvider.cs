/*
 * Per-engine masking contract: a provider scores and opens connections, reads the schema and
 * users, turns a MaskingPlan into apply or remove scripts, then executes a script or previews
 * table data over an open DbConnection. Each provider type is registered once through the
 * builder's AddProvider.
 */
using System.Data.Common;
using DalmeBex.Models;

namespace DalmeBex.Providers;

/// <summary>Database-specific masking: connection scoring, introspection, script generation and execution.</summary>
public interface IDatabaseMaskingProvider
{
    DatabaseProviderType Type { get; }
    string DisplayName { get; }
    string MaskingTechnology { get; }
    string Requirements { get; }
    IReadOnlyCollection<MaskFunctionType> SupportedFunctions { get; }
    /// <summary>
    /// Capability flags that callers can check before relying on transactional scripts or
    /// impersonated previews.
    /// </summary>
    bool SupportsTransactionalScripts { get; }
    bool SupportsImpersonatedPreview { get; }

    int ScoreConnectionString(string connectionString);
    DbConnection CreateConnection(string connectionString);

    Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default);
    Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default);

    MaskingScript BuildApplyScript(MaskingPlan plan);
    MaskingScript BuildRemoveScript(MaskingPlan plan);

    Task<MaskingExecutionResult> ExecuteAsync(DbConnection connection, MaskingScript script, CancellationToken ct = default);
    /// <summary>
    /// asUser may be null; maxRows limits the number of preview rows.
    /// </summary>
    Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser,
        int maxRows, CancellationToken ct = default);
}
