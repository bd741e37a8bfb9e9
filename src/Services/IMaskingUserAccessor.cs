namespace DalmeBex.Services;

/// <summary>Resolves the name of the current user.</summary>
public interface IMaskingUserAccessor
{
    /// <summary>
    /// Scoped by default with EnvironmentUserAccessor; UseUserAccessor replaces it.
    /// </summary>
    Task<string?> GetCurrentUserAsync();
}
