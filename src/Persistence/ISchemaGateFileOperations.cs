using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>The disk operations the schema gate performs: the superseded file's sweep and the schema probe's connection, behind a seam so a test exercises the move's failure deterministically rather than under a side handle the operating system shares. Production runs <see cref="DiskSchemaGateFileOperations" />.</summary>
internal interface ISchemaGateFileOperations
{
    /// <summary>Moves one file; an already-occupied destination or a held source fails, as the disk's own move does. Source path comes first, then the destination path.</summary>
    void Move(string from, string to);

    /// <summary>A read-only connection to the file, opened but not pooled, so the probe's select owns no handle past its close; the caller disposes it.</summary>
    SqliteConnection OpenReadOnly(string databasePath);
}
