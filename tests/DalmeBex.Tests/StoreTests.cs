/*
 * Runs the same profile-store checks against the in-memory store and against the Entity Framework
 * store over SQLite. The checks cover saving, updating, name clashes, status updates, audit
 * ordering and deletion.
 */
using DalmeBex.Models;
using DalmeBex.Store;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DalmeBex.Tests;

public class StoreTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Store_keeps_profiles_status_and_audit(bool ef)
    {
        // An in-memory SQLite database lasts only while its connection is open, so one connection
        // is opened here and handed to the store.
        using var sqlite = new SqliteConnection("Data Source=:memory:");
        sqlite.Open();
        using var sp = Host.Build(builder: ef ? b => b.UseStore(o => o.UseSqlite(sqlite)) : null);
        // The Entity Framework store needs its tables created before use. The in-memory store
        // needs no such step.
        if (ef) await sp.MigrateDalmeBexStoreAsync();
        var store = sp.Get<IMaskingProfileStore>();

        var saved = await store.SaveProfileAsync(new MaskingProfile
        {
            Name = "customers", ConnectionName = "main",
            Rules = [new() { Schema = "public", Table = "customers", Column = "email" }, new() { Schema = "public", Table = "customers", Column = "phone" }],
            Users = [new() { UserName = "clerk" }],
        });
        // Saving assigns an Id and stamps it on every rule as ProfileId.
        Assert.True(saved.Id > 0);
        Assert.All(saved.Rules, r => Assert.Equal(saved.Id, r.ProfileId));

        saved.Rules.RemoveAt(0);
        saved.Users = [new() { UserName = "auditor" }];
        saved.Description = "updated";
        // Saving an existing profile replaces its rules and users with the current lists instead
        // of merging them.
        await store.SaveProfileAsync(saved);
        var loaded = (await store.GetProfileByNameAsync("customers"))!;
        Assert.Equal(("updated", "phone", "auditor"), (loaded.Description, Assert.Single(loaded.Rules).Column, Assert.Single(loaded.Users).UserName));
        Assert.Single(await store.GetProfilesAsync());

        // A second profile with a name already in use is rejected with ProfileNameExists.
        var taken = await Host.Fails(() => store.SaveProfileAsync(new MaskingProfile { Name = "customers", ConnectionName = "main" }));
        Assert.Equal(MaskingErrorCodes.ProfileNameExists, taken.Error.Code);

        var appliedAt = DateTimeOffset.UtcNow;
        await store.UpdateStatusAsync(saved.Id, ProfileStatus.Applied, appliedAt);
        loaded = (await store.GetProfileAsync(saved.Id))!;
        Assert.Equal((ProfileStatus.Applied, appliedAt), (loaded.Status, loaded.LastAppliedAt));

        foreach (var (profileId, name) in new[] { ((int?)saved.Id, "first"), (null, "other"), (saved.Id, "second") })
            await store.AddAuditAsync(new MaskingAuditEntry { ProfileId = profileId, ProfileName = name, ConnectionName = "main" });
        // Entries come back newest first, so take: 1 gives the last entry added for the profile.
        Assert.Equal(["second"], (await store.GetAuditAsync(saved.Id, take: 1)).Select(a => a.ProfileName));
        // With no profile Id, entries from every profile are returned, including the one with a
        // null ProfileId.
        Assert.Equal(["second", "other", "first"], (await store.GetAuditAsync()).Select(a => a.ProfileName));

        await store.DeleteProfileAsync(saved.Id);
        Assert.Null(await store.GetProfileAsync(saved.Id));
        // Once the profile is deleted, deleting it again, updating its status or saving it by its
        // old Id all fail with ProfileNotFound. Saving does not recreate it.
        foreach (var call in new Func<Task>[]
                 {
                     () => store.DeleteProfileAsync(saved.Id),
                     () => store.UpdateStatusAsync(saved.Id, ProfileStatus.Draft, null),
                     () => store.SaveProfileAsync(saved),
                 })
            Assert.Equal(MaskingErrorCodes.ProfileNotFound, (await Host.Fails(call)).Error.Code);
    }
}
