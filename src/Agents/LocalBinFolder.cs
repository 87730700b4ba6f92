using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.VideoProducerContext.DataAccess.Agents;

/// <summary>
/// The bin folder an owner points its agents' context at,
/// as a full path the agent can read straight off the disk.
/// </summary>
public static class LocalBinFolder
{
    /// <summary>
    /// The message surfaced when the owner's folder cannot be
    /// resolved to a path on this machine.
    /// </summary>
    public const string FolderNotChosen = "Choose this presentation's folder first.";

    /// <summary>
    /// Resolves the owner's bin folder to a full path this
    /// machine can read, creating it when the store it lives
    /// in is there to create it in.
    /// </summary>
    public static string? Ensure(IFileLocalPaths localPaths, string binFolder)
    {
        string relative = FileKeys.RequirePlainRelativePath(binFolder, nameof(binFolder));
        // An empty relative path would be the store root.
        if (relative.Length == 0)
            throw new ArgumentException(
                "An owner's bin is a folder, never the whole store.",
                nameof(binFolder));

        // A folder the store cannot map to this machine means no folder has been chosen yet.
        if (!localPaths.TryFullPath(relative, out var fullPath))
            throw new InvalidOperationException(FolderNotChosen);

        if (Directory.Exists(fullPath))
            return fullPath;

        // The folder is gone.  Say so when the store this
        // machine reads is not there either, rather than
        // making a folder the sync client never meant to have.
        if (!Directory.Exists(HoldingFolder(localPaths, relative)))
            throw new InvalidOperationException("Folder not found. Is Dropbox running?");

        // The folder is only created when some folder at or above it already exists.
        // CreateDirectory also makes any missing folders in between.
        return Directory.CreateDirectory(fullPath).FullName;
    }

    /// <summary>
    /// The first folder on the way down to the given one that
    /// the store resolves to a full path, starting at the root.
    /// Empty when none resolves.
    /// </summary>
    private static string HoldingFolder(IFileLocalPaths localPaths, string folder)
    {
        // Tries each prefix ending before a slash, root first. For "a/b/c" it tries "", "a", then
        // "a/b".
        for (var index = 0; index < folder.Length; index++) {
            if (index > 0 && folder[index] != '/')
                continue;

            if (localPaths.TryFullPath(folder[..index], out var holding))
                return holding;
        }

        // The full folder itself is the last try.
        return localPaths.TryFullPath(folder, out var whole) ? whole : "";
    }
}
