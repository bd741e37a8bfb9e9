using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
namespace DalmeBex.Store
{
    /// <summary>Explicit migration helpers for the library-owned store.</summary>
    public static class StoreMigrationExtensions
    {
        /// <summary>Applies pending migrations to the default store. Call from an explicit startup/setup flow.</summary>
        public static async Task MigrateDalmeBexStoreAsync(this IServiceProvider services, CancellationToken ct = default)
        {
            // Throws if no context factory is registered. The context is created and disposed
            // here, outside any request scope.
            var factory = services.GetRequiredService<IDbContextFactory<MaskingStoreDbContext>>();
            // Applies every pending migration in order.
            await using var db = await factory.CreateDbContextAsync(ct); await db.Database.MigrateAsync(ct);
        }
    }
}
