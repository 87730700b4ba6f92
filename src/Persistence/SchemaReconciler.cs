using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// Reconciles an existing database's relational tables to the columns the declared schema now names: a column this build names that the database lacks is added in place, rows intact.
/// </summary>
/// <remarks>
/// The declarations keep every later column nullable or carrying a DEFAULT, so one declaration
/// serves a fresh start and a database that already exists. A column that is a key, or NOT NULL
/// without a DEFAULT, cannot be added this way; reconciling one fails.
/// </remarks>
public static class SchemaReconciler
{
    /// <summary>
    /// Adds each declared column an existing table lacks; a declared table that does not exist is skipped.
    /// </summary>
    public static void Reconcile(SqliteConnection connection, IReadOnlyList<TableDefinition> tables)
    {
        foreach (TableDefinition table in tables)
        {
            // Names are compared case-insensitively, as SQLite treats column names.
            HashSet<string> existing = ColumnsOf(connection, table.Name);

            if (existing.Count == 0)
            {
                continue;
            }

            foreach (ColumnDefinition column in table.Columns)
            {
                if (existing.Contains(column.Name))
                {
                    continue;
                }

                // Throws on the first column that cannot be added. Columns already added before it
                // stay added, since this method opens no transaction of its own.
                if (!IsAddableViaAlter(column.Definition))
                {
                    throw new InvalidOperationException($"Schema reconcile: column '{table.Name}.{column.Name}' is missing from an existing database and cannot be added, because it is a key or is NOT NULL without a DEFAULT. Declare new columns as nullable or with a DEFAULT.");
                }

                using SqliteCommand add = connection.CreateCommand();
                add.CommandText = $"ALTER TABLE {table.Name} ADD COLUMN {column.Definition};";
                add.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Whether a column definition can be added to an existing table through <c>ALTER TABLE</c>
    /// without losing the data the table already holds.
    /// </summary>
    /// <remarks>
    /// SQLite refuses <c>ADD COLUMN</c> for a definition that is a key, and for <c>NOT NULL</c>
    /// without a <c>DEFAULT</c>.
    /// </remarks>
    public static bool IsAddableViaAlter(string definition)
    {
        // Upper-casing in the invariant culture lets lower-case constraint words match.
        string upper = definition.ToUpperInvariant();

        // AUTOINCREMENT only appears on a primary key, so either word marks a key column.
        if (HasKeyword(upper, "PRIMARY KEY") || HasKeyword(upper, "AUTOINCREMENT"))
        {
            return false;
        }

        // "TEXT NOT NULL DEFAULT ''" passes; "TEXT NOT NULL" alone is refused.
        if (HasKeyword(upper, "NOT NULL") && !HasKeyword(upper, "DEFAULT"))
        {
            return false;
        }

        return true;
    }

    /// <summary>A word-bounded match for one constraint keyword in an upper-cased definition.</summary>
    private static bool HasKeyword(string haystack, string keyword)
    {
        // Word bounds keep a longer word such as "DEFAULTED" from counting as DEFAULT.
        return Regex.IsMatch(haystack, @"\b" + Regex.Escape(keyword) + @"\b");
    }

    /// <summary>The column names a table carries in the database; empty when the table does not exist.</summary>
    private static HashSet<string> ColumnsOf(SqliteConnection connection, string table)
    {
        HashSet<string> names = new (StringComparer.OrdinalIgnoreCase);

        using SqliteCommand command = connection.CreateCommand();
        // The table name is interpolated unquoted, so it must be a plain identifier.
        command.CommandText = $"PRAGMA table_info({table});";

        using SqliteDataReader reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Column 1 of table_info is the column name.
            names.Add(reader.GetString(1));
        }

        return names;
    }
}
