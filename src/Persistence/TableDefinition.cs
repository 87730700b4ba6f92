namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// One table's schema: the table name and its columns, in declaration order (the first
/// column is the identifier the relational save path keys rows on).
/// </summary>
/// <param name="Name">The table name.</param>
/// <param name="Columns">The columns, in declaration order.</param>
public sealed record TableDefinition(string Name, IReadOnlyList<ColumnDefinition> Columns);
