/*
 * Drives the MaskingService against a live PostgreSQL database that the ShopDatabase fixture
 * supplies. The tests cover detection and connection testing, schema and user reads with their
 * cache, script generation, apply and remove with their status and audit records, rollback of a
 * failing script, and masked previews. Apply and remove work by writing or clearing the MASKED
 * WITH comment on each column, and later schema reads parse that comment back into ExistingMask.
 * The tests share one database, so a test that applies masks also removes them.
 */
using DalmeBex.Models;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Tests;

/// <summary>The database jobs through MaskingService, with the PostgreSQL stand-in registered as a host registers it.</summary>
public class PostgreSqlTests(ShopDatabase shop) : IClassFixture<ShopDatabase>
{
    [Fact]
    public async Task Connection_is_detected_and_tested()
    {
        // Each test takes a fresh host from the fixture, so cached schema and users start empty.
        var service = ShopDatabase.Host().Get<IMaskingService>();
        Assert.Equal(DatabaseProviderType.PostgreSql, await service.DetectProviderAsync("shop"));
        var (success, message) = await service.TestConnectionAsync("shop");
        Assert.True(success, message);
        Assert.StartsWith("Connected to PostgreSQL", message);
        // An unregistered name is reported in the result tuple rather than thrown, unlike schema
        // and preview calls.
        Assert.Equal((false, "Connection 'nope' is not registered."), await service.TestConnectionAsync("nope"));
    }

    [Fact]
    public async Task Schema_and_users_are_read_then_cached_until_a_forced_refresh()
    {
        var service = ShopDatabase.Host().Get<IMaskingService>();
        // The schema is looked up as schema "shop", table "customers", because the provider groups
        // columns by table_schema and table_name.
        var customers = (await service.GetSchemaAsync("shop")).FindTable("shop", "customers")!;
        Assert.Equal(["id Numeric True", "email Text True", "phone Text True", "salary Numeric True", "photo Binary False"],
            customers.Columns.Select(c => $"{c.Name} {c.Category} {c.IsMaskable}"));
        // Index 2 is phone, and its length comes from character_maximum_length. That value is null
        // for columns without a declared length.
        Assert.Equal(20, customers.Columns[2].MaxLength);

        var users = await service.GetUsersAsync("shop");
        // The clerk role is neither a superuser nor the connected role. The postgres role is a
        // superuser, and rolsuper alone sets AlwaysSeesRealData.
        Assert.Contains(users, u => u is { Name: "dalmebex_clerk", AlwaysSeesRealData: false, IsConnectionUser: false });
        Assert.Contains(users, u => u is { Name: "postgres", AlwaysSeesRealData: true });
        // Only the role equal to current_user is flagged, so exactly one user is marked as the
        // connection user.
        Assert.Single(users, u => u.IsConnectionUser);

        // This table is created behind the service's back. The next plain read still returns the
        // cached schema without it, and only forceRefresh reads the catalog again.
        shop.Execute("CREATE TABLE shop.late (x int)");
        Assert.Null((await service.GetSchemaAsync("shop")).FindTable("shop", "late"));
        Assert.NotNull((await service.GetSchemaAsync("shop", forceRefresh: true)).FindTable("shop", "late"));
    }

    [Fact]
    public async Task Scripts_record_and_clear_each_valid_rule_on_its_column()
    {
        var service = ShopDatabase.Host().Get<IMaskingService>();
        // Three rules are added to the fixture's profile. One names a missing column, one names
        // the binary photo column, and one is written as "Customers"."ID" with email().
        var profile = ShopDatabase.Profile("scripts", ("customers", "gone", MaskFunction.Default()),
            ("customers", "photo", MaskFunction.Default()), ("Customers", "ID", MaskFunction.Email()));

        var apply = await service.GenerateScriptAsync(profile);
        // Identifiers are quoted with the database's own spelling, so "ID" becomes "id". The mask
        // text is wrapped in an SQL string literal, which doubles its single quotes. The id rule
        // is expected as default() rather than email().
        Assert.Equal([
            """COMMENT ON COLUMN "shop"."customers"."email" IS 'MASKED WITH (FUNCTION = ''email()'')'""",
            """COMMENT ON COLUMN "shop"."customers"."phone" IS 'MASKED WITH (FUNCTION = ''partial(0, "XXX-", 2)'')'""",
            """COMMENT ON COLUMN "shop"."customers"."salary" IS 'MASKED WITH (FUNCTION = ''random(1, 10)'')'""",
            """COMMENT ON COLUMN "shop"."customers"."id" IS 'MASKED WITH (FUNCTION = ''default()'')'""",
        ], apply.Statements.Select(s => s.Sql));
        // The three warnings are expected alongside four statements.
        Assert.Equal(3, apply.Warnings.Count);
        // The provider sets an empty batch separator, so no GO lines appear in the script text.
        Assert.DoesNotContain("GO", apply.ToText());

        // A remove statement is generated for each of the four columns that the apply script
        // covers. Each one sets the comment to NULL.
        var remove = await service.GenerateScriptAsync(profile, remove: true);
        Assert.Equal("""COMMENT ON COLUMN "shop"."customers"."email" IS NULL""", remove.Statements[0].Sql);
        Assert.Equal(4, remove.Statements.Count);
    }

