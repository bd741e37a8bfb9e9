/*
 * Coordinates database masking for named connections. It looks up a connection by name and picks a
 * provider engine for it, using the type passed in, the type stored on the connection, or a type
 * detected from the connection string. Schema and users are loaded through a shared cache keyed by
 * type and name, and the engine then builds, runs or previews masking scripts. Apply and remove
 * always reload the schema first, and clear the cache entry after running. They then update the
 * stored profile status when the profile has a positive Id, and write an audit entry.
 */
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DalmeBex.Configuration;
using DalmeBex.Detection;
using DalmeBex.Models;
using DalmeBex.Providers;
using DalmeBex.Store;

namespace DalmeBex.Services;

public sealed class MaskingService : IMaskingService
{
    private readonly IMaskingConnectionResolver _connections;
    private readonly IMaskingProfileStore _store;
    private readonly IMaskingUserAccessor _userAccessor;
    private readonly SchemaCache _cache;
    private readonly IOptions<DalmeBexOptions> _options;
    private readonly ILogger<MaskingService> _logger;

    public MaskingService(
        IEnumerable<IDatabaseMaskingProvider> providers,
        IMaskingConnectionResolver connections,
        IMaskingProfileStore store,
        IMaskingUserAccessor userAccessor,
        SchemaCache cache,
        IOptions<DalmeBexOptions> options,
        ILogger<MaskingService> logger)
    {
        _connections = connections;
        _store = store;
        _userAccessor = userAccessor;
        _cache = cache;
        _options = options;
        _logger = logger;
        // OrderBy is stable, so providers sharing a Type keep their registration order, and
        // GetProvider and tie ordering in detection are repeatable.
        Providers = providers.OrderBy(p => p.Type).ToList();
    }

    public IReadOnlyList<IDatabaseMaskingProvider> Providers { get; }

    /// <summary>
    /// Returns null when no provider of that type is registered; ResolveAsync turns that null into
    /// ProviderNotInstalled.
    /// </summary>
    public IDatabaseMaskingProvider? GetProvider(DatabaseProviderType type)
        => Providers.FirstOrDefault(p => p.Type == type);

