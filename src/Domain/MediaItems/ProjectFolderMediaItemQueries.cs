/*
 * Answers media item lookups by scanning every project held in a ProjectFolderStore instead of
 * querying a database. Each public query hands a predicate to Read, which filters, decodes,
 * records and sorts the matches under the store's lock. Results come back as already completed
 * tasks, and the cancellation token is never consulted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;

/// <summary>
/// Reads media items from the store of loaded project folders.
/// </summary>
public sealed class ProjectFolderMediaItemQueries : IMediaItemQueries
{
    private readonly ProjectFolderStore _store;

    public ProjectFolderMediaItemQueries(ProjectFolderStore store)
    {
        _store = store;
    }

    /// <inheritdoc />
    public Task<MediaItem?> ByID(System.Guid id, CancellationToken token = default)
    {
        // With several matches, the one whose path sorts first ignoring case wins; with none, the
        // result is null.
        return Task.FromResult(Read(item => item._id == id).FirstOrDefault());
    }

    /// <inheritdoc />
    public Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default)
    {
        return Task.FromResult(Read(item => item.RelativePath == relativePath).FirstOrDefault());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<MediaItem>> ForOwner(string ownerKind, System.Guid ownerID, CancellationToken token = default)
    {
        // Owner kind is compared with string equality, so case matters here, unlike the folder
        // match.
        return Task.FromResult<IReadOnlyList<MediaItem>>(Read(item => item.OwnerKind == ownerKind && item.OwnerID == ownerID));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<MediaItem>> UnderFolder(string relativeFolder, CancellationToken token = default)
    {
        // Uses the same prefix rule as SQLiteMediaItemQueries; an empty prefix matches every item.
        var prefix = SQLiteMediaItemQueries.FolderPrefix(relativeFolder);
        return Task.FromResult<IReadOnlyList<MediaItem>>(Read(item => prefix.Length == 0
            || item.RelativePath.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)));
    }

    // Every matching MediaItem, across every loaded project. Each is decoded once and its file state refreshed, so
    // the queries see the same view a project does.
    private List<MediaItem> Read(System.Func<MediaItem, bool> matches)
    {
        // ToList runs inside the Locked callback, so the lazy query is fully evaluated before
        // Locked returns.
        return _store.Locked(() => _store.Projects()
            .SelectMany(project => project.Media.Values)
            .Where(stored => matches(stored.Value))
            .Select(stored =>
            {
                // The filter tests stored.Value, but the returned item is decoded from
                // stored.Text.
                var item = ProjectFolderJson.ReadMedia(stored.Text, null);
                _store.Baselines.Record(item, ProjectFolderJson.MediaText(item), _store.Revision, null);
                _store.ApplyFileState(item);
                return item;
            })
            .OrderBy(item => item.RelativePath, System.StringComparer.OrdinalIgnoreCase)
            .ToList());
    }
}
