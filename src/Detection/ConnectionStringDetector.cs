using DalmeBex.Models;

namespace DalmeBex.Detection;

/// <summary>Tells a connection's engine from the keywords of its connection string.</summary>
public static class ConnectionStringDetector
{
    /// <summary>
    /// Keywords that only one engine's client uses, lower case with single spaces.
    /// </summary>
    private static readonly Dictionary<DatabaseProviderType, string[]> Keywords = new()
    {
        [DatabaseProviderType.SqlServer] = ["initial catalog", "integrated security", "trusted_connection",
            "trustservercertificate", "multipleactiveresultsets", "attachdbfilename", "applicationintent", "multisubnetfailover"],
        [DatabaseProviderType.Oracle] = ["dba privilege", "tns_admin", "statement cache size", "self tuning",
            "ha events", "load balancing", "validate connection"],
        [DatabaseProviderType.MySql] = ["uid", "pwd", "allowuservariables", "allow user variables", "allowpublickeyretrieval",
            "convertzerodatetime", "allowzerodatetime", "charset", "treattinyasboolean", "sslmode"],
        [DatabaseProviderType.PostgreSql] = ["host", "username", "search path", "searchpath", "include error detail",
            "server compatibility mode", "root certificate", "ssl negotiation"],
    };

    /// <summary>How many of the engine's own keywords the connection string holds; 0 for none.</summary>
    public static int Score(DatabaseProviderType type, string connectionString)
    {
        if (!Keywords.TryGetValue(type, out var keywords)) return 0;
        var keys = connectionString.Split(';')
            .Select(part => string.Join(' ', part.Split('=')[0].ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .ToHashSet();
        return keywords.Count(keys.Contains);
    }

    /// <summary>
    /// The engine whose score is positive and beats every other engine's, else Unknown.
    /// </summary>
    public static DatabaseProviderType Detect(string connectionString)
    {
        var scores = Keywords.Keys.Select(t => (Type: t, Score: Score(t, connectionString)))
            .OrderByDescending(x => x.Score).ToList();
        return scores[0].Score > 0 && scores[0].Score > scores[1].Score ? scores[0].Type : DatabaseProviderType.Unknown;
    }
}
