using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using DalmeBex.Providers;
using DalmeBex.Remote;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Configuration;

/// <summary>Fluent registrar returned by <see cref="ServiceCollectionExtensions.AddDalmeBex"/>.</summary>
public sealed class DalmeBexBuilder
{
    public DalmeBexBuilder(IServiceCollection services) => Services = services;

    public IServiceCollection Services { get; }

    /// <summary>Adds a database masking provider (each provider type is registered once).</summary>
    public DalmeBexBuilder AddProvider<TProvider>() where TProvider : class, IDatabaseMaskingProvider
    {
        // TryAddEnumerable skips a descriptor whose implementation type is already registered.
        // Calling AddProvider<T>() twice leaves one T, while different provider types add up.
        Services.TryAddEnumerable(ServiceDescriptor.Singleton<IDatabaseMaskingProvider, TProvider>());
        return this;
    }

    /// <summary>Stores masking profiles and the audit log through EF Core, configured by this callback.
    /// Replaces the in-memory store.</summary>
    public DalmeBexBuilder UseStore(Action<DbContextOptionsBuilder> configure)
    {
        // The factory is a singleton so the singleton store registered next can depend on it. A
        // scoped factory would fail scope validation there.
        Services.AddDbContextFactory<MaskingStoreDbContext>(configure, ServiceLifetime.Singleton);
        // Replace removes the first IMaskingProfileStore registration, normally the in-memory
        // default. If UseRemoteServer is called after this, its store wins.
        Services.Replace(ServiceDescriptor.Singleton<IMaskingProfileStore, EfMaskingProfileStore>());
        return this;
    }

    /// <summary>Runs masking on a remote backend instead of locally. The masking service and the profile
    /// store are swapped for the relay versions, so the same IMaskingService code runs either way.</summary>
    public DalmeBexBuilder UseRemoteServer(Uri backendUrl, string apiKey, string prefix = RemoteContract.DefaultPrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

        return UseRemoteServer(backendUrl, o =>
        {
            o.ApiKey = apiKey;
            o.Prefix = prefix;
        });
    }

    public DalmeBexBuilder UseRemoteServer(HttpClient httpClient, string apiKey, string prefix = RemoteContract.DefaultPrefix)
    {
        // The client's BaseAddress becomes the backend URL. If it is null, the overload below
        // throws ArgumentNullException.
        return UseRemoteServer(httpClient.BaseAddress, o =>
        {
            o.HttpClient = httpClient;
            o.ApiKey = apiKey;
            o.Prefix = prefix;
        });
    }

    public DalmeBexBuilder UseRemoteServer(Uri backendUrl, Action<RemoteMaskingOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(backendUrl);

        var options = new RemoteMaskingOptions();
        configure(options);

        // A client supplied through the callback is kept; only when none was given is one built
        // here.
        options.HttpClient ??= CreateHttpClient(backendUrl);

        // Options are registered as this single instance, so a second UseRemoteServer call
        // replaces the first one's settings.
        Services.Replace(ServiceDescriptor.Singleton(options));
        Services.TryAddSingleton<RemoteProviderCache>();
        Services.Replace(ServiceDescriptor.Scoped<RemoteMaskingClient, RemoteMaskingClient>());
        // The local MaskingService and the in-memory or EF store are swapped out. The store
        // becomes scoped here, where the defaults are singletons.
        Services.Replace(ServiceDescriptor.Scoped<IMaskingService, RemoteMaskingService>());
        Services.Replace(ServiceDescriptor.Scoped<IMaskingProfileStore, RemoteMaskingProfileStore>());

        return this;
    }

    private static HttpClient CreateHttpClient(Uri backendUrl)
    {
        // SocketsHttpHandler cannot run in the browser. Elsewhere, a five-minute pooled connection
        // lifetime makes connections reopen, so DNS changes are picked up.
        HttpMessageHandler handler = OperatingSystem.IsBrowser()
            ? new HttpClientHandler()                                   // the browser owns the transport
            : new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };

        // The ten-minute timeout replaces HttpClient's 100-second default.
        return new HttpClient(handler)
        {
            BaseAddress = backendUrl,
            Timeout     = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>Replaces the connection resolver.</summary>
    public DalmeBexBuilder UseConnectionResolver<TResolver>() where TResolver : class, IMaskingConnectionResolver
    {
        // Registered as a singleton, so a resolver must not depend on scoped services.
        Services.Replace(ServiceDescriptor.Singleton<IMaskingConnectionResolver, TResolver>());
        return this;
    }

    /// <summary>Replaces the current-user resolver (defaults to <see cref="EnvironmentUserAccessor"/>).</summary>
    public DalmeBexBuilder UseUserAccessor<TAccessor>() where TAccessor : class, IMaskingUserAccessor
    {
        Services.Replace(ServiceDescriptor.Scoped<IMaskingUserAccessor, TAccessor>());
        return this;
    }
}
