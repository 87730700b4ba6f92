namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// One column of a persisted entity's schema: the column name and its type / constraint
/// definition, exactly as it appears after the column name in a <c>CREATE TABLE</c> statement.
/// </summary>
/// <param name="Name">The column name.</param>
/// <param name="Definition">
/// The column's type and constraints, e.g. <c>TEXT NOT NULL</c>,
/// <c>TEXT NOT NULL UNIQUE</c>, or <c>TEXT NOT NULL COLLATE NOCASE</c>. It is emitted
/// verbatim, so the SQLite spelling (e.g. the <c>COLLATE NOCASE</c> the by-name tables use)
/// carries over unchanged.
/// </param>
public sealed record ColumnDefinition(string Name, string Definition);
