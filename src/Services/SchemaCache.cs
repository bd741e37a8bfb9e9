/*
 * Caches a loaded schema and its user list under a case-insensitive key. An entry counts as valid
 * until the schema's own LoadedAt is older than the configured SchemaCacheDuration.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using DalmeBex.Configuration;
using DalmeBex.Models;

namespace DalmeBex.Services
{
    public sealed class SchemaCache(IOptions<DalmeBexOptions> options)
    {
        private readonly ConcurrentDictionary<string, (DatabaseSchema Schema, IReadOnlyList<DatabaseUser> Users)> _items = new(StringComparer.OrdinalIgnoreCase);

        public bool TryGet(string key, out DatabaseSchema? schema, out IReadOnlyList<DatabaseUser>? users)
        {
            // Expired entries are reported as misses but stay stored. Example: LoadedAt 10:00 with
            // a 5-minute duration hits at 10:04 and misses at 10:05.
            if (_items.TryGetValue(key, out var item) && DateTimeOffset.UtcNow - item.Schema.LoadedAt < options.Value.SchemaCacheDuration)
            { (schema, users) = item; return true; }
            schema = null; users = null; return false;
        }
        /// <summary>
        /// Overwrites any entry. Its age still comes from schema.LoadedAt, not from the time of
        /// this call.
        /// </summary>
        public void Set(string key, DatabaseSchema schema, IReadOnlyList<DatabaseUser> users) => _items[key] = (schema, users);
        public void Invalidate(string key) => _items.TryRemove(key, out _);
    }
}
