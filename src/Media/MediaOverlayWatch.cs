using TELTATRO.Data.Core;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.DataAccess.Media
{
    /// <summary>Runtime (bridge) glue: the watcher CONSUMER. Subscribes to WHATEVER
    /// <see cref="IFileChangeSource"/> is registered and, for any change inside an owner's
    /// bin -- however deep -- runs one reconcile for the owning storyboard or presentation,
    /// on the same single seam (<see cref="IMediaOverlayReconciler.Reconcile"/>) the slot
    /// pushes use. Also exposes <see cref="ReconcileFolder"/> for the large jobs
    /// (resync / switch / reconnect).</summary>
    public sealed class MediaOverlayWatch : IDisposable
    {
        /// <summary>Folders with fewer segments than this belong to no bin.</summary>
        private const int MinimumBinDepth = 2;

        private readonly IFileChangeSource _changes;
        private readonly IMediaOverlayReconciler _reconciler;
        private readonly IStoryboardQueries _storyboards;
        private readonly IPresentationQueries? _presentations;
        private readonly IErrorLogger _logger;
        /// <summary>
        /// 1 while subscribed to Changed. Interlocked.Exchange makes Start and Dispose each take
        /// effect once, even when they race.
        /// </summary>
        private int _started;

        public MediaOverlayWatch(IFileChangeSource changes, IMediaOverlayReconciler reconciler, IStoryboardQueries storyboards, IPresentationQueries? presentations, IErrorLogger logger)
        {
            _changes = changes;
            _reconciler = reconciler;
            _storyboards = storyboards;
            _presentations = presentations;
            _logger = logger;
        }

        /// <summary>Attaches to <see cref="IFileChangeSource.Changed"/>. Idempotent.</summary>
        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            _changes.Changed += OnChanged;
        }

        public void Dispose()
        {
            // Unsubscribes only if subscribed, and resets to 0 so Start can attach again.
            if (Interlocked.Exchange(ref _started, 0) == 1)
                _changes.Changed -= OnChanged;
        }

        /// <summary>Runs one immediate reconcile for the owner whose bin is (or contains)
        /// this folder -- nearest ancestor folder wins, so a nested bin belongs to its storyboard.
        /// Returns the changed count; 0 for a folder that belongs to no bin.</summary>
        public async Task<int> ReconcileFolder(string relativeFolder, CancellationToken token = default)
        {
            // Errors from the lookup or the reconcile propagate here; only the watcher path
            // swallows them.
            var owner = await OwnerOf(relativeFolder, token).ConfigureAwait(false);
            if (owner == null) return 0;
            return await _reconciler.Reconcile(owner.Value.ownerKind, owner.Value.ownerID, owner.Value.binFolder, token).ConfigureAwait(false);
        }

        /// <summary>The owner of a bin folder or anything inside one: the storyboard whose BinFolder
        /// equals the nearest ancestor of <paramref name="relativeFolder"/> (nearest wins, so a
        /// nested bin belongs to its storyboard), else -- when a
        /// <see cref="IPresentationQueries"/> is registered -- a presentation whose FolderName is
        /// the first path segment under <c>Presentations</c>. <c>null</c> for
        /// a folder that belongs to no bin.</summary>
        public async Task<(string ownerKind, Guid ownerID, string binFolder)?> OwnerOf(string relativeFolder, CancellationToken token = default)
        {
            // Segments "a/b/c" are probed as "a/b/c", then "a/b". A single segment is never
            // probed.
            var segments = RelativePath.Segments(relativeFolder);

            // Folders too shallow to be a bin, and any path with traversal, have no owner.
            if (segments.Length < MinimumBinDepth || Array.Exists(segments, segment => segment == ".."))
                return null;

            // Nearest ancestor first, one storyboard query per depth, so a path of N segments
            // costs up to N-1 lookups.
            for (var depth = segments.Length; depth >= MinimumBinDepth; depth--)
            {
                var folder = string.Join('/', segments[..depth]);
                var storyboard = await _storyboards.ByBinFolder(folder, token).ConfigureAwait(false);
                // Returns the storyboard's stored BinFolder, not the probed string, so the
                // reconcile key uses the stored form.
                if (storyboard != null)
                    return (nameof(Storyboard), storyboard._id, storyboard.BinFolder);
            }

            // A presentation bin: its FolderName names the owner. No record means no watched owner.
            if (_presentations != null && segments[0].Equals("Presentations", StringComparison.OrdinalIgnoreCase))
            {
                // Storyboards are checked first, so a storyboard bin under Presentations wins.
                // segments[1] always exists because shallower paths were rejected. Everything
                // deeper maps to the same presentation.
                var presentation = await _presentations.ByFolderName(segments[1], token).ConfigureAwait(false);
                if (presentation == null || string.IsNullOrWhiteSpace(presentation.FolderName))
                    return null;
                // The bin folder is rebuilt from FolderName rather than taken from the changed
                // path.
                return ("Presentation", presentation._id, PresentationBins.Folder(presentation.FolderName));
            }

            return null;
        }

        /// <summary>
        /// Runs on whichever thread raises Changed and returns at once. Bursts of events for one
        /// owner collapse in the reconciler's queue.
        /// </summary>
        private void OnChanged(string relativeFolder)
        {
            // Fire-and-forget by design: an error is recorded, never thrown into the
            // watcher's thread.
            _ = ReconcileQuietly(relativeFolder);
        }

        private async Task ReconcileQuietly(string relativeFolder)
        {
            try
            {
                // No token is passed: reconciles started by the watcher cannot be cancelled.
                await ReconcileFolder(relativeFolder).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Catches lookup failures and reconcile argument errors, so no unobserved task
                // exception escapes.
                _logger.AddToErrorLog(ex, $"The media in {relativeFolder} could not be indexed after it changed.");
            }
        }
    }
}
