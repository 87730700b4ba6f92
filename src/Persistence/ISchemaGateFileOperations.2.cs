using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

internal interface ISchemaGateFileOperations
{
    /// <summary>
    /// Source path comes first, then the destination path.
    /// </summary>
    void Move(string from, string to);
    SqliteConnection OpenReadOnly(string databasePath);
}
