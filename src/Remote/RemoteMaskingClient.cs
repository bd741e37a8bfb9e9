using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DalmeBex.Models;

namespace DalmeBex.Remote;

/// <summary>One masking-capable connection with its engine.</summary>
public sealed record MaskingConnectionInfo(string Name, DatabaseProviderType Provider);

/// <summary>Result of probing a connection.</summary>
public sealed record ConnectionTestResult(bool Success, string? Message);

/// <summary>A preview request for one table, optionally as a given user.</summary>
public sealed record PreviewRequest(MaskingProfile? Profile, string Schema, string Table, string? AsUser);

public sealed record ExecutionResponse(MaskingExecutionResult Result, ProfileStatus Status, DateTimeOffset? LastAppliedAt);

public sealed record StatusUpdate(ProfileStatus Status, DateTimeOffset? LastAppliedAt);

/// <summary>
/// Options for the client of the standalone masking backend.
/// </summary>
public sealed class RemoteMaskingOptions
{
    /// <summary>
    /// Client whose base address points at the <c>MapDalmeBexApi</c> host; the <see cref="Prefix"/> is
    /// appended to it. Your own authentication applies: supply a handler on the client, or set
    /// <see cref="AuthorizeRequest"/>.
    /// </summary>
    public HttpClient? HttpClient { get; set; }

    /// <summary>Route prefix of the backend API. Default <c>"api/dbmasking"</c>.</summary>
    public string Prefix { get; set; } = RemoteContract.DefaultPrefix;

    /// <summary>
    /// Shared secret sent on every request as <c>X-DalmeBex-Key</c>. Must match the backend's <c>ApiKey</c>.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>Optional last-mile shaping of each outgoing request (tokens, signing, tracing) after the defaults.</summary>
    public Func<IServiceProvider, HttpRequestMessage, Task>? AuthorizeRequest { get; set; }
}

/// <summary>The masking-provider list, fetched at most once per scope (the client is scoped).</summary>
public sealed class RemoteProviderCache
{
    /// <summary>
    /// Null means not fetched yet this scope; CachedProviders then reports an empty list.
    /// </summary>
    public IReadOnlyList<ProviderInfo>? Providers { get; set; }
}

/// <summary>
/// Client side of the split deployment: forwards requests over HTTP to a <c>MapDalmeBexApi</c> host.
/// One instance per scope.
/// </summary>
public sealed class RemoteMaskingClient
{
    private readonly RemoteMaskingOptions _options;
    private readonly RemoteProviderCache _cache;
    private readonly IServiceProvider _services;
    private readonly string _prefix;

    public RemoteMaskingClient(RemoteMaskingOptions options, RemoteProviderCache cache, IServiceProvider services)
    {
        // A base address is required because every request URI is built relative to it.
        ArgumentNullException.ThrowIfNull(options.HttpClient?.BaseAddress, "HttpClient.BaseAddress");
        _options = options; _cache = cache; _services = services;
        // Slashes are trimmed so the prefix stays relative; a leading "/" would resolve from the
        // host root and drop the base address path.
        _prefix = options.Prefix.Trim('/');
    }

    /// <summary>The providers fetched so far this scope, if any.</summary>
    public IReadOnlyList<ProviderInfo> CachedProviders => _cache.Providers ?? [];

    /// <summary>Provider list, fetched once per scope then cached.</summary>
    public async Task<IReadOnlyList<ProviderInfo>> GetProvidersAsync(string? user, CancellationToken ct = default)
        => _cache.Providers ??= await SendAsync<List<ProviderInfo>>(HttpMethod.Get, "providers", null, user, ct);

    public Task<T?> GetAsync<T>(string path, string? user, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Get, path, null, user, ct);

    public Task<T?> PostAsync<T>(string path, object? body, string? user, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Post, path, body, user, ct);

    /// <summary>
    /// The body, if any, is read as a JsonElement and discarded.
    /// </summary>
    public Task SendAsync(HttpMethod method, string path, object? body, string? user, CancellationToken ct = default)
        => SendAsync<JsonElement?>(method, path, body, user, ct);

