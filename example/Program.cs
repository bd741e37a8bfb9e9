// The library's example: a host that masks one PostgreSQL connection with a profile read from a file,
// either itself or, with --remote, through the masking backend at URL (stubs/Backend stands in for it).
// Usage: dotnet run --project example -- "<connection string>" <profile.json>
//        dotnet run --project example -- --remote <URL> <KEY> <profile.json>
using DalmeBex.Configuration;
using DalmeBex.PostgreSql;
using DalmeBex.Serialization;
using DalmeBex.Services;
using DalmeBex.Store;
using Microsoft.Extensions.DependencyInjection;

// Remote mode needs exactly four arguments with "--remote" first; args[1] is then the backend URL
// and args[2] its key.
var remote = args is ["--remote", _, _, _];
// Any other form must have exactly two arguments, so three arguments, or "--remote" with the wrong
// count, print the usage and exit with 2.
if (!remote && args.Length != 2)
{
    Console.Error.WriteLine("usage: <connection string> <profile.json> | --remote <URL> <KEY> <profile.json>");
    return 2;
}

// The profile file is the last argument in both forms.
var profile = MaskingProfileJson.Import(File.ReadAllText(args[^1]));
// Every later call names this connection; in local mode it is also the key under which the
// connection string from args[0] is registered.
var connection = profile.ConnectionName;

var services = new ServiceCollection().AddLogging();
if (remote)
    services.AddDalmeBex().UseRemoteServer(new Uri(args[1]), args[2]);
else
    services.AddDalmeBex(o => o.Connections[connection] = new MaskingConnection(connection, args[0]))
        .AddProvider<PostgreSqlMaskingProvider>();
// The provider is disposed asynchronously when the program ends, after the scope below is
// disposed.
await using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
var masking = scope.ServiceProvider.GetRequiredService<IMaskingService>();
var store = scope.ServiceProvider.GetRequiredService<IMaskingProfileStore>();

Console.WriteLine("Connections: " + string.Join(", ", (await masking.GetConnectionsAsync()).Select(c => c.Name)));
Console.WriteLine($"Provider of '{connection}': {await masking.DetectProviderAsync(connection)}");
// The test reports failure as a result rather than an exception, so the program can stop cleanly.
var (connected, message) = await masking.TestConnectionAsync(connection);
Console.WriteLine($"Connection test: {message}");
// Exit code 1 means the connection test failed, so nothing is read, saved or applied.
if (!connected) return 1;

var schema = await masking.GetSchemaAsync(connection);
Console.WriteLine($"\nSchema of {schema.DatabaseName}:");
foreach (var table in schema.Tables)
    Console.WriteLine($"  {table.FullName} ({string.Join(", ", table.Columns.Select(c => $"{c.Name} {c.DataType}"))})");
Console.WriteLine("Users: " + string.Join(", ", (await masking.GetUsersAsync(connection))
    .Select(u => u.AlwaysSeesRealData ? u.Name + " (sees real data)" : u.Name)));
Console.WriteLine("Suggestions:");
// The suggestions are only printed; they are not added to the profile.
foreach (var s in masking.SuggestRules(schema))
    Console.WriteLine($"  {s.Schema}.{s.Table}.{s.Column}: {s.Function} ({s.Reason})");

// Saving again under the same name updates the stored profile.
profile.Id = (await store.GetProfileByNameAsync(profile.Name))?.Id ?? 0;
// The returned profile replaces the local one, so later calls use the id it was stored under.
profile = await store.SaveProfileAsync(profile);
Console.WriteLine($"\nSaved profile '{profile.Name}' as #{profile.Id}. Apply script:");
// The script is built from the profile and printed without running it.
Console.WriteLine((await masking.GenerateScriptAsync(profile)).ToText());

var applied = await masking.ApplyAsync(profile);
Console.WriteLine($"Apply: {(applied.Success ? "ok" : applied.Error)}, {applied.StatementsExecuted}/{applied.TotalStatements} statements, status {profile.Status}");

// A profile with no rules or no users makes these two lines throw.
var rule = profile.Rules[0];
var user = profile.Users[0].UserName;
// Reads the first rule's table as the first listed user.
var preview = await masking.PreviewDataAsync(profile, rule.Schema, rule.Table, user);
Console.WriteLine($"\n{rule.Schema}.{rule.Table} as {user}:");
Console.WriteLine("  " + string.Join(" | ", preview.Columns));
foreach (var row in preview.Rows)
    Console.WriteLine("  " + string.Join(" | ", row));

// Undoes what the apply step set up, using the same saved profile.
var removed = await masking.RemoveAsync(profile);
Console.WriteLine($"\nRemove: {(removed.Success ? "ok" : removed.Error)}, status {profile.Status}");

Console.WriteLine("Audit log:");
// Only this profile's entries are listed, at most the default 200.
foreach (var entry in await store.GetAuditAsync(profile.Id))
    Console.WriteLine($"  {entry.Timestamp:u} {entry.Action} by {entry.PerformedBy}: {(entry.Success ? "ok" : entry.Error)}");

Console.WriteLine("\nProfile exported again:");
Console.WriteLine(MaskingProfileJson.Export(profile));
return 0;
