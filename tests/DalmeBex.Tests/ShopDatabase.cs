/*
 * Rebuilds the PostgreSQL schema "shop" that the tests mask, and gives them a host and a masking
 * profile aimed at it. The constructor runs one multi-statement script through Execute: roles are
 * created only if missing, while the schema is dropped and recreated each time, so every test
 * class starts from the same two customer rows. Host registers "shop" with no engine set, and
 * Profile builds rules against that connection name. Tests must not run in parallel, since they
 * all share this one schema.
 */
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.PostgreSql;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalmeBex.Tests;

/// <summary>
/// The schema "shop" in the PostgreSQL database that DALMEBEX_TEST_CONNECTION names (tests/run sets it),
/// made anew once per test class. shop.locked belongs to another role, so the tests' login can't comment on it.
/// </summary>
public sealed class ShopDatabase
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("DALMEBEX_TEST_CONNECTION")
        ?? throw new InvalidOperationException("DALMEBEX_TEST_CONNECTION is not set: run the tests with tests/run.");

    /// <summary>
    /// ALTER TABLE ... OWNER TO requires the current login to be a member of the new owner role,
    /// and that role needs CREATE on the schema. Revoking the membership afterwards leaves the
    /// login able to read shop.locked but not to comment on its columns.
    /// </summary>
    public ShopDatabase() => Execute("""
        DO $$ BEGIN CREATE ROLE dalmebex_clerk LOGIN; EXCEPTION WHEN duplicate_object THEN NULL; END $$;
        DO $$ BEGIN CREATE ROLE dalmebex_auditor LOGIN; EXCEPTION WHEN duplicate_object THEN NULL; END $$;
        DO $$ BEGIN CREATE ROLE dalmebex_owner; EXCEPTION WHEN duplicate_object THEN NULL; END $$;
        DROP SCHEMA IF EXISTS shop CASCADE;
        CREATE SCHEMA shop;
        CREATE TABLE shop.customers (id int, email text, phone varchar(20), salary numeric(10,2), photo bytea);
        INSERT INTO shop.customers VALUES (1, 'ann@example.com', '555-0100', 52000, '\x01'), (2, 'bob@example.com', '555-0199', 61000, NULL);
        GRANT dalmebex_owner TO CURRENT_USER;
        GRANT CREATE ON SCHEMA shop TO dalmebex_owner;
        CREATE TABLE shop.locked (note text);
        ALTER TABLE shop.locked OWNER TO dalmebex_owner;
        GRANT SELECT ON shop.locked TO CURRENT_USER;
        REVOKE dalmebex_owner FROM CURRENT_USER;
        """);

    public void Execute(string sql)
    {
        // Each call opens and disposes its own connection, so no session state carries over
        // between calls.
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>A host with the connection "shop" (its engine left to detection) and the PostgreSQL stand-in.</summary>
    public static ServiceProvider Host(Action<DalmeBexOptions>? options = null) => Tests.Host.Build(o =>
    {
        // Provider stays Unknown, so the engine is picked from the connection string's keywords.
        o.Connections["shop"] = new("shop", ConnectionString);
        // The caller's options run afterwards, so they can replace "shop" or change any default.
        options?.Invoke(o);
    }, b => b.AddProvider<PostgreSqlMaskingProvider>());

    /// <summary>Masks shop.customers for dalmebex_clerk only, plus any extra rules.</summary>
    public static MaskingProfile Profile(string name, params (string Table, string Column, MaskFunction Function)[] extra)
    {
        // Only dalmebex_clerk is masked, so a preview as any other user returns the real values.
        var profile = new MaskingProfile { Name = name, ConnectionName = "shop", Users = [new() { UserName = "dalmebex_clerk" }] };
        foreach (var (table, column, function) in new[]
                 {
                     ("customers", "email", MaskFunction.Email()),
                     ("customers", "phone", MaskFunction.Partial(0, "XXX-", 2)),
                     ("customers", "salary", MaskFunction.Random(1, 10)),
                 }.Concat(extra))
        {
            var rule = new MaskingRule { Schema = "shop", Table = table, Column = column };
            rule.SetFunction(function);
            profile.Rules.Add(rule);
        }
        return profile;
    }
}
