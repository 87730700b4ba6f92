using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// Convenience for building a command with parameters whose values pass through
/// <see cref="SQLiteValue.ToParameter"/> - the write-side counterpart to
/// <see cref="SQLiteValue"/>'s read helpers.
/// </summary>
public static class SQLiteCommandExtensions
{
	/// <summary>
	/// Creates a command on this connection (and, when supplied, a transaction) with its
	/// parameters added already converted for SQLite. Parameter names carry their leading
	/// <c>@</c>, the way they appear in the SQL text.
	/// </summary>
	public static SqliteCommand Command(this SqliteConnection connection, string sql, SqliteTransaction transaction = null, params (string Name, object Value)[] parameters)
	{
		var command = connection.CreateCommand();
		command.CommandText = sql;
		command.Transaction = transaction;
		foreach (var (name, value) in parameters)
			command.Parameters.AddWithValue(name, SQLiteValue.ToParameter(value));
		return command;
	}
}
