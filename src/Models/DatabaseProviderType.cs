/*
 * The database engines a provider can target; Unknown is the zero default.
 */
namespace DalmeBex.Models;

public enum DatabaseProviderType { Unknown, SqlServer, Oracle, MySql, PostgreSql }
