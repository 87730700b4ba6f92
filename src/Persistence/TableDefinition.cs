using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// One table's schema: the table name and its columns, in declaration order (the first
/// column is the identifier the relational save path keys rows on), and any indexes that go with it.
/// </summary>
/// <param name="Name">The table name.</param>
/// <param name="Columns">The columns, in declaration order.</param>
public sealed record TableDefinition(string Name, IReadOnlyList<ColumnDefinition> Columns, IReadOnlyList<string> Indexes)
{
	public string CreateTableSQL()
	{
		var columns = string.Join(",\n  ", Columns.Select(column => column.Definition));
		// IF NOT EXISTS leaves an existing table as it is, so columns added later reach older
		// files only through the reconciler.
		return $"CREATE TABLE IF NOT EXISTS {Name} (\n  {columns}\n);";
	}

	public string CreateIndexSQL()
	{
		// Each index entry is a complete statement ending in its own semicolon, so they join into
		// one batch.
		return string.Join("\n", Indexes);
	}

	public string CreateSQL()
	{
		return Indexes.Count == 0 ? CreateTableSQL() : CreateTableSQL() + "\n" + CreateIndexSQL();
	}
}
