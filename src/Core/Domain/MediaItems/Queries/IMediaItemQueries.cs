/*
 * Declares read lookups for media items. Lookups by ID or relative path may return null, and lists
 * are taken by owner kind and ID or under a folder.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

public interface IMediaItemQueries
{
    Task<MediaItem?> ByID(Guid id, CancellationToken token = default);
    Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default);
    Task<IReadOnlyList<MediaItem>> ForOwner(string ownerKind, Guid ownerID, CancellationToken token = default);
    Task<IReadOnlyList<MediaItem>> UnderFolder(string relativeFolder, CancellationToken token = default);
}
