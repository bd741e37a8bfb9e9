/*
 * Repeats the main jobs through UseRemoteServer, against a backend hosted in the test process by
 * WebApplicationFactory. The client provider holds only the backend's address and key.
 * Connections, providers, schema, apply, preview, remove and the profile store are all answered by
 * the backend, which reaches the shop database through its own configuration. The failure test
 * checks that a bad key, an unknown connection and an unreachable address each come back as a
 * MaskingException with its own code.
 */
using System.Net;
using System.Net.Sockets;
using DalmeBex.Models;
using DalmeBex.Services;
using DalmeBex.Store;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DalmeBex.Tests;

/// <summary>
/// The jobs through UseRemoteServer, against the backend stand-in (stubs/Backend) hosted here with the
/// connection "shop" in its ConnectionStrings.
/// </summary>
public sealed class RemoteTests : IClassFixture<ShopDatabase>, IDisposable
{
    /// <summary>
    /// The backend is configured through settings: the API key the client must send, the shop
    /// connection string, and a temporary SQLite file for its profile store.
    /// </summary>
    readonly WebApplicationFactory<Program> _backend = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
        .UseSetting("ApiKey", "test-key")
        .UseSetting("ConnectionStrings:shop", ShopDatabase.ConnectionString)
        .UseSetting("StoreConnection", $"Data Source={Path.GetTempFileName()}"));

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// Each call builds a client host over the factory's HttpClient, so requests never go through a
    /// real socket. A key other than test-key can be passed to test rejection.
    /// </summary>
    ServiceProvider Remote(string key = "test-key") => Host.Build(builder: b => b.UseRemoteServer(_backend.CreateClient(), key));

    [Fact]
    public async Task Apply_preview_and_remove_run_on_the_backend()
    {
        using var sp = Remote();
        var service = sp.Get<IMaskingService>();
        var store = sp.Get<IMaskingProfileStore>();
        // The backend's ConnectionStrings are the only source of connections, so only "shop" is
        // listed.
        Assert.Equal(["shop"], (await service.GetConnectionsAsync()).Select(c => c.Name));
        Assert.Equal(DatabaseProviderType.PostgreSql, Assert.Single(service.Providers).Type);
        Assert.Equal(DatabaseProviderType.PostgreSql, await service.DetectProviderAsync("shop"));

        var profile = await store.SaveProfileAsync(ShopDatabase.Profile("remote"));
        Assert.Equal(profile.Id, (await store.GetProfileByNameAsync("remote"))!.Id);
        var applied = await service.ApplyAsync(profile);
        Assert.True(applied.Success, applied.Error);
        // Status and LastAppliedAt are updated on the profile object that was passed in, not just
        // in the backend's store.
        Assert.Equal(ProfileStatus.Applied, profile.Status);
        Assert.NotNull(profile.LastAppliedAt);
        Assert.Equal("email()", (await service.GetSchemaAsync("shop")).FindColumn("shop", "customers", "email")!.ExistingMask);

        var row = (await service.PreviewDataAsync(profile, "shop", "customers", "dalmebex_clerk")).Rows[0];
        // The id is expected as the decimal 1m here, while the direct PostgreSQL preview expects
        // the int 1.
        Assert.Equal([1m, "aXXX@XXXX.com", "XXX-00", "0x01"], new[] { row[0], row[1], row[2], row[4] });

        Assert.True((await service.RemoveAsync(profile)).Success);
        Assert.Equal(ProfileStatus.Draft, profile.Status);
        var audit = await store.GetAuditAsync(profile.Id);
        Assert.Equal([AuditAction.Remove, AuditAction.Apply], audit.Select(a => a.Action));
        // Every audit entry records the client process's user name, as seen by the test.
        Assert.All(audit, a => Assert.Equal(Environment.UserName, a.PerformedBy));

        await store.DeleteProfileAsync(profile.Id);
        Assert.Null(await store.GetProfileAsync(profile.Id));
    }

    [Fact]
    public async Task Failures_come_back_as_masking_exceptions()
    {
        using var wrongKey = Remote("wrong-key");
        // A wrong key is reported as BackendUnauthorized on the first call.
        Assert.Equal(MaskingErrorCodes.BackendUnauthorized, (await Host.Fails(() => wrongKey.Get<IMaskingService>().GetConnectionsAsync())).Error.Code);

        using var sp = Remote();
        var unknown = (await Host.Fails(() => sp.Get<IMaskingService>().GetSchemaAsync("nope"))).Error;
        // The error's code, text and single argument all arrive intact from the backend.
        Assert.Equal((MaskingErrorCodes.ConnectionNotRegistered, "Connection 'nope' is not registered.", "nope"),
            (unknown.Code, unknown.Text, Assert.Single(unknown.Args)));

        // Binding to port 0 makes the system pick a free port. Stopping the listener leaves that
        // port with nothing listening, so the client's call gets BackendUnreachable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var nowhere = Host.Build(builder: b => b.UseRemoteServer(new Uri($"http://localhost:{port}/"), "test-key"));
        Assert.Equal(MaskingErrorCodes.BackendUnreachable, (await Host.Fails(() => nowhere.Get<IMaskingService>().GetConnectionsAsync())).Error.Code);
    }
}
