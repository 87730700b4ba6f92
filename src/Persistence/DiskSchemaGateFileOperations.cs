using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>The real disk behind the schema gate: a move via <see cref="File.Move(string, string)" />, a read-only open via Microsoft.Data.Sqlite.</summary>
/// <remarks>Pooling is off for the probe connection: a non-pooled connection returns the file handle on close, so the probe leaves no handle open on the probed file.</remarks>
internal sealed class DiskSchemaGateFileOperations : ISchemaGateFileOperations
{
    /// <summary>The shared disk operations instance; the operations carry no state.</summary>
    public static readonly DiskSchemaGateFileOperations Instance = new ();

    /// <inheritdoc />
    public void Move(string from, string to)
    {
        // File.Move without overwrite throws when the destination exists; the gate picks an unused
        // archive name beforehand.
        File.Move(from, to);
    }

    /// <inheritdoc />
    public SqliteConnection OpenReadOnly(string databasePath)
    {
        // ReadOnly mode opens an existing file only and never creates one at the path.
        SqliteConnection connection = new (new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());

        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // A failed open disposes the connection before rethrowing; on success the caller owns
            // and disposes it.
            connection.Dispose();
            throw;
        }
    }
}
