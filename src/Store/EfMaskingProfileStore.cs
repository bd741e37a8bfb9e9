/*
 * Keeps profiles, with their rules and users, and audit entries in a database through Entity
 * Framework Core. Each method opens and disposes its own context from the factory. Reads go
 * through a no-tracking query that includes rules and users, so the returned objects are detached.
 * A save replaces the profile's rules and users with new rows. It shares Copy, NameExists and
 * NotFound with the in-memory store.
 */
using Microsoft.EntityFrameworkCore;
using DalmeBex.Models;
using static DalmeBex.Store.InMemoryMaskingProfileStore;

namespace DalmeBex.Store;

/// <summary>
/// Profile store over <see cref="MaskingStoreDbContext"/>, registered by UseStore. Each call uses
/// its own context from the factory, so the store can be a singleton. The tables come from
/// MigrateDalmeBexStoreAsync.
/// </summary>
public sealed class EfMaskingProfileStore : IMaskingProfileStore
{
    private readonly IDbContextFactory<MaskingStoreDbContext> _factory;

    public EfMaskingProfileStore(IDbContextFactory<MaskingStoreDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<MaskingProfile>> GetProfilesAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Profiles come back sorted by name.
        return await Profiles(db).OrderBy(p => p.Name).ToListAsync(ct);
    }

    public async Task<MaskingProfile?> GetProfileAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await Profiles(db).FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await Profiles(db).FirstOrDefaultAsync(p => p.Name == name, ct);
    }

    public async Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The name may not belong to a different profile; the profile's own row is excluded by its
        // id. For example, saving a new profile (Id 0) named "hr" while "hr" is stored as #3
        // throws NameExists.
        if (await db.Profiles.AnyAsync(p => p.Name == profile.Name && p.Id != profile.Id, ct)) throw NameExists(profile.Name);

        // The caller's object is left as it is; rules and users are written anew with the profile.
        var saved = Copy(profile);
        // UpdatedAt is set on the copy, so the caller's profile keeps its old value.
        saved.UpdatedAt = DateTimeOffset.UtcNow;
        // Resetting the ids to 0 makes each rule and user a new row with a database-generated id.
        foreach (var rule in saved.Rules) { rule.Id = 0; rule.ProfileId = saved.Id; }
        foreach (var user in saved.Users) { user.Id = 0; user.ProfileId = saved.Id; }
        // An id above 0 updates the stored profile; 0 or below inserts a new one.
        if (saved.Id > 0)
        {
            // The existing row is loaded with tracking and with its rules and users, so all of
            // them can be changed in the one SaveChanges below.
            var existing = await WithRulesAndUsers(db.Profiles).FirstOrDefaultAsync(p => p.Id == saved.Id, ct)
                ?? throw NotFound(saved.Id);
            db.Rules.RemoveRange(existing.Rules);
            db.ProfileUsers.RemoveRange(existing.Users);
            // SetValues copies only scalar values onto the tracked row; navigations are not
            // copied, so the new rules and users are added separately.
            db.Entry(existing).CurrentValues.SetValues(saved);
            db.Rules.AddRange(saved.Rules);
            db.ProfileUsers.AddRange(saved.Users);
        }
        else
        {
            // Adding the profile also adds the rules and users it holds.
            db.Profiles.Add(saved);
        }
        await db.SaveChangesAsync(ct);
        // After SaveChanges, generated ids are filled in on the tracked instances, which are the
        // objects held by saved.
        return saved;
    }

    public async Task DeleteProfileAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Rules and users are loaded and tracked along with the profile, so the delete covers them
        // too; a missing id throws NotFound.
        var profile = await WithRulesAndUsers(db.Profiles).FirstOrDefaultAsync(p => p.Id == id, ct) ?? throw NotFound(id);
        db.Profiles.Remove(profile);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateStatusAsync(int id, ProfileStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Only two scalar values change, so the rules and users are not loaded.
        var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id, ct) ?? throw NotFound(id);
        profile.Status = status;
        profile.LastAppliedAt = lastAppliedAt;
        await db.SaveChangesAsync(ct);
    }

    public async Task AddAuditAsync(MaskingAuditEntry entry, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The database generates the entry's id, which lands on the caller's object after
        // SaveChanges.
        db.AuditEntries.Add(entry);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<MaskingAuditEntry>> GetAuditAsync(int? profileId = null, int take = 200, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Newest first by id, which every provider can order by.
        return await db.AuditEntries.AsNoTracking()
            .Where(a => profileId == null || a.ProfileId == profileId)
            .OrderByDescending(a => a.Id).Take(take).ToListAsync(ct);
    }

    /// <summary>
    /// Used by every read method.
    /// </summary>
    private static IQueryable<MaskingProfile> Profiles(MaskingStoreDbContext db) => WithRulesAndUsers(db.Profiles.AsNoTracking());

    private static IQueryable<MaskingProfile> WithRulesAndUsers(IQueryable<MaskingProfile> profiles) =>
        profiles.Include(p => p.Rules).Include(p => p.Users);
}
