/*
 * Implements the masking service and the profile store for hosts that reach the database only
 * through an HTTP backend. Each call becomes a request on the shared RemoteMaskingClient, tagged
 * with the current user fetched from the user accessor at call time. Connection and profile names
 * are URL-escaped into the path, and enums and flags go into the query string. Provider
 * descriptions come from the client's cached provider list, which GetConnectionsAsync asks the
 * client to refresh before it lists connections. Apply and remove copy the returned status back
 * onto the caller's profile object.
 */
using Microsoft.Extensions.Options;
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
    /// <summary>
    /// Read only by SuggestRules, which takes the sensitive-column patterns from it.
    /// </summary>
    private readonly IOptions<DalmeBexOptions> options;

    public RemoteMaskingService(
        RemoteMaskingClient client,
        IMaskingUserAccessor userAccessor,
        IOptions<DalmeBexOptions> options)
    {
        this.client = client;
        this.userAccessor = userAccessor;
        this.options = options;
    }

    /// <summary>
    /// Builds a new list of fresh wrappers on every access, in the order of the client's cache, so
    /// callers should not rely on getting the same instances back.
    /// </summary>
    public IReadOnlyList<IDatabaseMaskingProvider> Providers =>
        client.CachedProviders.Select<ProviderInfo, IDatabaseMaskingProvider>(p => new RemoteProviderInfo(p)).ToList();

    public IDatabaseMaskingProvider? GetProvider(DatabaseProviderType type)
    {
        // Picks the first cached entry for the requested type and returns null when the cache has
        // none.
        ProviderInfo? info = client.CachedProviders.FirstOrDefault(p => p.Type == type);
        return info is null ? null : new RemoteProviderInfo(info);
    }

    public async Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct = default)
    {
        // The user is resolved once here and sent with both requests that follow.
        string? user = await userAccessor.GetCurrentUserAsync();
        await client.GetProvidersAsync(user, ct); // also refreshes the client's provider cache
        List<MaskingConnectionInfo>? connections = await client.GetAsync<List<MaskingConnectionInfo>>("connections", user, ct);
        // The returned connections always carry an empty connection string, so only the name and
        // provider reach the host.
        return connections!.Select(c => new MaskingConnection(c.Name, ConnectionString: "", c.Provider)).ToList();
    }

    public async Task<DatabaseProviderType> DetectProviderAsync(string connectionName, CancellationToken ct = default) =>
        await client.GetAsync<DatabaseProviderType>($"connections/{Esc(connectionName)}/provider", await User(), ct);

    public async Task<(bool Success, string Message)> TestConnectionAsync(
        string connectionName, DatabaseProviderType provider = DatabaseProviderType.Unknown, CancellationToken ct = default)
    {
        // The test has no request body. An enum interpolates as its name, so connection "Sales DB"
        // with the default provider becomes "connections/Sales%20DB/test?provider=Unknown".
        ConnectionTestResult result = await client.PostAsync<ConnectionTestResult>(
            $"connections/{Esc(connectionName)}/test?provider={provider}", body: null, await User(), ct);
        return (result.Success, result.Message);
    }

    /// <summary>
    /// forceRefresh interpolates as "True" or "False", which the backend receives verbatim in the
    /// refresh parameter.
    /// </summary>
    public async Task<DatabaseSchema> GetSchemaAsync(
        string connectionName, DatabaseProviderType provider = DatabaseProviderType.Unknown,
        bool forceRefresh = false, CancellationToken ct = default) =>
        await client.GetAsync<DatabaseSchema>(
            $"connections/{Esc(connectionName)}/schema?provider={provider}&refresh={forceRefresh}", await User(), ct);

    public async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(
        string connectionName, DatabaseProviderType provider = DatabaseProviderType.Unknown,
        bool forceRefresh = false, CancellationToken ct = default)
    {
        List<DatabaseUser>? users = await client.GetAsync<List<DatabaseUser>>(
            $"connections/{Esc(connectionName)}/users?provider={provider}&refresh={forceRefresh}", await User(), ct);
        return users!;
    }

    /// <summary>
    /// Builds a new detector from the current options value on each call and makes no backend
    /// request.
    /// </summary>
    public IReadOnlyList<MaskingSuggestion> SuggestRules(DatabaseSchema schema) =>
        new SensitiveColumnDetector(options.Value.SensitivePatterns).Suggest(schema);

    public async Task<MaskingScript> GenerateScriptAsync(
        MaskingProfile profile, bool remove = false, CancellationToken ct = default) =>
        await client.PostAsync<MaskingScript>($"script?remove={remove}", profile, await User(), ct);

    /// <summary>
    /// The action string doubles as the endpoint path, here "apply".
    /// </summary>
    public Task<MaskingExecutionResult> ApplyAsync(MaskingProfile profile, CancellationToken ct = default) => ExecuteAsync(profile, "apply", ct);

    public Task<MaskingExecutionResult> RemoveAsync(MaskingProfile profile, CancellationToken ct = default) => ExecuteAsync(profile, "remove", ct);

    public async Task<DataPreview> PreviewDataAsync(
        MaskingProfile profile, string? schema, string table, string? asUser, CancellationToken ct = default)
    {
        // The schema, table and impersonated user travel in the request body together with the
        // whole profile.
        DataPreview preview = await client.PostAsync<DataPreview>(
            "preview", new PreviewRequest(profile, schema, table, asUser), await User(), ct);
        RemoteMaskingClient.Normalize(preview);
        return preview;
    }

    private async Task<MaskingExecutionResult> ExecuteAsync(MaskingProfile profile, string action, CancellationToken ct)
    {
        // The profile is sent as the request body, and the response bundles the execution result
        // with the profile's new status and timestamp.
        ExecutionResponse response = await client.PostAsync<ExecutionResponse>(action, profile, await User(), ct);
        // Mirror the result onto the caller's profile.
        if (profile.Id > 0)
        {
            // Reached only when Id is positive, so a profile with Id 0 keeps its old Status and
            // LastAppliedAt even though the backend ran it.
            profile.Status = response.Status;
            profile.LastAppliedAt = response.LastAppliedAt;
        }

        return response.Result;
    }

    /// <summary>
    /// Not cached, so each request reflects whoever the accessor reports at that moment.
    /// </summary>
    private Task<string?> User() => userAccessor.GetCurrentUserAsync();

    /// <summary>
    /// Percent-encodes reserved characters, including slashes, so a name like "a/b" stays the
    /// single path segment "a%2Fb".
    /// </summary>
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

    public async Task<IReadOnlyList<MaskingProfile>> GetProfilesAsync(CancellationToken ct = default) =>
        await client.GetAsync<List<MaskingProfile>>("profiles", await User(), ct);

    public async Task<MaskingProfile?> GetProfileAsync(int id, CancellationToken ct = default) =>
        await client.GetAsync<MaskingProfile?>($"profiles/{id}", await User(), ct);

    public async Task<MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct = default) =>
        await client.GetAsync<MaskingProfile?>($"profiles/by-name/{Uri.EscapeDataString(name)}", await User(), ct);

    /// <summary>
    /// The backend's returned copy is what callers should keep, since the store returns it rather
    /// than the object passed in.
    /// </summary>
    public async Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile, CancellationToken ct = default) =>
        await client.PostAsync<MaskingProfile>("profiles", profile, await User(), ct);

    public async Task DeleteProfileAsync(int id, CancellationToken ct = default) =>
        await client.SendAsync(HttpMethod.Delete, $"profiles/{id}", body: null, await User(), ct);

    /// <summary>
    /// Status and timestamp are wrapped in a StatusUpdate and sent as the PUT body.
    /// </summary>
    public async Task UpdateStatusAsync(int id, ProfileStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct = default) =>
        await client.SendAsync(HttpMethod.Put, $"profiles/{id}/status", new StatusUpdate(status, lastAppliedAt), await User(), ct);

    public async Task AddAuditAsync(MaskingAuditEntry entry, CancellationToken ct = default) =>
        await client.SendAsync(HttpMethod.Post, "audit", entry, await User(), ct);

    /// <summary>
    /// With no profileId the path is "audit?take=200"; with profileId 7 it becomes
    /// "audit?take=200&amp;profileId=7".
    /// </summary>
    public async Task<IReadOnlyList<MaskingAuditEntry>> GetAuditAsync(int? profileId = null, int take = 200, CancellationToken ct = default) =>
        await client.GetAsync<List<MaskingAuditEntry>>($"audit?take={take}{(profileId is null ? "" : $"&profileId={profileId}")}", await User(), ct);

    private Task<string?> User() => userAccessor.GetCurrentUserAsync();
}
