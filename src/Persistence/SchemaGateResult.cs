namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The outcome of <see cref="SchemaCompatibilityGate.Apply(string, TELTATRO.Common.Logging.IErrorLogger)"/>: whether the build set a superseded database file aside, and what the user should be told.
/// </summary>
/// <param name="Superseded">True when the file was set aside; false when the file was already this build's shape, absent, or the move failed.</param>
/// <param name="ArchivedTo">The archive name the file was moved to; set only with <see cref="Superseded"/>.</param>
/// <param name="PreviousVersion">The version the existing file carried, when one could be read.</param>
/// <param name="Warning">Why the existing file could not be set aside; <c>null</c> when nothing went amiss.</param>
/// <param name="Unreadable">True when the existing file was not a readable database at all (corrupt or not a database), so the banner line names the archive rather than a version it never had.</param>
public sealed record SchemaGateResult(bool Superseded, string? ArchivedTo, int? PreviousVersion, string? Warning, bool Unreadable = false)
{
    /// <summary>The result for an existing file already borne in this build's own shape, or an absent file.</summary>
    public static readonly SchemaGateResult Compatible = new (false, null, null, null);

    /// <summary>
    /// What the start-up carries to the user: the archive line when the file was set aside, the warning when it could not be, and <c>null</c> when nothing went amiss.
    /// </summary>
    public string? BannerLine
    {
        get
        {
            // Compatible carries no warning, so the banner is null unless a move failed.
            if (!Superseded)
            {
                return Warning;
            }

            // A readable superseded file always carries the version the probe read.
            if (!Unreadable)
            {
                return $"Database: this build changed the shape of the database (it was version {PreviousVersion}). The previous one is kept at {ArchivedTo} and a fresh one has been started.";
            }

            // An unreadable file has no version to report, so this line names only the archive.
            return $"Database: the existing database file was unreadable (it is not a valid database). It is kept at {ArchivedTo} and a fresh one has been started.";
        }
    }
}
