/*
 * Combines the connections configured in DalmeBexOptions with, if that option is enabled,
 * non-blank entries from the ConnectionStrings configuration section, and returns them sorted by
 * name. When both sources have the same name (ignoring case), the explicit entry wins. A fallback
 * user accessor reports the process's user name.
 */
using Microsoft.Extensions.Configuration; using Microsoft.Extensions.DependencyInjection; using Microsoft.Extensions.Options;
using DalmeBex.Configuration; using DalmeBex.Models;
namespace DalmeBex.Services
{
    /// <summary>Resolves explicit connections plus optional opt-in snapshot from ConnectionStrings.</summary>
    public sealed class OptionsConnectionResolver : IMaskingConnectionResolver
    {
        private readonly IOptions<DalmeBexOptions> _options;
        private readonly IServiceProvider _services;
        public OptionsConnectionResolver(IOptions<DalmeBexOptions> options, IServiceProvider services) {_options=options;_services=services;}
        public Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct = default)
        {
            // Copies the explicit connections into a case-insensitive map, so two configured keys
            // that differ only in case make this constructor throw.
            var items = new Dictionary<string, MaskingConnection>(_options.Value.Connections, StringComparer.OrdinalIgnoreCase);
            // IConfiguration is resolved optionally; if none is registered, only the explicit
            // connections are returned.
            if (_options.Value.IncludeConfigurationConnectionStrings && _services.GetService<IConfiguration>() is { } cfg)
                foreach (var section in cfg.GetSection("ConnectionStrings").GetChildren())
                    if (!string.IsNullOrWhiteSpace(section.Value)
                        && !items.ContainsKey(section.Key)
                        && !_options.Value.ExcludedConfigurationConnections.Contains(section.Key))
                        items[section.Key] = new MaskingConnection(section.Key, section.Value!, DatabaseProviderType.Unknown);
            // The copy is sorted by Name, so callers see a stable order whatever order the sources
            // used.
            return Task.FromResult<IReadOnlyList<MaskingConnection>>(items.Values.OrderBy(c => c.Name).ToList());
        }
    }
    /// <summary>Fallback user accessor using the process user name.</summary>
    public sealed class EnvironmentUserAccessor : IMaskingUserAccessor { public Task<string> GetCurrentUserAsync() => Task.FromResult(Environment.UserName); }
}
