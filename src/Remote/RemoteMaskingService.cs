using DalmeBex.Configuration;
using DalmeBex.Detection;
using DalmeBex.Models;
using DalmeBex.Providers;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Remote;

/// <summary>
/// <see cref="IMaskingService"/> for WASM hosts: every database and EF Core call is forwarded to the
/// masking API. <see cref="SuggestRules"/> is the only local operation (it runs the host's own
/// <see cref="SensitiveColumnDetector"/> patterns over a schema the backend already returned).
/// </summary>
public sealed class RemoteMaskingService : IMaskingService
{
    private readonly RemoteMaskingClient client;
    private readonly IMaskingUserAccessor userAccessor;
    private readonly Microsoft.Extensions.Options.IOptions<Configuration.DalmeBexOptions> options;

    public RemoteMaskingService(
        RemoteMaskingClient client,
        IMaskingUserAccessor userAccessor,
        Microsoft.Extensions.Options.IOptions<Configuration.DalmeBexOptions> options)
    {
        this.client = client;
        this.userAccessor = userAccessor;
        this.options = options;
    }

    /// <summary>
    /// Each read builds new wrappers over the client's cached provider list, so results reflect
    /// whatever GetConnectionsAsync last fetched.
    /// </summary>
    public IReadOnlyList<IDatabaseMaskingProvider> Providers =>
        client.CachedProviders.Select<ProviderInfo, IDatabaseMaskingProvider>(p => new RemoteProviderInfo(p)).ToList();

    public IDatabaseMaskingProvider? GetProvider(Models.DatabaseProviderType type)
    {
        ProviderInfo? info = client.CachedProviders.FirstOrDefault(p => p.Type == type);
        return info is null ? null : new RemoteProviderInfo(info);
    }

    public async Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct = default)
    {
        string? user = await userAccessor.GetCurrentUserAsync();
        await client.GetProvidersAsync(user, ct); // also refreshes the client's provider cache
        List<MaskingConnectionInfo>? connections = await client.GetAsync<List<MaskingConnectionInfo>>("connections", user, ct);
        // Only names come back, so ConnectionString is left empty and every later call addresses
        // the connection by name. A null body fails here instead of yielding an empty list.
        return connections!.Select(c => new MaskingConnection(c.Name, ConnectionString: "", c.Provider)).ToList();
    }

    public async Task<Models.DatabaseProviderType> DetectProviderAsync(string connectionName, CancellationToken ct = default) =>
        await client.GetAsync<Models.DatabaseProviderType>($"connections/{Esc(connectionName)}/provider", await User(), ct);

    public async Task<(bool Success, string Message)> TestConnectionAsync(
        string connectionName, Models.DatabaseProviderType provider = Models.DatabaseProviderType.Unknown, CancellationToken ct = default)
    {
        ConnectionTestResult result = await client.PostAsync<ConnectionTestResult>(
            $"connections/{Esc(connectionName)}/test?provider={provider}", body: null, await User(), ct);
        return (result.Success, result.Message);
    }

    public async Task<Models.DatabaseSchema> GetSchemaAsync(
        string connectionName, Models.DatabaseProviderType provider = Models.DatabaseProviderType.Unknown,
        bool forceRefresh = false, CancellationToken ct = default) =>
        await client.GetAsync<Models.DatabaseSchema>(
            $"connections/{Esc(connectionName)}/schema?provider={provider}&refresh={forceRefresh}", await User(), ct);

    public async Task<IReadOnlyList<Models.DatabaseUser>> GetUsersAsync(
        string connectionName, Models.DatabaseProviderType provider = Models.DatabaseProviderType.Unknown,
        bool forceRefresh = false, CancellationToken ct = default)
    {
        List<Models.DatabaseUser>? users = await client.GetAsync<List<Models.DatabaseUser>>(
            $"connections/{Esc(connectionName)}/users?provider={provider}&refresh={forceRefresh}", await User(), ct);
        return users!;
    }

    public IReadOnlyList<Models.MaskingSuggestion> SuggestRules(Models.DatabaseSchema schema) =>
        new SensitiveColumnDetector(options.Value.SensitivePatterns).Suggest(schema);

    public async Task<Models.MaskingScript> GenerateScriptAsync(
        Models.MaskingProfile profile, bool remove = false, CancellationToken ct = default) =>
        await client.PostAsync<Models.MaskingScript>($"script?remove={remove}", profile, await User(), ct);

    public Task<Models.MaskingExecutionResult> ApplyAsync(Models.MaskingProfile profile, CancellationToken ct = default) => ExecuteAsync(profile, "apply", ct);

    public Task<Models.MaskingExecutionResult> RemoveAsync(Models.MaskingProfile profile, CancellationToken ct = default) => ExecuteAsync(profile, "remove", ct);

    public async Task<Models.DataPreview> PreviewDataAsync(
        Models.MaskingProfile profile, string? schema, string table, string? asUser, CancellationToken ct = default)
    {
        Models.DataPreview preview = await client.PostAsync<Models.DataPreview>(
            "preview", new PreviewRequest(profile, schema, table, asUser), await User(), ct);
        RemoteMaskingClient.Normalize(preview);
        return preview;
    }

    private async Task<Models.MaskingExecutionResult> ExecuteAsync(Models.MaskingProfile profile, string action, CancellationToken ct)
    {
        // The action string is also the endpoint path, "apply" or "remove", so it must match a
        // backend route.
        ExecutionResponse response = await client.PostAsync<ExecutionResponse>(action, profile, await User(), ct);
        // Mirror the result onto the caller's profile.
        if (profile.Id > 0)
        {
            // This only runs for profiles with a positive Id. An unsaved profile with Id 0 keeps
            // its Status and LastAppliedAt unchanged and only receives the returned result.
            profile.Status = response.Status;
            profile.LastAppliedAt = response.LastAppliedAt;
        }

        return response.Result;
    }

    /// <summary>
    /// The user is looked up on every request, so a change of user applies to the next call without
    /// rebuilding the service.
    /// </summary>
    private Task<string?> User() => userAccessor.GetCurrentUserAsync();

    private static string Esc(string value) => Uri.EscapeDataString(value);
}

