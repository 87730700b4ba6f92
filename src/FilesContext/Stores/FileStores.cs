using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>Reads the file store (handed in by the caller). Paths are store-relative, "/"-separated.</summary>
public interface IFileQueries
{
    Task<FileEntry?> Find(string relativePath, CancellationToken token = default);
    Task<IReadOnlyList<FileEntry>> ListRecursive(string folder, CancellationToken token = default);
}

/// <summary>Writes the file store (handed in by the caller).</summary>
public interface IFileCommands
{
    Task<FileEntry> Upload(FileUpload upload, IProgress<long>? progress = null, CancellationToken token = default);
    Task Delete(string relativePath, CancellationToken token = default);
}

/// <summary>Where a store path lies on this computer, for a store that has one.</summary>
public interface IFileLocalPaths
{
    bool TryFullPath(string relativePath, out string fullPath);
}

/// <summary>Tells of files changed in the store, with the store-relative folder of each.</summary>
public interface IFileChangeSource
{
    event Action<string> Changed;
}