    public Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct = default)
        => _connections.GetConnectionsAsync(ct);

    public async Task<DatabaseProviderType> DetectProviderAsync(string connectionName, CancellationToken ct = default)
    {
        var connection = await FindConnectionAsync(connectionName, ct);
        // A provider set explicitly on the connection wins over any detection.
        if (connection.Provider != DatabaseProviderType.Unknown)
        {
            return connection.Provider;
        }

        // Driver-aware detection: providers score their own native connection string keywords.
        var scores = Providers
            .Select(p => (p.Type, Score: p.ScoreConnectionString(connection.ConnectionString)))
            .OrderByDescending(x => x.Score)
            .ToList();
        // The top score is accepted only if it is positive and strictly beats the runner-up. For
        // example, scores 5 and 2 pick the first type, while 3 and 3 or all zeros fall through to
        // the generic detector.
        if (scores.Count > 0 && scores[0].Score > 0 && (scores.Count == 1 || scores[0].Score > scores[1].Score))
        {
            return scores[0].Type;
        }

        // This may still return Unknown; ResolveAsync rejects that with ProviderNotDetected.
        return ConnectionStringDetector.Detect(connection.ConnectionString);
    }

    public async Task<(bool Success, string Message)> TestConnectionAsync(string connectionName,
        DatabaseProviderType provider = DatabaseProviderType.Unknown, CancellationToken ct = default)
    {
        // Every exception, including cancellation and resolution errors, becomes a failed result
        // carrying its message instead of being thrown.
        try
        {
            var (connection, engine) = await ResolveAsync(connectionName, provider, ct);
            await using var db = engine.CreateConnection(connection.ConnectionString);
            await db.OpenAsync(ct);
            // The message reads ServerVersion and Database while the connection is still open,
            // before await using disposes it.
            return (true, $"Connected to {engine.DisplayName} {db.ServerVersion} (database '{db.Database}').");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Schema and users come from the same LoadAsync call, so one load fills the cache for both
    /// getters.
    /// </summary>
    public async Task<DatabaseSchema> GetSchemaAsync(string connectionName,
        DatabaseProviderType provider = DatabaseProviderType.Unknown, bool forceRefresh = false, CancellationToken ct = default)
        => (await LoadAsync(connectionName, provider, forceRefresh, ct)).Schema;

    public async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(string connectionName,
        DatabaseProviderType provider = DatabaseProviderType.Unknown, bool forceRefresh = false, CancellationToken ct = default)
        => (await LoadAsync(connectionName, provider, forceRefresh, ct)).Users;

    /// <summary>
    /// A new detector is built on each call from the current option patterns.
    /// </summary>
    public IReadOnlyList<MaskingSuggestion> SuggestRules(DatabaseSchema schema)
        => new SensitiveColumnDetector(_options.Value.SensitivePatterns).Suggest(schema);

    public async Task<MaskingScript> GenerateScriptAsync(MaskingProfile profile, bool remove = false, CancellationToken ct = default)
    {
        // No forced refresh here, so a generated script may reflect cached schema, unlike
        // ApplyAsync and RemoveAsync.
        var (plan, engine) = await BuildPlanAsync(profile, ct);
        return remove ? engine.BuildRemoveScript(plan) : engine.BuildApplyScript(plan);
    }

    public Task<MaskingExecutionResult> ApplyAsync(MaskingProfile profile, CancellationToken ct = default)
        => ExecuteAsync(profile, remove: false, ct);

    public Task<MaskingExecutionResult> RemoveAsync(MaskingProfile profile, CancellationToken ct = default)
        => ExecuteAsync(profile, remove: true, ct);

    public async Task<DataPreview> PreviewDataAsync(MaskingProfile profile, string schema, string table,
        string? asUser, CancellationToken ct = default)
    {
        var (plan, engine) = await BuildPlanAsync(profile, ct);
        // The table lookup runs against the plan's schema, which may come from the cache.
        var tableInfo = plan.Schema.FindTable(schema, table)
            ?? throw new MaskingException(MaskingErrorCodes.TableNotFound, $"Table {schema}.{table} not found.", schema + "." + table);

        // A null or empty asUser skips the check. Otherwise the name must match a loaded user,
        // compared without regard to case.
        if (!string.IsNullOrEmpty(asUser) && !plan.AllUsers.Any(u =>
                string.Equals(u.Name, asUser, StringComparison.OrdinalIgnoreCase)))
        {
            throw new MaskingException(MaskingErrorCodes.DatabaseUserNotFound,
                "User '" + asUser + "' does not exist in the database.", asUser);
        }

        // The connection is fetched again because BuildPlanAsync drops it and only the connection
        // string is needed here.
        var connection = await FindConnectionAsync(profile.ConnectionName, ct);
        await using var db = engine.CreateConnection(connection.ConnectionString);
        return await engine.PreviewDataAsync(db, plan, tableInfo, asUser, _options.Value.PreviewRowLimit, ct);
    }

    private async Task<MaskingExecutionResult> ExecuteAsync(MaskingProfile profile, bool remove, CancellationToken ct)
    {
        // Re-read live schema just before execution so the script matches reality.
        var (plan, engine) = await BuildPlanAsync(profile, ct, forceRefresh: true);
        var script = remove ? engine.BuildRemoveScript(plan) : engine.BuildApplyScript(plan);
        var connection = await FindConnectionAsync(profile.ConnectionName, ct);

        MaskingExecutionResult result;
        // Only opening the connection and executing the script are guarded. Their exceptions
        // become a failed result, with StatementsExecuted left at its default.
        try
        {
            await using var db = engine.CreateConnection(connection.ConnectionString);
            result = await engine.ExecuteAsync(db, script, ct);
        }
        catch (Exception ex)
        {
            result = new MaskingExecutionResult
            {
                Success = false,
                Error = ex.Message,
                Script = script,
                TotalStatements = script.Statements.Count
            };
        }

        _logger.LogInformation("DalmeBex {Action} of profile {Profile} on {Connection}: {Result} ({Count}/{Total} statements)",
            remove ? "remove" : "apply", profile.Name, profile.ConnectionName,
            result.Success ? "success" : "failed", result.StatementsExecuted, result.TotalStatements);

        // The scripts change database objects, so the cached entry is dropped. It is keyed with
        // engine.Type, matching the key LoadAsync used.
        _cache.Invalidate(CacheKey(profile.ConnectionName, engine.Type));

        // A profile with an Id of zero or less is treated as unsaved: no status is written and the
        // audit gets a null ProfileId.
        if (profile.Id > 0)
        {
            // Successful remove returns the profile to Draft, successful apply marks it Applied,
            // and any failure marks it Failed. LastAppliedAt changes only on a successful apply.
            profile.Status = result.Success ? remove ? ProfileStatus.Draft : ProfileStatus.Applied
                : ProfileStatus.Failed;
            if (result.Success && !remove)
            {
                profile.LastAppliedAt = DateTimeOffset.UtcNow;
            }

            // On failure or remove, the previous LastAppliedAt value is persisted unchanged.
            await _store.UpdateStatusAsync(profile.Id, profile.Status, profile.LastAppliedAt, ct);
        }

        // The full script text is audited even when execution failed.
        await _store.AddAuditAsync(new MaskingAuditEntry
        {
            Action = remove ? AuditAction.Remove : AuditAction.Apply,
            ProfileId = profile.Id > 0 ? profile.Id : null,
            ProfileName = profile.Name,
            ConnectionName = profile.ConnectionName,
            PerformedBy = await _userAccessor.GetCurrentUserAsync(),
            Success = result.Success,
            StatementsExecuted = result.StatementsExecuted,
            Script = script.ToText(),
            Error = result.Error
        }, ct);

        return result;
    }

    private async Task<(MaskingPlan Plan, IDatabaseMaskingProvider Engine)> BuildPlanAsync(
        MaskingProfile profile, CancellationToken ct, bool forceRefresh = false)
    {
        var (_, engine) = await ResolveAsync(profile.ConnectionName, profile.Provider, ct);
        // Passing engine.Type rather than profile.Provider means LoadAsync does not run provider
        // detection a second time.
        var (schema, users) = await LoadAsync(profile.ConnectionName, engine.Type, forceRefresh, ct);
        return (new MaskingPlan { Profile = profile, Schema = schema, AllUsers = users }, engine);
    }

    private async Task<(DatabaseSchema Schema, IReadOnlyList<DatabaseUser> Users)> LoadAsync(
        string connectionName, DatabaseProviderType provider, bool forceRefresh, CancellationToken ct)
    {
        // Resolution is repeated here to get the connection string for a cache miss.
        var (connection, engine) = await ResolveAsync(connectionName, provider, ct);
        var key = CacheKey(connectionName, engine.Type);
        if (!forceRefresh && _cache.TryGet(key, out var cachedSchema, out var cachedUsers))
        {
            // A cache hit returns both parts together; the null-forgiving operators rely on TryGet
            // setting both when it returns true.
            return (cachedSchema!, cachedUsers!);
        }

        await using var db = engine.CreateConnection(connection.ConnectionString);
        // Schema and users are read one after the other over the same connection object.
        var schema = await engine.GetSchemaAsync(db, ct);
        var users = await engine.GetUsersAsync(db, ct);
        // A forced refresh still overwrites the cache, so later unforced reads see the fresh data.
        _cache.Set(key, schema, users);
        return (schema, users);
    }

    private async Task<(MaskingConnection Connection, IDatabaseMaskingProvider Engine)> ResolveAsync(
        string connectionName, DatabaseProviderType provider, CancellationToken ct)
    {
        var connection = await FindConnectionAsync(connectionName, ct);
        // An Unknown provider triggers detection, which fetches the connection list again by name.
        var type = provider != DatabaseProviderType.Unknown ? provider : await DetectProviderAsync(connectionName, ct);
        if (type == DatabaseProviderType.Unknown)
        {
            throw new MaskingException(MaskingErrorCodes.ProviderNotDetected,
                "Could not detect the database type of connection '" + connectionName + "'. Select it explicitly.", connectionName);
        }

        // The error names the missing type and the registration call expected for it.
        var engine = GetProvider(type)
            ?? throw new MaskingException(MaskingErrorCodes.ProviderNotInstalled,
                $"No provider registered for {type}. Install the DalmeBex.{type} package and call .Add{type}() after AddDalmeBex().", type);
        return (connection, engine);
    }

    private async Task<MaskingConnection> FindConnectionAsync(string connectionName, CancellationToken ct)
    {
        var connections = await _connections.GetConnectionsAsync(ct);
        // Matching ignores case, and the first match wins if several connections share a name.
        return connections.FirstOrDefault(c => string.Equals(c.Name, connectionName, StringComparison.OrdinalIgnoreCase))
            ?? throw new MaskingException(MaskingErrorCodes.ConnectionNotRegistered,
                "Connection '" + connectionName + "' is not registered.", connectionName);
    }

    /// <summary>
    /// The key joins the type and the name with a pipe. The name is used as given, so names
    /// differing only in case get separate cache entries even though lookup ignores case.
    /// </summary>
    private static string CacheKey(string connectionName, DatabaseProviderType type)
        => $"{type}|{connectionName}";
}