    [Fact]
    public async Task Apply_then_remove_records_status_mask_and_audit()
    {
        using var sp = ShopDatabase.Host();
        var service = sp.Get<IMaskingService>();
        var store = sp.Get<IMaskingProfileStore>();
        // The profile is saved first, so that status and audit entries can be looked up by its Id.
        var profile = await store.SaveProfileAsync(ShopDatabase.Profile("apply"));

        var applied = await service.ApplyAsync(profile);
        Assert.True(applied.Success, applied.Error);
        // Three statements run for the fixture's three rules, and the stored profile's status
        // becomes Applied.
        Assert.Equal((3, ProfileStatus.Applied), (applied.StatementsExecuted, (await store.GetProfileAsync(profile.Id))!.Status));
        Assert.NotNull(profile.LastAppliedAt);
        // The mask is read back from the column comment through the MASKED WITH pattern, giving
        // just the function text.
        Assert.Equal("email()", (await service.GetSchemaAsync("shop")).FindColumn("shop", "customers", "email")!.ExistingMask);

        Assert.True((await service.RemoveAsync(profile)).Success);
        Assert.Equal(ProfileStatus.Draft, (await store.GetProfileAsync(profile.Id))!.Status);
        Assert.Null((await service.GetSchemaAsync("shop")).FindColumn("shop", "customers", "email")!.ExistingMask);
        // Audit entries come back newest first, so Remove is listed before Apply.
        Assert.Equal([(AuditAction.Remove, true), (AuditAction.Apply, true)],
            (await store.GetAuditAsync(profile.Id)).Select(a => (a.Action, a.Success)));
    }

    [Fact]
    public async Task A_failing_statement_rolls_the_whole_script_back()
    {
        using var sp = ShopDatabase.Host();
        var service = sp.Get<IMaskingService>();
        var store = sp.Get<IMaskingProfileStore>();
        // This rule targets the table "locked", where one statement of the script fails.
        var profile = await store.SaveProfileAsync(ShopDatabase.Profile("locked", ("locked", "note", MaskFunction.Default())));

        var result = await service.ApplyAsync(profile);
        Assert.False(result.Success);
        // The provider declares transactional scripts, so the failure undoes every statement. No
        // count is kept, and email keeps no recorded mask.
        Assert.Equal(0, result.StatementsExecuted);
        Assert.Contains("rolled back", result.Error);
        Assert.Equal(ProfileStatus.Failed, (await store.GetProfileAsync(profile.Id))!.Status);
        // Checks that email's comment did not survive the rollback, whatever order the statements
        // ran in.
        Assert.Null((await service.GetSchemaAsync("shop")).FindColumn("shop", "customers", "email")!.ExistingMask);
        Assert.False(Assert.Single(await store.GetAuditAsync(profile.Id)).Success);
    }

    [Fact]
    public async Task Preview_masks_only_for_masked_users()
    {
        // PreviewRowLimit reaches the query as the LIMIT parameter, so each preview returns one
        // row.
        var service = ShopDatabase.Host(o => o.PreviewRowLimit = 1).Get<IMaskingService>();
        var profile = ShopDatabase.Profile("preview");

        // The user name differs in case from the role, yet it is still masked, because MaskedUsers
        // is matched with OrdinalIgnoreCase.
        var masked = await service.PreviewDataAsync(profile, "shop", "customers", "Dalmebex_Clerk");
        Assert.Equal(["id", "email", "phone", "salary", "photo"], masked.Columns);
        var row = Assert.Single(masked.Rows);
        Assert.Equal([1, "aXXX@XXXX.com", "XXX-00", "0x01"], new[] { row[0], row[1], row[2], row[4] });
        // The random mask gives a value between the start and end of random(1, 10), rounded to two
        // places. Only its range can be checked.
        Assert.InRange((decimal)row[3], 1m, 10m);

        // The auditor is not a masked user, so every column is read as stored.
        var real = Assert.Single((await service.PreviewDataAsync(profile, "shop", "customers", "dalmebex_auditor")).Rows);
        Assert.Equal([1, "ann@example.com", "555-0100", 52000m, "0x01"], real);

        Assert.Equal(MaskingErrorCodes.TableNotFound, (await Host.Fails(() => service.PreviewDataAsync(profile, "shop", "nothing", null))).Error.Code);
        // A missing table and an unknown user are both reported as MaskingException codes, not as
        // database errors.
        Assert.Equal(MaskingErrorCodes.DatabaseUserNotFound, (await Host.Fails(() => service.PreviewDataAsync(profile, "shop", "customers", "ghost"))).Error.Code);
    }
}