    public async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, string? user, CancellationToken ct = default)
    {
        var http = _options.HttpClient!;
        // Base address + prefix + relative path: the "/" ensures the prefix appends rather than replaces.
        var baseUri = http.BaseAddress!.AbsoluteUri.EndsWith('/') ? http.BaseAddress! : new Uri(http.BaseAddress.AbsoluteUri + "/");
        using var request = new HttpRequestMessage(method, new Uri(baseUri, $"{_prefix}/{path}"));
        if (!string.IsNullOrEmpty(_options.ApiKey))
            request.Headers.Add(RemoteContract.ApiKeyHeader, _options.ApiKey);
        if (!string.IsNullOrEmpty(user))
            request.Headers.Add(RemoteContract.UserHeader, Uri.EscapeDataString(user)); // ASCII header value
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: RemoteContract.JsonOptions);

        // Runs after the key, user and body are set, so the hook sees the final request and can
        // override those headers.
        if (_options.AuthorizeRequest != null) await _options.AuthorizeRequest(_services, request);

        HttpResponseMessage response;
        try { response = await http.SendAsync(request, ct); }
        catch (HttpRequestException ex)
        {
            // Surface the transport failure as a stable, matchable code.
            throw new MaskingException(MaskingMessage.Create(MaskingErrorCodes.BackendUnreachable, $"The masking backend at {baseUri} could not be reached: {ex.Message}", baseUri, ex.Message), ex);
        }
        // The response is disposed only after the error or the body has been read from it.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw await ToExceptionAsync(response, ct);
            // Empty bodies (no content or 204) return default instead of being parsed, so the
            // non-generic SendAsync and void-like endpoints don't fail on JSON reading with
            // nothing to read.
            if (response.Content.Headers.ContentLength == 0 || response.StatusCode == HttpStatusCode.NoContent)
                return default;
            return await response.Content.ReadFromJsonAsync<T>(RemoteContract.JsonOptions, ct);
        }
    }

    /// <summary>
    /// Rebuilds the backend's structured <see cref="MaskingException"/> (code + placeholders) when the body is a
    /// ProblemDetails carrying it; otherwise falls back to a status mapping. Malformed bodies never throw inside a throw.
    /// </summary>
    private static async Task<Exception> ToExceptionAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var content = await response.Content.ReadAsStringAsync(ct);
        string? detail = null, code = null;
        List<string>? args = null;
        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // "detail" wins over "title" when both exist.
                if (doc.RootElement.TryGetProperty("detail", out var d)) detail = d.GetString();
                else if (doc.RootElement.TryGetProperty("title", out var t)) detail = t.GetString();
                if (doc.RootElement.TryGetProperty(RemoteContract.ErrorCodeField, out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
                if (doc.RootElement.TryGetProperty(RemoteContract.ErrorArgsField, out var a) && a.ValueKind == JsonValueKind.Array)
                    args = [.. a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString())];
            }
        }
        catch (JsonException) { /* not ProblemDetails; fall through to status mapping */ }

        // A structured error is rebuilt only when both code and message are present; a code alone
        // is discarded.
        if (code != null && detail != null)
            return new MaskingException(new MaskingMessage(code, detail, args));

        if (detail != null)
        {
            // 401, 403 and 404 keep their coded errors and carry the backend's text; any other
            // status with a message becomes an uncoded InvalidOperationException.
            return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound
                ? StatusError(response, detail)
                : new InvalidOperationException(detail);
        }
        return StatusError(response, null);
    }

    /// <summary>
    /// The default branch is only reached without a detail, so it builds its own message from the
    /// status.
    /// </summary>
    private static MaskingException StatusError(HttpResponseMessage response, string? detail) => new(response.StatusCode switch
    {
        HttpStatusCode.Unauthorized => MaskingMessage.Create(MaskingErrorCodes.BackendUnauthorized, detail ?? "The masking backend rejected the request: sign in again, or check that both applications use the same API key."),
        HttpStatusCode.Forbidden => MaskingMessage.Create(MaskingErrorCodes.BackendForbidden, detail ?? "You are not allowed to manage database masking (the backend authorization policy denied the request)."),
        HttpStatusCode.NotFound => MaskingMessage.Create(MaskingErrorCodes.BackendNotFound, detail ?? $"The masking API was not found at {response.RequestMessage?.RequestUri}. Call app.MapDalmeBexApi() in the backend.", response.RequestMessage?.RequestUri),
        _ => MaskingMessage.Create(MaskingErrorCodes.BackendError, $"The masking backend returned {(int)response.StatusCode} {response.ReasonPhrase}.", $"{(int)response.StatusCode} {response.ReasonPhrase}"),
    });

    /// <summary>
    /// The backend's DataPreview rows arrive as <c>List&lt;object?[]&gt;</c>, so every cell comes back as a
    /// <see cref="JsonElement"/>: collapse each cell to the CLR value its JsonValueKind names.
    /// </summary>
    internal static void Normalize(DataPreview preview)
    {
        foreach (var row in preview.Rows)
            for (var i = 0; i < row.Length; i++)
                row[i] = row[i] is JsonElement e
                    ? e.ValueKind switch
                    {
                        JsonValueKind.String => e.GetString(),
                        JsonValueKind.Number => e.TryGetDecimal(out var d) ? d : e.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null or JsonValueKind.Undefined => null,
                        _ => e.GetRawText(),
                    }
                    : row[i];
    }
}
