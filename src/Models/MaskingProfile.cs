namespace DalmeBex.Models;

/// <summary>
/// A named set of masking rules for one connection.
/// </summary>
public class MaskingProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string ConnectionName { get; set; } = "";
    public DatabaseProviderType Provider { get; set; }
    public MaskingScope Scope { get; set; }
    public ProfileStatus Status { get; set; }
    /// <summary>
    /// Both lists start empty, so a new profile can be filled without null checks.
    /// </summary>
    public List<MaskingRule> Rules { get; set; } = new();
    public List<MaskingProfileUser> Users { get; set; } = new();
    /// <summary>
    /// Both stamps default to construction time in UTC; values loaded or set afterwards replace
    /// them.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>When the profile was last applied to its connection.</summary>
    public DateTimeOffset? LastAppliedAt { get; set; }
    /// <summary>Who last saved the profile.</summary>
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// One column's masking rule. Rules are keyed by <c>schema.table.column</c>.
/// </summary>
public class MaskingRule
{
    public int Id { get; set; }
    public int ProfileId { get; set; }
    public string Schema { get; set; } = "";
    public string Table { get; set; } = "";
    public string Column { get; set; } = "";
    /// <summary>
    /// The column's type as the database reports it — <c>VARCHAR(75)</c>, <c>NUMERIC(10,2)</c>,
    /// rather than the bare family. May be empty.
    /// </summary>
    public string? DataType { get; set; }
    public ColumnDataCategory Category { get; set; }
    public MaskFunctionType FunctionType { get; set; }
    public int Prefix { get; set; }
    /// <summary>
    /// The string the mask replaces the value with — <c>XXXX</c> by default.
    /// </summary>
    public string Padding { get; set; } = "XXXX";
    public int Suffix { get; set; }
    /// <summary>
    /// The default random range is 1 to 100.
    /// </summary>
    public decimal RandomStart { get; set; } = 1;
    public decimal RandomEnd { get; set; } = 100;

    /// <summary>
    /// ToFunction and SetFunction copy the same six fields in opposite directions; a field added to
    /// one must be added to the other or it will be lost on a round trip.
    /// </summary>
    public MaskFunction ToFunction() => new()
    {
        Type = FunctionType,
        Prefix = Prefix,
        Padding = Padding,
        Suffix = Suffix,
        RandomStart = RandomStart,
        RandomEnd = RandomEnd,
    };

    public void SetFunction(MaskFunction f)
    {
        FunctionType = f.Type;
        Prefix = f.Prefix;
        Padding = f.Padding;
        Suffix = f.Suffix;
        RandomStart = f.RandomStart;
        RandomEnd = f.RandomEnd;
    }

    /// <summary>
    /// Case is kept as stored, e.g. dbo, Users, Email gives dbo.Users.Email, while DatabaseSchema
    /// lookups ignore case.
    /// </summary>
    public string Key => $"{Schema}.{Table}.{Column}";
}

/// <summary>
/// A user that masking applies to under <see cref="MaskingScope.ListedUsersOnly"/> (or is exempted from,
/// under <see cref="MaskingScope.AllUsersExceptListed"/>) — one row per user.
/// </summary>
public class MaskingProfileUser
{
    public int Id { get; set; }
    public int ProfileId { get; set; }
    /// <summary>
    /// MaskingPlan compares this name to database users ignoring case.
    /// </summary>
    public string UserName { get; set; } = "";
}
