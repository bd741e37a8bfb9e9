/*
 * Keeps profiles and audit entries in lists guarded by one lock. Every read and every save returns
 * a JSON deep copy, so no stored object is handed out. Ids come from counters that only grow and
 * are never reused. A save stores a new copy of the whole profile and gives each of its rules and
 * users a fresh id.
 */
using System.Text.Json;
using DalmeBex.Models;

namespace DalmeBex.Store;

/// <summary>
/// The default profile store: profiles and audit entries live in this process and are gone when it
/// ends. Callers get copies, so changing a returned profile changes nothing until it is saved.
/// </summary>
public sealed class InMemoryMaskingProfileStore : IMaskingProfileStore
{
    /// <summary>
    /// Every read and write of the lists and counters happens under this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<MaskingProfile> _profiles = new();
    private readonly List<MaskingAuditEntry> _audit = new();
    /// <summary>
    /// The counters start at 0, so the first id of each kind is 1.
    /// </summary>
    private int _lastProfileId, _lastRuleId, _lastUserId;
    private long _lastAuditId;

    public Task<IReadOnlyList<MaskingProfile>> GetProfilesAsync(CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<MaskingProfile>>(_profiles.OrderBy(p => p.Name).Select(Copy).ToList());
    }

    public Task<MaskingProfile?> GetProfileAsync(int id, CancellationToken ct = default)
    {
        // Returns null when no profile has the id.
        lock (_gate) return Task.FromResult(_profiles.Find(p => p.Id == id) is { } p ? Copy(p) : null);
    }

    public Task<MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(_profiles.Find(p => p.Name == name) is { } p ? Copy(p) : null);
    }

    public Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Names are compared with ==, which is case-sensitive, so "HR" and "hr" can both be
            // stored here.
            if (_profiles.Any(p => p.Name == profile.Name && p.Id != profile.Id)) throw NameExists(profile.Name);
            var saved = Copy(profile);
            saved.UpdatedAt = DateTimeOffset.UtcNow;
            // An id that is not stored, such as 7 when only 1 and 2 exist, throws NotFound instead
            // of inserting.
            if (saved.Id > 0)
            {
                var index = _profiles.FindIndex(p => p.Id == saved.Id);
                if (index < 0) throw NotFound(saved.Id);
                // The whole stored object is replaced, rules and users included.
                _profiles[index] = saved;
            }
            else
            {
                saved.Id = ++_lastProfileId;
                _profiles.Add(saved);
            }
            // Rules and users are replaced with the profile, so each gets a new id.
            foreach (var rule in saved.Rules) { rule.Id = ++_lastRuleId; rule.ProfileId = saved.Id; }
            // Saving the same profile with two rules twice gives rule ids 1 and 2, then 3 and 4.
            foreach (var user in saved.Users) { user.Id = ++_lastUserId; user.ProfileId = saved.Id; }
            // The stored copy stays private, and the caller gets yet another copy.
            return Task.FromResult(Copy(saved));
        }
    }

    public Task DeleteProfileAsync(int id, CancellationToken ct = default)
    {
        // RemoveAll returns 0 for an unknown id, which throws NotFound; audit entries for the
        // profile are kept.
        lock (_gate)
            if (_profiles.RemoveAll(p => p.Id == id) == 0) throw NotFound(id);
        return Task.CompletedTask;
    }

    public Task UpdateStatusAsync(int id, ProfileStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The stored object is changed in place, and UpdatedAt is not touched.
            var profile = _profiles.Find(p => p.Id == id) ?? throw NotFound(id);
            profile.Status = status;
            profile.LastAppliedAt = lastAppliedAt;
        }
        return Task.CompletedTask;
    }

    public Task AddAuditAsync(MaskingAuditEntry entry, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The id is set on the caller's entry before it is copied, so the caller sees the id
            // too.
            entry.Id = ++_lastAuditId;
            _audit.Add(Copy(entry));
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<MaskingAuditEntry>> GetAuditAsync(int? profileId = null, int take = 200, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult<IReadOnlyList<MaskingAuditEntry>>(_audit
                .Where(a => profileId is null || a.ProfileId == profileId)
                .OrderByDescending(a => a.Id).Take(take).Select(Copy).ToList());
    }

    /// <summary>A deep copy, so that stored objects and the callers' never share state.</summary>
    internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value))!;

    /// <summary>
    /// Also used by the EF store, through its using static directive.
    /// </summary>
    internal static MaskingException NameExists(string name) =>
        new(MaskingErrorCodes.ProfileNameExists, $"A profile named '{name}' already exists.", name);

    internal static MaskingException NotFound(int id) =>
        new(MaskingErrorCodes.ProfileNotFound, $"Profile {id} was not found.", id);
}