/// <summary>
/// <see cref="IMaskingProfileStore"/> for WASM hosts — the saved-profile catalogue and run history
/// live on the backend.
/// </summary>
public sealed class RemoteMaskingProfileStore : IMaskingProfileStore
{
    private readonly RemoteMaskingClient client;
    private readonly IMaskingUserAccessor userAccessor;

    public RemoteMaskingProfileStore(RemoteMaskingClient client, IMaskingUserAccessor userAccessor)
    {
        this.client = client;
        this.userAccessor = userAccessor;
    }

    public async Task<IReadOnlyList<Models.MaskingProfile>> GetProfilesAsync(CancellationToken ct = default) =>
        await client.GetAsync<List<Models.MaskingProfile>>("profiles", await User(), ct);

    public async Task<Models.MaskingProfile?> GetProfileAsync(int id, CancellationToken ct = default) =>
        await client.GetAsync<Models.MaskingProfile?>($"profiles/{id}", await User(), ct);

    public async Task<Models.MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct = default) =>
        await client.GetAsync<Models.MaskingProfile?>($"profiles/by-name/{Uri.EscapeDataString(name)}", await User(), ct);

    public async Task<Models.MaskingProfile> SaveProfileAsync(Models.MaskingProfile profile, CancellationToken ct = default) =>
        await client.PostAsync<Models.MaskingProfile>("profiles", profile, await User(), ct);

    public async Task DeleteProfileAsync(int id, CancellationToken ct = default) =>
        await client.SendAsync(HttpMethod.Delete, $"profiles/{id}", body: null, await User(), ct);

    public async Task UpdateStatusAsync(int id, Models.ProfileStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct = default) =>
        await client.SendAsync(HttpMethod.Put, $"profiles/{id}/status", new StatusUpdate(status, lastAppliedAt), await User(), ct);

    public async Task AddAuditAsync(Models.MaskingAuditEntry entry, CancellationToken ct = default) =>
        await client.SendAsync(HttpMethod.Post, "audit", entry, await User(), ct);

    public async Task<IReadOnlyList<Models.MaskingAuditEntry>> GetAuditAsync(int? profileId = null, int take = 200, CancellationToken ct = default) =>
        await client.GetAsync<List<Models.MaskingAuditEntry>>($"audit?take={take}{(profileId is null ? "" : $"&profileId={profileId}")}", await User(), ct);

    private Task<string?> User() => userAccessor.GetCurrentUserAsync();
}
