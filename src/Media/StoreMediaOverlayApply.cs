using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.DataAccess.Media;

/// <summary>
/// Keeps an owner's bin of the shared store up to date:
/// every file in the folder has a media row and every
/// media row either has a file or is marked missing, so
/// the bin's listing and the store's listing match.
/// </summary>
public sealed class StoreMediaOverlayApply : IMediaOverlayApply
{
    private readonly IMediaItemQueries _itemQueries;
    private readonly IMediaItemCommands _itemCommands;
    private readonly IErrorLogger _logger;
    private readonly Func<string, bool>? _isAppOwnedFile;

    /// <param name="isAppOwnedFile">
    /// Reports whether a file below the bin folder, given by
    /// its path relative to that folder, is one the app owns.
    /// The overlay neither catalogues those files nor keeps
    /// rows for them.  Null means every file takes the
    /// ordinary reconcile.
    /// </param>
    public StoreMediaOverlayApply(
        IMediaItemQueries itemQueries,
        IMediaItemCommands itemCommands,
        IErrorLogger logger,
        Func<string, bool>? isAppOwnedFile = null) {
        _itemQueries = itemQueries;
        _itemCommands = itemCommands;
        _logger = logger;
        _isAppOwnedFile = isAppOwnedFile;
    }

    /// <summary>
    /// Walks the bin for one owner, reconciling its media
    /// rows against the files actually in it.  A row whose
    /// file is gone is marked "missing", a file with no row
    /// gets one, and a row whose file changed has its size,
    /// date and kind refreshed.  Reported is the number of rows
    /// created, refreshed, corrected or removed.
    /// </summary>
    public async Task<int> Apply(
        string folder,
        string ownerKind,
        Guid ownerID,
        IReadOnlyList<FileEntry> files,
        CancellationToken token = default) {
        if (string.IsNullOrWhiteSpace(ownerKind))
            throw new ArgumentException("Name the owner kind.", nameof(ownerKind));
        ArgumentNullException.ThrowIfNull(files);

        // Rejecting the root keeps the bin-prefix test in IsAppOwned meaningful, since it needs a
        // non-empty folder to put before the slash.
        string binFolder = FileKeys.RequirePlainRelativePath(folder, nameof(folder));
        if (binFolder.Length == 0)
            throw new ArgumentException(
                "An owner's bin is a folder below the store root, never the root itself.",
                nameof(folder));

        int changed = 0;

        // What the store contains, keyed by the relative path
        // the rows are keyed by too.  A file the app owns is
        // not something the overlay reconciles.
        var inStore = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        // Paths compare case-insensitively, so two entries differing only in case collapse into
        // one, and the later entry wins.
        foreach (var file in files.Where(file => !IsAppOwned(binFolder, file.RelativePath)))
            inStore[file.RelativePath] = file;

        // What the bin already catalogues.
        var rows = new List<MediaItem>();
        var inBin = await _itemQueries.UnderFolder(binFolder, token).ConfigureAwait(false);
        foreach (var row in inBin) {
            // Each deleted app-owned row counts towards the result like any other write.
            if (!IsAppOwned(binFolder, row.RelativePath)) {
                rows.Add(row);
            } else {
                // A file the app owns has no place in the
                // catalogue, so its row is removed.
                changed += await Attempt(row.RelativePath, () =>
                        _itemCommands.Delete(row._id, token)).ConfigureAwait(false);
            }
        }

        // This set is case-insensitive like inStore, so a file whose path differs from its row's
        // only in case is matched and gets no second row.
        var indexed = new HashSet<string>(
            rows.Select(row => row.RelativePath),
            StringComparer.OrdinalIgnoreCase);

        // A file with no row to catalogue it yet.
        foreach (var file in inStore.Values.Where(file => !indexed.Contains(file.RelativePath))) {
            // A new row takes the owner passed in and its kind from the file extension.
            changed += await Attempt(file.RelativePath, () => _itemCommands.Save(
                new MediaItem {
                    RelativePath = file.RelativePath,
                    Kind = FileKindByExtension.Of(file.RelativePath),
                    OwnerKind = ownerKind,
                    OwnerID = ownerID,
                    SizeBytes = file.SizeBytes,
                    DateModified = file.DateModified
                },
                token)).ConfigureAwait(false);
        }

        // A row whose file has changed or reappeared.
        foreach (var row in rows) {
            // A row that names no owner is adopted by this one.
            bool isAdopted = HasNoOwner(row);
            // Owner fields are set before the file check, so an adopted row is always written,
            // even when its file state already agrees or it is already missing.
            if (isAdopted) {
                row.OwnerKind = ownerKind;
                row.OwnerID = ownerID;
            }

            // The row's stored path is looked up case-insensitively, so its own casing is kept.
            if (inStore.TryGetValue(row.RelativePath, out var file)) {
                var kind = FileKindByExtension.Of(row.RelativePath);

                // A row that already agrees with its file is
                // left alone.
                bool refresh = isAdopted
                    || row.IsMissing
                    || row.SizeBytes != file.SizeBytes
                    || row.DateModified != file.DateModified
                    || row.Kind != kind;
                if (!refresh)
                    continue;

                row.IsMissing = false;
                row.Kind = kind;
                row.SizeBytes = file.SizeBytes;
                row.DateModified = file.DateModified;
            } else {
                // A row already marked missing whose file is still absent needs no write.
                if (!isAdopted && row.IsMissing)
                    continue;
                row.IsMissing = true;
            }

            // An adopted row is saved whole because the file-state write carries only kind, size,
            // date and the missing flag, not the owner.
            changed += await Attempt(row.RelativePath, () => isAdopted
                    ? _itemCommands.Save(row, token)
                    : WriteFileState(row, token)).ConfigureAwait(false);
        }

        // Counts successful writes only. For example, two new files, one refreshed row and one
        // deleted row give 4.
        return changed;
    }

    /// <summary>
    /// True when a row names no owner kind or no owner key.
    /// </summary>
    private static bool HasNoOwner(MediaItem row) =>
        string.IsNullOrEmpty(row.OwnerKind) || row.OwnerID == Guid.Empty;

    /// <summary>
    /// True when the relative path lies below the bin folder
    /// and the app owned hook claims the part after it.
    /// </summary>
    private bool IsAppOwned(string binFolder, string relativePath)
    {
        if (_isAppOwnedFile is null)
            return false;

        // The trailing slash stops bin "clips" from matching "clips2/a.mp4". For "clips/x.tmp" the
        // hook is given "x.tmp".
        string prefix = binFolder + "/";
        if (!relativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        return _isAppOwnedFile(relativePath[prefix.Length..]);
    }

    /// <summary>
    /// Writes only a row's file state where the commands
    /// support that write.  Commands without it save the
    /// whole row.
    /// </summary>
    private Task WriteFileState(MediaItem row, CancellationToken token) =>
        _itemCommands is IMediaItemFileStateCommands state
            ? state.SetFileState(
                row._id, row.Kind, row.SizeBytes, row.DateModified, row.IsMissing, token)
            : _itemCommands.Save(row, token);

    /// <summary>
    /// A failed write is logged and counts 0, so one bad row does not stop the rest. Cancellation
    /// is not caught and ends the walk.
    /// </summary>
    private async Task<int> Attempt(string relativePath, Func<Task> save) {
        try {
            await save().ConfigureAwait(false);
            return 1;
        } catch (Exception error) when (error is not OperationCanceledException) {
            _logger.AddToErrorLog(
                error,
                $"The media row for {relativePath} could not be saved.",
                LogMetaData.None);
            return 0;
        }
    }
}
