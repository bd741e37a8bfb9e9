/*
 * Profile states, and a scope covering only listed users or everyone except them.
 */
namespace DalmeBex.Models;

public enum ProfileStatus { Draft, Applied, Removed, Failed }

public enum MaskingScope { ListedUsersOnly, AllUsersExceptListed }
