/*
 * Declares the write side of media items, split by concern into four interfaces: core item
 * changes, file-state updates, takes, and style stamps. Every method takes an optional
 * cancellation token. Save and RenameFile hand back a MediaItem, MoveReferences and Rebase return
 * an int, and the rest return nothing.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

public interface IMediaItemCommands
{
    Task<MediaItem> Save(MediaItem item, CancellationToken token = default);
    Task Delete(Guid id, CancellationToken token = default);
    Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default);
    Task SetCaption(Guid mediaID, string caption, CancellationToken token = default);
    Task<MediaItem> RenameFile(Guid mediaID, string newRelativePath, CancellationToken token = default);
    /// <summary>
    /// MediaItemChangeRules and MediaCarryOver describe the same-kind-and-owner rule and what a
    /// replacing item keeps when references move from one item to another.
    /// </summary>
    Task<int> MoveReferences(Guid oldMediaID, Guid newMediaID, CancellationToken token = default);
}

public interface IMediaItemFileStateCommands
{
    /// <summary>
    /// The nullable size and date match MediaItem's nullable SizeBytes and DateModified.
    /// </summary>
    Task SetFileState(Guid mediaID, FileKind kind, long? sizeBytes, DateTimeOffset? dateModified, bool isMissing, CancellationToken token = default);
    Task<int> Rebase(string oldFolder, string newFolder, CancellationToken token = default);
}

public interface IMediaTakeCommands
{
    Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default);
    Task SetTakeNote(Guid mediaID, string? whatWasWrong, CancellationToken token = default);
}

public interface IMediaStyleStampCommands
{
    Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default);
    Task SetMadeWith(Guid mediaID, string? madeWith, CancellationToken token = default);
}
