using DalmeBex.Models;

namespace DalmeBex.Configuration;

/// <summary>
/// A named database connection that masking can run against. <see cref="Provider"/> left as
/// Unknown means the engine is detected from the connection string.
/// </summary>
public sealed record MaskingConnection(string Name, string ConnectionString,
    DatabaseProviderType Provider = DatabaseProviderType.Unknown);
