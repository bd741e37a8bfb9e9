/*
 * Covers the pure model logic: validating and rendering mask functions, which column categories
 * each function suits, how a plan splits users into masked and exempt, how type names map to
 * categories, and how a script is laid out as text. None of it touches a database or the service
 * container.
 */
using DalmeBex.Models;
using DalmeBex.Providers;

namespace DalmeBex.Tests;

public class RuleTests
{
    /// <summary>
    /// Each entry holds a function, its expected text, and its validation codes joined by spaces.
    /// The text is checked only when the codes are empty.
    /// </summary>
    public static TheoryData<MaskFunction, string, string> Functions => new()
    {
        { MaskFunction.Partial(2, "XXXX", 0), "partial(2, \"XXXX\", 0)", "" },
        { MaskFunction.Partial(-1, "X\"X", 1001), "", "PrefixOutOfRange SuffixOutOfRange PaddingInvalid" },
        { MaskFunction.Partial(1000, "-*#._@/()+:, 9", 0), "partial(1000, \"-*#._@/()+:, 9\", 0)", "" },
        { MaskFunction.Fixed(""), "", "FixedTextInvalid" },
        { MaskFunction.Fixed("n/a"), "fixed(\"n/a\")", "" },
        { MaskFunction.Random(5, 1), "", "RandomRangeInvalid" },
        { MaskFunction.Random(3, 3), "random(3, 3)", "" },
        { MaskFunction.Email(), "email()", "" },
        { MaskFunction.Default(), "default()", "" },
    };

    [Theory]
    [MemberData(nameof(Functions))]
    public void Mask_functions_validate_and_render(MaskFunction function, string text, string errors)
    {
        Assert.Equal(errors, string.Join(" ", function.ValidationErrors().Select(e => e.Code)));
        // Rendering is compared only for valid functions, because invalid entries carry an empty
        // expected text.
        if (errors == "") Assert.Equal(text, function.ToString());
    }

    [Fact]
    public void Mask_functions_apply_to_their_categories()
    {
        // default() fits even binary columns. Email and random fit only some categories, as the
        // next lines show.
        Assert.True(MaskFunction.Default().IsApplicableTo(ColumnDataCategory.Binary));
        Assert.True(MaskFunction.Partial(1, "X", 1).IsApplicableTo(ColumnDataCategory.Text));
        Assert.False(MaskFunction.Email().IsApplicableTo(ColumnDataCategory.Numeric));
        Assert.True(MaskFunction.Random(1, 2).IsApplicableTo(ColumnDataCategory.Numeric));
        Assert.False(MaskFunction.Random(1, 2).IsApplicableTo(ColumnDataCategory.Text));
    }

    [Theory]
    [InlineData(MaskingScope.ListedUsersOnly, "b", "a c")]
    [InlineData(MaskingScope.AllUsersExceptListed, "a", "B")]
    public void Plan_splits_users_into_masked_and_exempt(MaskingScope scope, string masked, string exempt)
    {
        // The profile lists "b" in one case and "B" in the other. User "c" always sees real data.
        var plan = new MaskingPlan
        {
            Profile = new MaskingProfile { Scope = scope, Users = [new() { UserName = scope == MaskingScope.ListedUsersOnly ? "b" : "B" }] },
            Schema = new DatabaseSchema { Provider = DatabaseProviderType.PostgreSql, DatabaseName = "shop" },
            AllUsers = [new() { Name = "a" }, new() { Name = "b" }, new() { Name = "c", AlwaysSeesRealData = true }],
        };
        // Under ListedUsersOnly only "b" is masked, and "a" and "c" are exempt. Under
        // AllUsersExceptListed, "B" still matches "b", so only "a" is masked. The exempt list
        // keeps the profile's spelling "B", and "c" appears in neither list.
        Assert.Equal(masked, string.Join(" ", plan.MaskedUsers));
        Assert.Equal(exempt, string.Join(" ", plan.ExemptUsers));
    }

    /// <summary>
    /// Type names from several database dialects go through one shared Categorize. Letter case,
    /// length or precision suffixes and multi-word forms still land in the expected category.
    /// Interval and uuid fall to Other.
    /// </summary>
    [Theory]
    [InlineData("bit", ColumnDataCategory.Boolean)]
    [InlineData("BIGINT", ColumnDataCategory.Numeric)]
    [InlineData("number(10,2)", ColumnDataCategory.Numeric)]
    [InlineData("int unsigned", ColumnDataCategory.Numeric)]
    [InlineData("binary_double", ColumnDataCategory.Numeric)]
    [InlineData("double precision", ColumnDataCategory.Numeric)]
    [InlineData("character varying(75)", ColumnDataCategory.Text)]
    [InlineData("citext", ColumnDataCategory.Text)]
    [InlineData("interval day to second", ColumnDataCategory.Other)]
    [InlineData("timestamp with time zone", ColumnDataCategory.DateTime)]
    [InlineData("year", ColumnDataCategory.DateTime)]
    [InlineData("varbinary(max)", ColumnDataCategory.Binary)]
    [InlineData("bytea", ColumnDataCategory.Binary)]
    [InlineData("uuid", ColumnDataCategory.Other)]
    public void Column_types_fall_into_categories(string dataType, ColumnDataCategory category)
        => Assert.Equal(category, MaskingProviderBase.Categorize(dataType));

    [Theory]
    [InlineData("GO", "-- WARNING: w\n\n-- one\nA;\nGO\n\n-- two\nB;\nGO\n\n")]
    [InlineData("", "-- WARNING: w\n\n-- one\nA;\n\n-- two\nB;\n\n")]
    public void Script_text_has_warnings_then_each_statement(string separator, string text)
    {
        // Each statement is written as a comment holding its description, then its SQL, then the
        // separator on its own line when one is set, then a blank line. Warnings come first as
        // WARNING comment lines.
        var script = new MaskingScript
        {
            Provider = DatabaseProviderType.SqlServer, BatchSeparator = separator, Warnings = ["w"],
            Statements = [new("A;", "one"), new("B;", "two")],
        };
        // Line endings are normalised so the comparison holds on any platform.
        Assert.Equal(text, script.ToText().ReplaceLineEndings("\n"));
    }
}
