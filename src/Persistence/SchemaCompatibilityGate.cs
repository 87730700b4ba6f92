using TELTATRO.Common.Logging;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// Sets an existing database file aside when the build has changed its shape, before the
/// contexts work the file: the file is moved to a timestamped name (with its write-ahead-log
/// sidecars, the companions tracked one by one with the file the move is carrying), and the
/// start-up that follows writes a fresh database where the file stood.
/// </summary>
public static class SchemaCompatibilityGate
{
    /// <summary>
    /// The PRAGMA that carries the schema version in the file's own header.
    /// </summary>
    private const string SchemaVersionPragma = "user_version";

    /// <summary>
    /// The SQLite result code the native library reports for a file that exists but is not a database.
    /// </summary>
    private const int NotADatabaseErrorCode = 26;

    /// <summary>
    /// The SQLite result code the native library reports for a database file that is corrupt.
    /// </summary>
    private const int CorruptErrorCode = 11;

    /// <summary>
    /// Applies the gate to a database file at start-up, reading the current instant from the clock.
    /// </summary>
    /// <param name="databasePath">The path of the database file the contexts are about to work; an absent file is nothing to set aside.</param>
    /// <param name="logger">Receives the detail when the file's schema could not be read, so a failed probe never reads as a silent stand-down.</param>
    /// <returns>What happened: compatible and untouched, or set aside for a fresh start.</returns>
    public static SchemaGateResult Apply(string databasePath, IErrorLogger logger)
    {
        return Apply(databasePath, DateTimeOffset.Now, logger);
    }

    /// <summary>
    /// Applies the gate with the archive-name instant supplied.
    /// </summary>
    /// <param name="databasePath">The path of the database file the contexts are about to work; an absent file is nothing to set aside.</param>
    /// <param name="now">The instant printed into the archive name; an archive name already taken gets a suffix rather than being reused.</param>
    /// <param name="logger">Receives the detail when the file's schema could not be read, so a failed probe never reads as a silent stand-down.</param>
    /// <returns>What happened: compatible and untouched, or set aside for a fresh start.</returns>
    public static SchemaGateResult Apply(string databasePath, DateTimeOffset now, IErrorLogger logger)
    {
        return Apply(databasePath, now, logger, DiskSchemaGateFileOperations.Instance);
    }

    /// <summary>
    /// Applies the gate with the clock and the disk operations both supplied: an injected test exercises the move's failure behind a wall the test owns, without an operating-system file lock, while production runs the disk through <see cref="DiskSchemaGateFileOperations" />.
    /// </summary>
    internal static SchemaGateResult Apply(string databasePath, DateTimeOffset now, IErrorLogger logger, ISchemaGateFileOperations fileOperations)
    {
        // The probe runs before anything moves and holds no handle once it returns.
        Probe probed = ReadProbe(databasePath, logger, fileOperations);

        // A readable file carrying a recognised version (or none at all) passes straight through.
        if (!probed.Unreadable && IsCompatible(probed.Version))
        {
            // An absent file also ends here: its probe is readable with no version, which counts
            // as compatible.
            return SchemaGateResult.Compatible;
        }

        // Reached only when the file existed at the probe, so this covers a file removed since
        // then.
        if (!File.Exists(databasePath))
        {
            return SchemaGateResult.Compatible;
        }

        // One name is chosen up front so the file and both sidecars share the same archive stem.
        string archive = UniqueArchiveNameFor(databasePath, now);

        // Each file carried, in move order, so a failure mid-sequence puts the files back that moved.
        List<(string From, string To)> moved = new ();

        try
        {
            // Release pooled connections first, so no pooled handle holds the file while it moves.
            SqliteConnection.ClearAllPools();

            // The main file moves first: if it fails, nothing has moved. The sidecars follow it
            // under matching names.
            MoveTracked(databasePath, archive, moved, fileOperations);
            MoveTrackedIfPresent(databasePath + "-wal", archive + "-wal", moved, fileOperations);
            MoveTrackedIfPresent(databasePath + "-shm", archive + "-shm", moved, fileOperations);

            // Version is null when the file was unreadable; the banner then names only the
            // archive.
            return new SchemaGateResult(true, archive, probed.Version, null, probed.Unreadable);
        }
        catch (Exception exception)
        {
            // Undoes whatever moved so far, so a failed sweep leaves the original names in place
            // where it can.
            List<string> stranded = MoveBack(moved, fileOperations);
            string whatWasFound = probed.Unreadable
                ? "the file is not a readable database"
                : $"found version {probed.Version}";

            string aftermath = stranded.Count == 0
                ? string.Empty
                : " Some files could not be moved back and remain at their new names: " + string.Join(", ", stranded) + ".";

            // Superseded is false, so start-up works the existing file, and the banner carries
            // this warning.
            return new SchemaGateResult(
                false,
                null,
                probed.Version,
                $"Database: this build expects a different database shape ({whatWasFound}), and the existing file could not be set aside ({exception.Message}).{aftermath} Nothing was deleted; starting against the existing database.",
                probed.Unreadable);
        }
    }

