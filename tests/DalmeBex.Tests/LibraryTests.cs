/*
 * Checks library behaviour that needs no database. The tests cover which implementations
 * registration picks, how connections are gathered from options and configuration, how a provider
 * is chosen for a connection, which rules are suggested for a schema, and how profile JSON exports
 * and imports. Each test builds its own provider through Host.Build, so options and configuration
 * set in one test do not reach another.
 */
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Remote;
using DalmeBex.Serialization;
using DalmeBex.Services;
using DalmeBex.Store;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using static DalmeBex.Models.DatabaseProviderType;

namespace DalmeBex.Tests;

public class LibraryTests
{
    [Fact]
    public void Registration_has_defaults_that_the_builder_swaps()
    {
        // With no builder calls, the local service, the in-memory profile store, the options-based
        // connection resolver and the environment user accessor are expected.
        using var local = Host.Build();
        Assert.IsType<MaskingService>(local.Get<IMaskingService>());
        Assert.IsType<InMemoryMaskingProfileStore>(local.Get<IMaskingProfileStore>());
        Assert.IsType<OptionsConnectionResolver>(local.Get<IMaskingConnectionResolver>());
        Assert.IsType<EnvironmentUserAccessor>(local.Get<IMaskingUserAccessor>());

        // An SQLite in-memory string is enough here, because the store is only resolved and never
        // queried.
        using var ef = Host.Build(builder: b => b.UseStore(o => o.UseSqlite("Data Source=:memory:")));
        Assert.IsType<EfMaskingProfileStore>(ef.Get<IMaskingProfileStore>());

        // UseRemoteServer replaces both the service and the store, even though UseStore is called
        // first in the same chain.
        using var remote = Host.Build(builder: b => b.UseStore(o => o.UseSqlite("Data Source=:memory:"))
            .UseRemoteServer(new Uri("http://localhost:1/"), "key"));
        Assert.IsType<RemoteMaskingService>(remote.Get<IMaskingService>());
        Assert.IsType<RemoteMaskingProfileStore>(remote.Get<IMaskingProfileStore>());

        // A blank API key is rejected inside the builder callback, so the exception surfaces from
        // Host.Build itself.
        Assert.Throws<ArgumentException>(() => Host.Build(builder: b => b.UseRemoteServer(new Uri("http://localhost:1/"), " ")));
    }

