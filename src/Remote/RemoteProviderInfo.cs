/*
 * Wraps a ProviderInfo record received from the backend so UI code can treat it as a provider. The
 * descriptive properties read straight from that record. Every member that would need a
 * DbConnection, or that builds or runs a script, throws NotSupportedException.
 * RemoteMaskingService creates these wrappers in Providers and GetProvider.
 */
using System.Data.Common;
using DalmeBex.Models;
using DalmeBex.Providers;

namespace DalmeBex.Remote;

/// <summary>
/// An <see cref="IDatabaseMaskingProvider"/> that only DESCRIBES the engine for the UI (display
/// name, supported functions, capability flags). All operational members throw: a WASM host never
/// has the database connectivity those require — orchestration happens in
/// <see cref="RemoteMaskingService"/> over HTTP.
/// </summary>
public sealed class RemoteProviderInfo : IDatabaseMaskingProvider
{
    private readonly ProviderInfo info;

    public RemoteProviderInfo(ProviderInfo info) => this.info = info;

    public DatabaseProviderType Type => info.Type;
    public string DisplayName => info.DisplayName;
    public string MaskingTechnology => info.MaskingTechnology;
    public string Requirements => info.Requirements;
    /// <summary>
    /// Copies into a new list on every access.
    /// </summary>
    public IReadOnlyCollection<MaskFunctionType> SupportedFunctions => info.SupportedFunctions.ToList();
    public bool SupportsTransactionalScripts => info.SupportsTransactionalScripts;
    public bool SupportsImpersonatedPreview => info.SupportsImpersonatedPreview;

    /// <summary>
    /// Returns 0 for any input instead of throwing, so it reports no match without raising an
    /// exception.
    /// </summary>
    public int ScoreConnectionString(string connectionString) => 0;

    public DbConnection CreateConnection(string connectionString) => throw BackendOnly();
    public Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default) => throw BackendOnly();
    public Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default) => throw BackendOnly();
    public MaskingScript BuildApplyScript(MaskingPlan plan) => throw BackendOnly();
    public MaskingScript BuildRemoveScript(MaskingPlan plan) => throw BackendOnly();
    public Task<MaskingExecutionResult> ExecuteAsync(DbConnection connection, MaskingScript script, CancellationToken ct = default) => throw BackendOnly();
    public Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default) => throw BackendOnly();

    /// <summary>
    /// Creates a fresh exception for each call; each operational member throws it through a throw
    /// expression.
    /// </summary>
    private static NotSupportedException BackendOnly() => new(
        "RemoteProviderInfo only describes the engine; use IMaskingService, which runs the operation on the backend.");
}
