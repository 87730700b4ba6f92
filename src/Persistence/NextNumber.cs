using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// A relational table's <c>number</c> (1..n) the previous saves settled: the next is the largest
/// settled one plus one.
/// </summary>
/// <remarks>
/// Taking the settled maximum rather than a row count means a number is never handed out twice:
/// a removed or finished row keeps its number, and a new row takes the next one after the largest.
/// </remarks>
public static class NextNumber
{
    /// <summary>
    /// The next free number to hand an unnumbered row being settled now.
    /// </summary>
    /// <remarks>
    /// Run inside each save's own transaction, so the rows already settled earlier in the same
    /// save count: each unnumbered row takes the next number after the last one it handed out.
    /// </remarks>
    public static int For(SqliteConnection connection, SqliteTransaction? transaction, string table)
    {
        using SqliteCommand command = connection.Command(
            $"SELECT COALESCE(MAX(number), 0) + 1 FROM {table};",
            transaction);

        // An empty table gives COALESCE(NULL, 0) + 1 = 1; settled numbers 1, 2 and 5 give 6, so
        // gaps are never refilled. The table name is interpolated unquoted into the SQL, so it
        // must be a plain identifier.
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
