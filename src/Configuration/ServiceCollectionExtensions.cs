using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using DalmeBex.Providers;
using DalmeBex.Services;

namespace DalmeBex.Configuration;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the database-masking engine with a default connection resolver, in-memory profile store
    /// and user accessor; hosts can replace them through the returned builder.
    /// </summary>
    public static DalmeBexBuilder AddDalmeBex(this IServiceCollection services,
        Action<DalmeBexOptions>? configure = null)
    {
        // This makes IOptions<DalmeBexOptions> resolvable even when no configure callback
        // is passed.
        services.AddOptions<DalmeBexOptions>();
        if (configure is not null) services.Configure(configure);

        // connection + user resolution (hosts can override by registering their own first)
        services.TryAddSingleton<IMaskingConnectionResolver, OptionsConnectionResolver>();
        // TryAdd keeps any store registered earlier. The builder's UseStore and UseRemoteServer
        // use Replace afterwards, so both ordering styles work.
        services.TryAddSingleton<Store.IMaskingProfileStore, Store.InMemoryMaskingProfileStore>();
        services.TryAddScoped<IMaskingUserAccessor, EnvironmentUserAccessor>();

        // engine
        services.TryAddSingleton<SchemaCache>();
        services.TryAddScoped<IMaskingService, MaskingService>();

        return new DalmeBexBuilder(services);
    }
}