    [Fact]
    public async Task Connections_are_the_explicit_ones_plus_opted_in_configuration_less_the_excluded()
    {
        // Of these configuration entries, "Secrets" is excluded below by its lowercase name, and
        // "MAIN" collides with the explicit "main". Together they show that both checks ignore
        // case.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Reports"] = "Host=reports",
            ["ConnectionStrings:Secrets"] = "Host=secrets",
            ["ConnectionStrings:MAIN"] = "Host=shadowed",
        }).Build();
        // This explicit connection is the one that must win over the configuration entry "MAIN".
        void Explicit(DalmeBexOptions o) => o.Connections["main"] = new("main", "Host=main", DatabaseProviderType.PostgreSql);

        // Configuration strings are ignored until IncludeConfigurationConnectionStrings is set, so
        // only the explicit connection appears.
        using var plain = Host.Build(Explicit, configuration: configuration);
        Assert.Equal(["main"], (await plain.Get<IMaskingService>().GetConnectionsAsync()).Select(c => c.Name));

        using var optedIn = Host.Build(o =>
        {
            Explicit(o);
            o.IncludeConfigurationConnectionStrings = true;
            o.ExcludedConfigurationConnections.Add("secrets");
        }, configuration: configuration);
        var connections = await optedIn.Get<IMaskingService>().GetConnectionsAsync();
        // The expected list holds Host=main rather than Host=shadowed, which shows that the
        // explicit connection wins. Reports is added and Secrets is dropped.
        Assert.Equal(["main:Host=main", "Reports:Host=reports"], connections.Select(c => $"{c.Name}:{c.ConnectionString}"));

        // Two explicit names that differ only in case are not rejected when the provider is built.
        // Instead, they make the first GetConnectionsAsync call throw.
        using var clash = Host.Build(o => { Explicit(o); o.Connections["MAIN"] = new("MAIN", "Host=other"); });
        await Assert.ThrowsAsync<ArgumentException>(() => clash.Get<IMaskingService>().GetConnectionsAsync());
    }

    [Fact]
    public async Task Provider_is_the_connections_own_else_detected_from_its_connection_string()
    {
        using var sp = Host.Build(o =>
        {
            // Only "typed" carries its own provider. Its connection string would not point to
            // PostgreSQL, so it tests that a declared type takes precedence over detection. The
            // other connections are left as Unknown so that the provider is detected from their
            // keywords.
            foreach (var (name, cs, type) in new[]
            {
                ("typed", "Data Source=x", DatabaseProviderType.PostgreSql),
                ("sqlserver", "Server=.;Initial Catalog=shop;Integrated Security=true", Unknown),
                ("oracle", "Data Source=orcl;User Id=a;Password=b;DBA Privilege=SYSDBA", Unknown),
                ("mysql", "Server=h;Database=shop;Uid=a;Pwd=b", Unknown),
                ("postgres", "Host=h;Database=shop;Username=a;Password=b", Unknown),
                ("none", "Data Source=h;Database=shop", Unknown),
            })
                o.Connections[name] = new(name, cs, type);
        });
        var service = sp.Get<IMaskingService>();
        // The expected results are one per connection, and "none" stays Unknown because its
        // keywords fit no provider.
        foreach (var (name, expected) in new[]
                 { ("typed", DatabaseProviderType.PostgreSql), ("sqlserver", SqlServer), ("oracle", Oracle), ("mysql", MySql), ("postgres", DatabaseProviderType.PostgreSql), ("none", Unknown) })
            Assert.Equal(expected, await service.DetectProviderAsync(name));

        // Schema work on an undetected connection fails with ProviderNotDetected before any
        // connection is opened.
        var undetected = await Host.Fails(() => service.GetSchemaAsync("none"));
        Assert.Equal(MaskingErrorCodes.ProviderNotDetected, undetected.Error.Code);
        // No provider is added to this host, so even the connection declared as PostgreSQL fails,
        // here with ProviderNotInstalled.
        var missing = await Host.Fails(() => service.GetSchemaAsync("typed"));
        Assert.Equal(MaskingErrorCodes.ProviderNotInstalled, missing.Error.Code);
    }

    [Fact]
    public void Suggestions_cover_sensitive_maskable_columns_with_a_function_that_fits()
    {
        // Builds a column whose DataType is just the category's name, so suggestions here can
        // depend only on the name, the category and maskability.
        ColumnInfo Column(string name, ColumnDataCategory category, bool maskable = true) =>
            new() { Name = name, DataType = category.ToString(), Category = category, IsMaskable = maskable };
        var schema = new DatabaseSchema
        {
            Provider = DatabaseProviderType.PostgreSql,
            DatabaseName = "shop",
            Tables = [new TableInfo { Schema = "public", Name = "customers", Columns =
            [
                Column("id", ColumnDataCategory.Numeric), Column("Email", ColumnDataCategory.Text),
                Column("first_name", ColumnDataCategory.Text), Column("salary", ColumnDataCategory.Numeric),
                Column("salary_band", ColumnDataCategory.Text), Column("email_photo", ColumnDataCategory.Binary, false),
            ]}],
        };
        using var sp = Host.Build();
        var suggestions = sp.Get<IMaskingService>().SuggestRules(schema);
        // The expected list shows what gets a suggestion. "id" gets none. "Email" gets email()
        // whatever the case of its name. A text name column gets a partial mask, a numeric salary
        // gets a random range, and other text such as salary_band gets default(). The binary
        // email_photo is skipped because it is not maskable. Suggestions follow column order.
        Assert.Equal(["Email email()", "first_name partial(1, \"XXXX\", 0)", "salary random(1000, 100000)", "salary_band default()"],
            suggestions.Select(s => $"{s.Column} {s.Function}"));
        Assert.All(suggestions, s => Assert.Equal("public.customers", $"{s.Schema}.{s.Table}"));
    }

    [Fact]
    public void Profile_json_round_trips()
    {
        // This profile sets a description, a non-default scope and a listed user, so that all of
        // them must survive the round trip.
        var profile = new MaskingProfile
        {
            Name = "customers", Description = "PII", ConnectionName = "main", Provider = DatabaseProviderType.PostgreSql,
            Scope = MaskingScope.AllUsersExceptListed, Users = [new() { UserName = "auditor" }],
        };
        var rule = new MaskingRule { Schema = "public", Table = "customers", Column = "email", DataType = "text", Category = ColumnDataCategory.Text };
        rule.SetFunction(MaskFunction.Partial(2, "XX", 1));
        profile.Rules.Add(rule);

        var json = MaskingProfileJson.Export(profile);
        // The scope is written as its enum name, not its number.
        Assert.Contains("\"scope\": \"AllUsersExceptListed\"", json);
        var copy = MaskingProfileJson.Import(json);
        // Re-exporting the imported copy must give byte-identical JSON, and the rule's partial
        // function must come back equal.
        Assert.Equal(json, MaskingProfileJson.Export(copy));
        Assert.Equal(profile.Rules[0].ToFunction(), copy.Rules[0].ToFunction());
    }

    /// <summary>
    /// Each document fails at a different stage. The first is a JSON null, the second has an
    /// unknown format tag, and the third has a valid format but two bad rules: a random range
    /// running from 9 down to 1, and an empty fixed text.
    /// </summary>
    [Theory]
    [InlineData("null", MaskingErrorCodes.ProfileDocumentEmpty)]
    [InlineData("""{"format":"other/v2","users":[],"rules":[]}""", MaskingErrorCodes.ProfileFormatUnsupported)]
    [InlineData("""{"format":"dbmasking-profile/v1","users":[],"rules":[{"schema":"s","table":"t","column":"a","function":"Random","randomStart":9,"randomEnd":1},{"schema":"s","table":"t","column":"b","function":"FixedText","padding":""}]}""", MaskingErrorCodes.ProfileRulesInvalid)]
    public void Profile_import_rejects_bad_documents(string json, string code)
    {
        var error = Assert.Throws<MaskingFormatException>(() => MaskingProfileJson.Import(json));
        Assert.Equal(code, error.Error.Code);
        // The error message is split on "Invalid rules: " and "; ", keeping the text before each
        // colon. For a message shaped as "Invalid rules: s.t.a: …; s.t.b: …", this yields s.t.a
        // and s.t.b, which confirms that every bad rule is reported, not just the first.
        if (code == MaskingErrorCodes.ProfileRulesInvalid)
            Assert.Equal(["s.t.a", "s.t.b"], error.Message.Split(["Invalid rules: ", "; "], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')[0]));
    }
}
