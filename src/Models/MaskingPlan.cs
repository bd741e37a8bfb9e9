namespace DalmeBex.Models;

/// <summary>
/// A profile together with the schema and users it applies to, from which the masked and exempt
/// user lists are derived.
/// </summary>
public sealed class MaskingPlan
{
    public required MaskingProfile Profile { get; init; }
    public required DatabaseSchema Schema { get; init; }
    public required IReadOnlyList<DatabaseUser> AllUsers { get; init; }

    /// <summary>Users that masking should act on.</summary>
    public IReadOnlyList<string> MaskedUsers => Profile.Scope switch
    {
        MaskingScope.ListedUsersOnly => Profile.Users.Select(u => u.UserName).ToList(),
        _ => AllUsers
            .Where(u => !u.AlwaysSeesRealData)
            .Select(u => u.Name)
            .Except(ExemptUsers, StringComparer.OrdinalIgnoreCase)
            .ToList(),
    };

    /// <summary>
    /// Under AllUsersExceptListed the listed users are exempt; otherwise every user not listed is,
    /// ignoring case. With users A, B and C and B listed, that gives B, or A and C. Both lists are
    /// rebuilt on each read.
    /// </summary>
    public IReadOnlyList<string> ExemptUsers => Profile.Scope switch
    {
        MaskingScope.AllUsersExceptListed => Profile.Users.Select(u => u.UserName).ToList(),
        _ => AllUsers.Select(u => u.Name).Except(Profile.Users.Select(u => u.UserName),
                StringComparer.OrdinalIgnoreCase).ToList(),
    };
}
