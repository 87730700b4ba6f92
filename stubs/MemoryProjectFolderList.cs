// Stands in for the product's saved list of project folders (its app settings), which is not part of this repo.
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace Stubs;

/// <summary>The project folders, kept in memory for the life of the process.</summary>
public sealed class MemoryProjectFolderList : IProjectFolderList
{
    private readonly object _gate = new();
    private readonly List<string> _paths = [];

    public MemoryProjectFolderList(IEnumerable<string>? paths = null)
    {
        foreach (string path in paths ?? [])
            Add(path);
    }

    /// <summary>The folders in the order added (a copy taken under the lock).</summary>
    public IReadOnlyList<string> Paths
    {
        get
        {
            lock (_gate)
                return _paths.ToArray();
        }
    }

    /// <summary>Adds a folder; one already listed (ignoring case, as the store compares) is not added twice.</summary>
    public void Add(string projectFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectFolder);
        lock (_gate)
        {
            if (!_paths.Contains(projectFolder, StringComparer.OrdinalIgnoreCase))
                _paths.Add(projectFolder);
        }
    }

    /// <summary>Removes the folder (ignoring case); one not listed is nothing to remove.</summary>
    public void Remove(string projectFolder)
    {
        lock (_gate)
            _paths.RemoveAll(path => string.Equals(path, projectFolder, StringComparison.OrdinalIgnoreCase));
    }
}
