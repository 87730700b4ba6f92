using System.Text.Json;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
///   Where the locally running Dropbox client keeps its account folders.
///
///   The media folders of a presentation are, more often than not, inside one of these:
///
///   <code>
///     C:\Users\you\Dropbox\Productions\Some production\pictures
/// </code>
///
///   Those folders exist, with the same content, on every machine that is signed in to
///   the same Dropbox - each one under *its own* account's folder. Storing the full
///   path therefore binds the production to one machine: the moment the presentation
///   is picked up on any other machine, that path points at nothing.
///
///   So the path is stored in the form
///
///   <code>
///     {Dropbox}/Productions/Some production/pictures
///   </code>
///
///   and read back against whichever folder Dropbox reports on *this* machine. The
///   production is then maintained once, on one machine, and is found again on every
///   machine that takes part in it - provided they use the same Dropbox account.
///
///   The roots are the account folders *as Dropbox itself registered them*. Two
///   accounts are possible at the same time ( a personal and a business account ),
///   and each one's own folder is a root of its own; a folder that lies in several of
///   them is stored relative to one of them, and found again in whichever of them it
///   exists.
///
///   The forward slash, which the stored form uses throughout, is accepted by Windows
///   itself in any path that is handed to the operating system.
/// </summary>
public sealed class DropboxRoots
{
    /// <summary>
    ///   The token that stands for a Dropbox account folder in a stored path.
    /// </summary>
    public const string Token = "{Dropbox}";

    /// <summary>
    /// Non-blank, normalized and distinct ignoring case, in the order given.
    /// </summary>
    private readonly IReadOnlyList<string> _roots;

    public DropboxRoots( IEnumerable<string> roots )
    {
        // Distinct keeps the first occurrence, so personal stays ahead of business when both name
        // the same folder.
        _roots = roots
            .Where( root => !string.IsNullOrWhiteSpace( root ) )
            .Select( FolderPaths.Normalize )
            .Distinct( StringComparer.OrdinalIgnoreCase )
            .ToList();
    }

    /// <summary>
    ///   The folders themselves, in the order Dropbox reports them in - personal
    ///   first.
    /// </summary>
    public IReadOnlyList<string> Roots => _roots;

    /// <summary>
    ///   Reads Dropbox's own account of itself - its info.json - and takes the path of
    ///   the personal and the business account from it. A missing or unreadable file
    ///   gives no roots.
    /// </summary>
    public static DropboxRoots FromInfoFile( string? infoFile, IErrorLogger logger )
    {
        if ( string.IsNullOrWhiteSpace( infoFile ) || !File.Exists( infoFile ) )
            return new DropboxRoots( [] );

        try
        {
            using var document = JsonDocument.Parse( File.ReadAllText( infoFile ) );

            var result = new List<string>();

            // This order sets the order of Roots, and with it the fallback ToLocal picks when no
            // candidate exists.
            foreach ( var name in new[] { "personal", "business" } )
            {
                if ( !document.RootElement.TryGetProperty( name, out var account )
                     || account.ValueKind != JsonValueKind.Object
                     || !account.TryGetProperty( "path", out var path )
                     || path.ValueKind != JsonValueKind.String )
                    continue;

                var value = path.GetString();

                // An empty path is skipped; the constructor would also drop a blank one.
                if ( value is not null && value.Length > 0 )
                    result.Add( value );
            }

            return new DropboxRoots( result );
        }
        catch ( Exception exception ) when (
            exception is JsonException
                or IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException )
        {
            // With no roots, ToStored returns every path unchanged, so full paths are stored.
            logger.AddToErrorLog(
                exception,
                "Dropbox's info.json could not be read; media folders are stored with their full paths." );

            return new DropboxRoots( [] );
        }
    }

    /// <summary>
    ///   <paramref name="localPath"/> as it is stored: below an account folder, rewritten to the token. A path that belongs to no known account folder is
    ///   stored unchanged.
    /// </summary>
    public string ToStored( string localPath )
    {
        // A path that already carries the token passes through, so storing twice gives the same
        // result.
        if ( string.IsNullOrWhiteSpace( localPath ) || localPath.StartsWith( Token, StringComparison.OrdinalIgnoreCase ) )
            return localPath;

        string path;

        try
        {
            // Relative and malformed paths are stored as given rather than rewritten.
            if ( !FolderPaths.IsFullPath( localPath ) )
                return localPath;

            path = FolderPaths.Normalize( localPath );
        }
        catch ( Exception exception ) when ( exception is ArgumentException
                                                 or NotSupportedException
                                                 or PathTooLongException )
        {
            return localPath;
        }

        // Longest root first, so a root nested inside another one wins for paths below it.
        foreach ( var root in _roots.OrderByDescending( root => root.Length ) )
        {
            if ( path.Equals( root, StringComparison.OrdinalIgnoreCase ) )
                return Token;

            // The separator check stops root C:\Dropbox matching C:\Dropbox2\x. Root
            // C:\Users\you\Dropbox with C:\Users\you\Dropbox\Productions\pictures gives
            // {Dropbox}/Productions/pictures.
            if ( path.Length > root.Length
                 && path.StartsWith( root, StringComparison.OrdinalIgnoreCase )
                 && IsSeparator( root, path[ root.Length ] ) )
                return Token + "/" + path[ ( root.Length + 1 ).. ].Replace( '\\', '/' );
        }

        return localPath;
    }

    /// <summary>
    ///   <paramref name="storedPath"/> against the account folders of this machine
    ///   and the first of them that exists here, or - for a machine on which none of
    ///   them exists - the first of them, so the folder picker opens in the right
    ///   place instead of in nothing at all. A path without the token ( a legacy,
    ///   machine bound entry ) is returned unchanged.
    /// </summary>
    public string ToLocal( string storedPath )
    {
        // Without roots a token path cannot be resolved and is returned as stored.
        if ( string.IsNullOrWhiteSpace( storedPath )
              || !storedPath.StartsWith( Token, StringComparison.OrdinalIgnoreCase )
              || _roots.Count == 0 )
            return storedPath;

        // The bare token leaves rest empty, which maps to the root itself.
        var rest = storedPath[ Token.Length.. ].TrimStart( '/', '\\' );

        var candidates = _roots
            .Select( root => rest.Length == 0
                ? root
                : FolderPaths.Combine(
                    root,
                    rest.Replace( '/', FolderPaths.IsWindowsShaped( root ) ? '\\' : Path.DirectorySeparatorChar ) ) )
            .ToList();

        // candidates is never empty here because the roots were checked above.
        return candidates.FirstOrDefault( Directory.Exists ) ?? candidates[ 0 ];
    }

    /// <summary>
    /// The separator follows the shape of the root, not of the running platform.
    /// </summary>
    private static bool IsSeparator( string root, char character )
        => character == ( FolderPaths.IsWindowsShaped( root ) ? '\\' : Path.DirectorySeparatorChar );
}
