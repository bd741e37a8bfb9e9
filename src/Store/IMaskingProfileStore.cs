/*
 * Storage contract for masking profiles and audit entries; AddDalmeBex defaults to an in-memory
 * store, UseStore swaps in EF Core and UseRemoteServer a relay.
 */
using DalmeBex.Models;

namespace DalmeBex.Store;

/// <summary>Persistence for masking profiles and the audit history.</summary>
public interface IMaskingProfileStore
{
    Task<IReadOnlyList<MaskingProfile>> GetProfilesAsync(CancellationToken ct = default);
    Task<MaskingProfile?> GetProfileAsync(int id, CancellationToken ct = default);
    Task<MaskingProfile?> GetProfileByNameAsync(string name, CancellationToken ct = default);
    Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile, CancellationToken ct = default);
    Task DeleteProfileAsync(int id, CancellationToken ct = default);

    Task UpdateStatusAsync(int id, ProfileStatus status, DateTimeOffset? lastAppliedAt, CancellationToken ct = default);
    Task AddAuditAsync(MaskingAuditEntry entry, CancellationToken ct = default);
    /// <summary>
    /// profileId is optional, and take defaults to 200 entries.
    /// </summary>
    Task<IReadOnlyList<MaskingAuditEntry>> GetAuditAsync(int? profileId = null, int take = 200, CancellationToken ct = default);
}
