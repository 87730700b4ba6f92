// Stands in for the product's file store change feed (TELTATRO.FilesContext), which is not part of this repo: here a FileSystemWatcher over the store's root.
using TELTATRO.FilesContext.Core.Stores;

namespace Stubs;

/// <summary>Watches a root folder and tells of each created, changed, deleted or renamed file by its store-relative "/" folder.</summary>
public sealed class DiskFileChangeSource : IFileChangeSource, IDisposable
{
    private readonly string _root;
    private readonly FileSystemWatcher _watcher;

    public DiskFileChangeSource(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Directory.CreateDirectory(_root);
        _watcher = new FileSystemWatcher(_root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += (_, e) => Raise(e.FullPath);
        _watcher.Changed += (_, e) => Raise(e.FullPath);
        _watcher.Deleted += (_, e) => Raise(e.FullPath);
        _watcher.Renamed += (_, e) =>
        {
            Raise(e.OldFullPath);
            if (!string.Equals(Path.GetDirectoryName(e.OldFullPath), Path.GetDirectoryName(e.FullPath), StringComparison.Ordinal))
                Raise(e.FullPath);
        };
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>Raised on the watcher's thread with the store-relative folder ("" = root) of the changed file.</summary>
    public event Action<string>? Changed;

    public void Dispose() => _watcher.Dispose();

    private void Raise(string fullPath)
    {
        string? folder = Path.GetDirectoryName(fullPath);
        if (folder is null)
            return;
        string relative = Path.GetRelativePath(_root, folder).Replace(Path.DirectorySeparatorChar, '/');
        Changed?.Invoke(relative == "." ? "" : relative);
    }
}
