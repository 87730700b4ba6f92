using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.DataAccess.Media
{
    /// <summary>The <see cref="IMediaOverlayReconciler"/>: the ONE media seam.
    /// It walks a bin on disk (<see cref="IFileQueries.ListRecursive"/>) and hands the walk to the
    /// single apply stage (<see cref="IMediaOverlayApply"/>) that syncs media_versions per file.
    ///
    /// <para>Two callers share the walk, never two ingesters: <see cref="Reconcile"/> runs it on
    /// request; the <see cref="MediaOverlayWatch"/> runs it when files change.
    /// Serialized: one full pass at a time, and queued runs of the same owner COLLAPSE --
    /// at most one more pass per owner is queued behind the one in flight, and later callers
    /// join it. Walk errors go to the error log and return 0.</para>
    /// </summary>
    public sealed class MediaOverlayReconciler : IMediaOverlayReconciler
    {
        private readonly IFileQueries _files;
        private readonly IMediaOverlayApply _apply;
        private readonly IErrorLogger _logger;

        /// <summary>One full pass at a time across every owner (so the in-memory
        /// planning the apply stage does never races a concurrent walk of the same bin).</summary>
        private readonly SemaphoreSlim _onePass = new(1, 1);
        /// <summary>
        /// Guards _queuedByOwner only and is never held across an await.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// An entry means a pass for that owner is queued but not started. It is removed the moment
        /// the pass starts, so a change arriving mid-walk queues a fresh pass instead of joining
        /// one that may miss it.
        /// </summary>
        private readonly Dictionary<(string ownerKind, Guid ownerID), Task<int>> _queuedByOwner = new();

        public MediaOverlayReconciler(IFileQueries files, IMediaOverlayApply apply, IErrorLogger logger)
        {
            _files = files;
            _apply = apply;
            _logger = logger;
        }

        /// <summary>The single-DB shape: the same-store adapter over the given queries
        /// and commands.</summary>
        public MediaOverlayReconciler(
            IFileQueries files,
            IMediaItemQueries itemQueries,
            IMediaItemCommands itemCommands,
            IErrorLogger logger,
            Func<string, bool>? isAppOwnedFile = null)
            : this(files, new StoreMediaOverlayApply(itemQueries, itemCommands, logger, isAppOwnedFile), logger)
        {
        }

        /// <summary>Raised after every pass of <see cref="RunPass"/> completes -- even a
        /// zero-change walk or one that logged a walk error -- with the owner whose bin was
        /// indexed.</summary>
        public event Action<string, Guid>? Indexed;

        /// <summary>
        /// Validation throws synchronously, before anything is queued. Keys compare ownerKind
        /// ordinally. A request that joins a queued pass gets that pass's bin folder, not its own.
        /// </summary>
        public Task<int> Reconcile(string ownerKind, Guid ownerID, string binFolder, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(ownerKind))
                throw new ArgumentException("Name the owner kind.", nameof(ownerKind));

            // An empty result is the store root.
            var folder = FileKeys.RequirePlainRelativePath(binFolder, nameof(binFolder));
            if (folder.Length == 0)
                throw new ArgumentException("An owner's bin is a folder below the store root, never the root itself.", nameof(binFolder));

            var key = (ownerKind, ownerID);

            lock (_gate)
            {
                // A pass already queued for this owner has not started yet, so it covers this
                // request too; later callers simply join its outcome (count included).
                if (!_queuedByOwner.TryGetValue(key, out var queued))
                {
                    // Started with CancellationToken.None, so one caller cancelling never cancels
                    // a pass other callers have joined.
                    queued = Task.Run(() => RunWhenItsTurn(key, folder), CancellationToken.None);
                    _queuedByOwner[key] = queued;
                }

                // Cancels only this caller's wait; the shared pass runs on.
                return queued.WaitAsync(token);
            }
        }

        private async Task<int> RunWhenItsTurn((string ownerKind, Guid ownerID) key, string binFolder)
        {
            await _onePass.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    // Removed under the pass lock before walking, which is what keeps "queued"
                    // meaning "not started".
                    _queuedByOwner.Remove(key);
                }

                return await RunPass(key.ownerKind, key.ownerID, binFolder, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a faulted pass never blocks later owners.
                _onePass.Release();
            }
        }

        private async Task<int> RunPass(string ownerKind, Guid ownerID, string binFolder, CancellationToken token)
        {
            var changed = 0;

            try
            {
                var files = await _files.ListRecursive(binFolder, token).ConfigureAwait(false);
                // If listing or Apply throws, changed stays 0.
                changed = await _apply.Apply(binFolder, ownerKind, ownerID, files, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips both the log and the Indexed event.
                throw;
            }
            catch (Exception ex)
            {
                _logger.AddToErrorLog(ex,
                    $"The media of {ownerKind} {ownerID} in {binFolder} could not be fully indexed.");
            }

            // Raised after some or all of the walk: still media that indexed counts.
            RaiseIndexed(ownerKind, ownerID);
            return changed;
        }

        /// <summary>
        /// A throwing handler is logged, so it never faults the pass task that joined callers
        /// share. A throw still stops the handlers after it.
        /// </summary>
        private void RaiseIndexed(string ownerKind, Guid ownerID)
        {
            try
            {
                Indexed?.Invoke(ownerKind, ownerID);
            }
            catch (Exception ex)
            {
                _logger.AddToErrorLog(ex, "A media-indexed handler failed.");
            }
        }
    }
}
