/*
 * Builds a service provider the same way for every test, with configuration optional, and adds two
 * short helpers: one that expects a MaskingException and one that resolves a service.
 */
using DalmeBex.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalmeBex.Tests;

/// <summary>Wires the library as a host does: a ServiceCollection, AddLogging, AddDalmeBex.</summary>
static class Host
{
    public static ServiceProvider Build(Action<DalmeBexOptions>? options = null, Action<DalmeBexBuilder>? builder = null,
        IConfiguration? configuration = null)
    {
        var services = new ServiceCollection().AddLogging();
        if (configuration is not null) services.AddSingleton(configuration);
        var dalmeBex = services.AddDalmeBex(options);
        builder?.Invoke(dalmeBex);
        // With ValidateScopes on, resolving a scoped service from the root provider throws, so Get
        // resolves through a scope.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }

    public static async Task<Models.MaskingException> Fails(Func<Task> call) => await Assert.ThrowsAsync<Models.MaskingException>(call);

    /// <summary>
    /// Each call opens a new scope, so two Get calls for a scoped service return separate
    /// instances.
    /// </summary>
    public static T Get<T>(this ServiceProvider sp) where T : notnull => sp.CreateScope().ServiceProvider.GetRequiredService<T>();
}
