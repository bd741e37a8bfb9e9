// Stand-in for the standalone masking backend (the MapDalmeBexApi host), which is not part of this
// library and can't be had here. It does the real work by hosting the library itself: its masking
// connections are its ConnectionStrings settings, the PostgreSQL stand-in provider runs them, and
// profiles and the audit log are kept in SQLite (setting StoreConnection). It answers the routes that
// RemoteMaskingClient, RemoteMaskingService and RemoteMaskingProfileStore call, under
// RemoteContract.DefaultPrefix, for requests that carry the key of the setting ApiKey.
// Run: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --ApiKey <key> --ConnectionStrings:<name> "<connection string>"
using System.Text.Json.Serialization;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.PostgreSql;
using DalmeBex.Remote;
using DalmeBex.Services;
using DalmeBex.Store;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // As RemoteContract.JsonOptions: web defaults, enums as strings, nulls left out.
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
builder.Services.AddHttpContextAccessor();
builder.Services.AddDalmeBex(o => o.IncludeConfigurationConnectionStrings = true)
    .AddProvider<PostgreSqlMaskingProvider>()
    .UseStore(o => o.UseSqlite(builder.Configuration["StoreConnection"] ?? "Data Source=dalmebex-backend.db"))
    .UseUserAccessor<HeaderUserAccessor>();

var app = builder.Build();
var apiKey = app.Configuration["ApiKey"] ?? throw new InvalidOperationException("Set the ApiKey setting.");
await app.Services.MigrateDalmeBexStoreAsync();

var api = app.MapGroup(RemoteContract.DefaultPrefix).AddEndpointFilter(async (context, next) =>
{
    if (context.HttpContext.Request.Headers[RemoteContract.ApiKeyHeader] != apiKey) return Results.Unauthorized();
    try
    {
        return await next(context);
    }
    catch (Exception ex) when (ex is IMaskingError error)
    {
        // The code and arguments travel beside the message, so the client rebuilds the same MaskingException.
        return Results.Problem(detail: error.Error.Text, statusCode: StatusCodes.Status400BadRequest,
            extensions: new Dictionary<string, object?>
            {
                [RemoteContract.ErrorCodeField] = error.Error.Code,
                [RemoteContract.ErrorArgsField] = error.Error.Args,
            });
    }
});

api.MapGet("providers", (IMaskingService masking) => masking.Providers.Select(p => new ProviderInfo(p.Type, p.DisplayName,
    p.MaskingTechnology, p.Requirements, p.SupportedFunctions.ToList(), p.SupportsTransactionalScripts, p.SupportsImpersonatedPreview)));
api.MapGet("connections", async (IMaskingService masking, CancellationToken ct) =>
    (await masking.GetConnectionsAsync(ct)).Select(c => new MaskingConnectionInfo(c.Name, c.Provider)));
api.MapGet("connections/{name}/provider", (string name, IMaskingService masking, CancellationToken ct) =>
    masking.DetectProviderAsync(name, ct));
api.MapPost("connections/{name}/test", async (string name, DatabaseProviderType provider, IMaskingService masking, CancellationToken ct) =>
{
    var (success, message) = await masking.TestConnectionAsync(name, provider, ct);
    return new ConnectionTestResult(success, message);
});
api.MapGet("connections/{name}/schema", (string name, DatabaseProviderType provider, bool refresh, IMaskingService masking, CancellationToken ct) =>
    masking.GetSchemaAsync(name, provider, refresh, ct));
api.MapGet("connections/{name}/users", (string name, DatabaseProviderType provider, bool refresh, IMaskingService masking, CancellationToken ct) =>
    masking.GetUsersAsync(name, provider, refresh, ct));
api.MapPost("script", (bool remove, MaskingProfile profile, IMaskingService masking, CancellationToken ct) =>
    masking.GenerateScriptAsync(profile, remove, ct));
api.MapPost("apply", async (MaskingProfile profile, IMaskingService masking, CancellationToken ct) =>
    Executed(profile, await masking.ApplyAsync(profile, ct)));
api.MapPost("remove", async (MaskingProfile profile, IMaskingService masking, CancellationToken ct) =>
    Executed(profile, await masking.RemoveAsync(profile, ct)));
api.MapPost("preview", (PreviewRequest request, IMaskingService masking, CancellationToken ct) =>
    masking.PreviewDataAsync(request.Profile!, request.Schema, request.Table, request.AsUser, ct));

api.MapGet("profiles", (IMaskingProfileStore store, CancellationToken ct) => store.GetProfilesAsync(ct));
api.MapGet("profiles/{id:int}", (int id, IMaskingProfileStore store, CancellationToken ct) => store.GetProfileAsync(id, ct));
api.MapGet("profiles/by-name/{name}", (string name, IMaskingProfileStore store, CancellationToken ct) => store.GetProfileByNameAsync(name, ct));
api.MapPost("profiles", (MaskingProfile profile, IMaskingProfileStore store, CancellationToken ct) => store.SaveProfileAsync(profile, ct));
api.MapDelete("profiles/{id:int}", async (int id, IMaskingProfileStore store, CancellationToken ct) =>
{
    await store.DeleteProfileAsync(id, ct);
    return Results.NoContent();
});
api.MapPut("profiles/{id:int}/status", async (int id, StatusUpdate update, IMaskingProfileStore store, CancellationToken ct) =>
{
    await store.UpdateStatusAsync(id, update.Status, update.LastAppliedAt, ct);
    return Results.NoContent();
});
api.MapPost("audit", async (MaskingAuditEntry entry, IMaskingProfileStore store, CancellationToken ct) =>
{
    await store.AddAuditAsync(entry, ct);
    return Results.NoContent();
});
api.MapGet("audit", (int? profileId, int? take, IMaskingProfileStore store, CancellationToken ct) =>
    store.GetAuditAsync(profileId, take ?? 200, ct));

app.Run();

static ExecutionResponse Executed(MaskingProfile profile, MaskingExecutionResult result) =>
    new(result, profile.Status, profile.LastAppliedAt);

/// <summary>The calling user, as RemoteMaskingClient sends it (escaped) in RemoteContract.UserHeader.</summary>
sealed class HeaderUserAccessor(IHttpContextAccessor http) : IMaskingUserAccessor
{
    public Task<string?> GetCurrentUserAsync() => Task.FromResult(
        http.HttpContext?.Request.Headers[RemoteContract.UserHeader].FirstOrDefault() is { } user ? Uri.UnescapeDataString(user) : null);
}

/// <summary>Lets the tests host this program.</summary>
public partial class Program;
