// Stands in for the product's file store (TELTATRO.FilesContext), which is not part of this repo: here one root folder on disk.
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;

namespace Stubs;

/// <summary>A file store over one root folder on disk. Store paths are relative and "/"-separated; "" is the root.</summary>
public sealed class DiskFileStore : IFileQueries, IFileCommands, IFileLocalPaths
{
    public DiskFileStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Directory.CreateDirectory(Root);
    }

    /// <summary>The full path of the store's root folder.</summary>
    public string Root { get; }

    public Task<FileEntry?> Find(string relativePath, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        string path = Plain(relativePath, nameof(relativePath));
        var file = new FileInfo(Full(path));
        return Task.FromResult(path.Length > 0 && file.Exists ? Entry(path, file) : null);
    }

    /// <summary>Every file under the folder, by store path; a missing folder gives an empty list.</summary>
    public Task<IReadOnlyList<FileEntry>> ListRecursive(string folder, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var directory = new DirectoryInfo(Full(Plain(folder, nameof(folder))));
        if (!directory.Exists)
            return Task.FromResult<IReadOnlyList<FileEntry>>([]);

        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        IReadOnlyList<FileEntry> files = directory.EnumerateFiles("*", options)
            .Select(file => Entry(Path.GetRelativePath(Root, file.FullName).Replace(Path.DirectorySeparatorChar, '/'), file))
            .OrderBy(file => file.RelativePath, StringComparer.Ordinal)
            .ToList();
        return Task.FromResult(files);
    }

    /// <summary>Writes the content under Folder/FileName, creating the folder; an existing file is replaced.</summary>
    public async Task<FileEntry> Upload(FileUpload upload, IProgress<long>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(upload);
        string folder = Plain(upload.Folder ?? "", nameof(upload));
        string name = upload.FileName;
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['/', '\\']) >= 0 || name is "." or "..")
            throw new ArgumentException($"'{name}' is not a file name.", nameof(upload));

        string path = folder.Length == 0 ? name : folder + "/" + name;
        string full = Full(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var target = new FileStream(full, FileMode.Create, FileAccess.Write);
        try
        {
            await using (target)
            {
                byte[] buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await upload.Content.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    written += read;
                    progress?.Report(written);
                }
            }
        }
        catch
        {
            // A failed or cancelled upload leaves no part-written file behind.
            File.Delete(full);
            throw;
        }
        return Entry(path, new FileInfo(full));
    }

    /// <summary>Deletes the file; an absent file is nothing to delete.</summary>
    public Task Delete(string relativePath, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        string path = Plain(relativePath, nameof(relativePath));
        string full = Full(path);
        if (path.Length > 0 && File.Exists(full))
            File.Delete(full);
        return Task.CompletedTask;
    }

    /// <summary>Root + path; false for a rooted path or one with a ".." segment.</summary>
    public bool TryFullPath(string relativePath, out string fullPath)
    {
        fullPath = "";
        if (!TryPlain(relativePath, out string path))
            return false;
        fullPath = Full(path);
        return true;
    }

    /// <summary>The plain form of a store path: backslashes become "/", empty and "." segments go; rooted paths and ".." are refused.</summary>
    public static bool TryPlain(string relativePath, out string plain)
    {
        plain = "";
        if (relativePath is null)
            return false;
        string path = relativePath.Replace('\\', '/');
        if (path.StartsWith('/') || Path.IsPathRooted(path) || (path.Length >= 2 && path[1] == ':'))
            return false;
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(segment => segment != ".").ToArray();
        if (segments.Contains(".."))
            return false;
        plain = string.Join('/', segments);
        return true;
    }

    private static string Plain(string relativePath, string paramName)
        => TryPlain(relativePath, out string plain)
            ? plain
            : throw new ArgumentException($"'{relativePath}' is not a plain relative store path.", paramName);

    private string Full(string plainPath) => plainPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Aggregate(Root, Path.Combine);

    private static FileEntry Entry(string path, FileInfo file) => new(path, file.Length, new DateTimeOffset(file.LastWriteTimeUtc));
}
