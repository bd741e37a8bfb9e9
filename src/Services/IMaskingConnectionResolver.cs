using DalmeBex.Configuration;

namespace DalmeBex.Services;

/// <summary>Resolves the connections available for masking.</summary>
public interface IMaskingConnectionResolver
{
    /// <summary>
    /// The default is OptionsConnectionResolver; UseConnectionResolver replaces it.
    /// </summary>
    Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync(CancellationToken ct = default);
}