    /// <summary>
    /// The name the superseded database file is moved to, placed beside it under the original folder.
    /// </summary>
    /// <remarks>
    /// The instant prints with a three-digit fraction, millisecond resolution, so two fresh
    /// starts close together rarely print the same name; on a collision the gate appends a small
    /// numeric suffix instead.
    /// </remarks>
    public static string ArchiveNameFor(string databasePath, DateTimeOffset when)
    {
        // "app.db" becomes "app.db.superseded-" followed by eight date digits, a dash, and nine
        // digits of 24-hour time down to milliseconds, in the offset of when.
        return $"{databasePath}.superseded-{when:yyyyMMdd-HHmmssfff}";
    }

    /// <summary>The database's schema version, or <c>null</c> when the file is absent or cannot be read.</summary>
    public static int? ReadSchemaVersion(string databasePath, IErrorLogger logger)
    {
        return ReadProbe(databasePath, logger, DiskSchemaGateFileOperations.Instance).Version;
    }

    /// <summary>True when the stored version is one this build works: an absent or unreadable version, version zero (an unstamped file), or this build's version.</summary>
    public static bool IsCompatible(int? storedVersion)
    {
        // A newer version, and any negative value user_version can hold, set the file aside.
        return storedVersion is null or 0 or VideoProducerSchema.CurrentSchemaVersion;
    }

    /// <summary>An archive name that names no existing file: the millisecond shape, suffixed when that name is taken.</summary>
    private static string UniqueArchiveNameFor(string databasePath, DateTimeOffset when)
    {
        string baseName = ArchiveNameFor(databasePath, when);
        string candidate = baseName;
        // The suffix starts at 2, so the candidates run base, base-2, base-3 and so on.
        int suffix = 2;

        while (ArchiveExists(candidate))
        {
            candidate = $"{baseName}-{suffix}";
            suffix++;
        }

        return candidate;
    }

    /// <summary>True when any member of the archive set already carries the name.</summary>
    private static bool ArchiveExists(string archive)
    {
        // The sidecar names count too, so a moved sidecar never lands on a leftover file from an
        // earlier archive.
        return File.Exists(archive) || File.Exists(archive + "-wal") || File.Exists(archive + "-shm");
    }

    /// <summary>
    /// Reads the file's own schema-version PRAGMA on a read-only, non-pooled connection.
    /// </summary>
    private static Probe ReadProbe(string databasePath, IErrorLogger logger, ISchemaGateFileOperations fileOperations)
    {
        if (!File.Exists(databasePath))
        {
            // An absent file is not logged and reads as compatible.
            return new Probe(null, false);
        }

        try
        {
            using SqliteConnection connection = fileOperations.OpenReadOnly(databasePath);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = $"PRAGMA {SchemaVersionPragma};";
            object? version = command.ExecuteScalar();

            return new Probe(version is null ? 0 : Convert.ToInt32(version), false);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode is CorruptErrorCode or NotADatabaseErrorCode)
        {
            // A file that is not a database at all, or is corrupt, is set aside by the same sweep as a superseded one; the archive keeps the file untouched.
            return new Probe(null, true);
        }
        catch (Exception exception)
        {
            // Any other failure, such as a locked file or a denied path, is logged. It reads as
            // readable with no version, so the gate passes the file through untouched.
            logger.AddToErrorLog(
                exception,
                $"The schema version of the database at '{databasePath}' could not be read; start-up carries on against the existing file.");

            return new Probe(null, false);
        }
    }

    /// <summary>Moves the file and records the pair, so a failure midway can put the file back.</summary>
    private static void MoveTracked(string from, string to, List<(string From, string To)> moved, ISchemaGateFileOperations fileOperations)
    {
        fileOperations.Move(from, to);
        // The pair is recorded only after the move succeeds, so a move that failed is never moved
        // back.
        moved.Add((from, to));
    }

    /// <summary>Tracks a sidecar's move when one exists; a startup that closed cleanly leaves none behind.</summary>
    private static void MoveTrackedIfPresent(string from, string to, List<(string From, string To)> moved, ISchemaGateFileOperations fileOperations)
    {
        // A missing sidecar is not an error; only the main file's move is required.
        if (File.Exists(from))
        {
            MoveTracked(from, to, moved, fileOperations);
        }
    }

    /// <summary>Puts moved files back in reverse order, returning the names of any that could not be put back.</summary>
    private static List<string> MoveBack(List<(string From, string To)> moved, ISchemaGateFileOperations fileOperations)
    {
        List<string> stranded = new ();

        // Reverse order puts the sidecars back before the main file.
        for (int index = moved.Count - 1; index >= 0; index--)
        {
            try
            {
                fileOperations.Move(moved[index].To, moved[index].From);
            }
            catch
            {
                // Keeps going after a failure; the archive-side name is reported so the user can
                // find the file.
                stranded.Add(moved[index].To);
            }
        }

        return stranded;
    }

    /// <summary>The schema version a file carries and whether the native library could read the file at all.</summary>
    private sealed record Probe(int? Version, bool Unreadable);
}
