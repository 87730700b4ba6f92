using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELTATRO.Common.Logging;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// Watches every folder the store has loaded and reloads the folder that changed, once its changes
/// have stopped for a moment.
/// </summary>
/// <param name="store">The store holding the folders this watches and receiving the reloads.</param>
/// <param name="logger">Where a folder that cannot be watched or reloaded is reported.</param>
/// <param name="settleTime">How long after the last change a folder is still treated as changing; a
/// change arrives once per touched file, so several changes close together lead to one reload.
/// Defaults to <see cref="DefaultSettleTime"/>.</param>
public sealed class ProjectFolderWatch(ProjectFolderStore store, IErrorLogger logger, TimeSpan? settleTime = null) : IDisposable
{
   /// <summary>How long after a change a folder is still treated as changing.</summary>
   public static readonly TimeSpan DefaultSettleTime = TimeSpan.FromMilliseconds(400);

   private readonly ProjectFolderStore _store = store;
   private readonly IErrorLogger _logger = logger;
   private readonly TimeSpan _settleTime = settleTime ?? DefaultSettleTime;

   private readonly object _gate = new();
   /// <summary>
   /// Folder paths are compared ignoring case, so two spellings of one path share a single watcher.
   /// </summary>
   private readonly Dictionary<string, FolderWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
   private bool _isStarted;
   private bool _isDisposed;

   /// <summary>Begins watching the store's folders, and keeps them watched as they are loaded and
   /// unloaded.</summary>
   public void Start()
   {
      lock (_gate)
      {
         // A second Start, or a Start after Dispose, does nothing, so Synchronize is subscribed
         // only once.
         if (_isStarted || _isDisposed) { return; }
         _isStarted = true;
      }

      // Subscribing before the first Synchronize means a folder loaded in between is still picked
      // up by the event.
      _store.FoldersChanged += Synchronize;
      Synchronize();
   }

   /// <summary>Stops every watcher.</summary>
   public void Dispose()
   {
      var withdrawn = new List<FolderWatcher>();
      lock (_gate)
      {
         if (_isDisposed) { return; }
         // Set under the lock before the watchers are taken out, so a Synchronize running at the
         // same time returns without adding new ones.
         _isDisposed = true;
         withdrawn = _watchers.Values.ToList();
         _watchers.Clear();
      }

      _store.FoldersChanged -= Synchronize;
      foreach (FolderWatcher watch in withdrawn) { watch.Dispose(); }
   }

   private void Synchronize()
   {
      IReadOnlyList<string> wanted = _store.LoadedFolders();
      lock (_gate)
      {
         // A FoldersChanged already under way when the watch is disposed adds nothing.
         if (_isDisposed) { return; }

         // Copied to a list first, because removing from the dictionary while enumerating its keys
         // would throw.
         foreach (string gone in _watchers.Keys.Except(wanted, StringComparer.OrdinalIgnoreCase).ToList())
         {
            _watchers[gone].Dispose();
            _watchers.Remove(gone);
         }

         foreach (string arrived in wanted.Where(folder => !_watchers.ContainsKey(folder)))
         {
            // A folder that cannot be watched is logged and left out; it never stops the others
            // being watched.
            try { _watchers[arrived] = new FolderWatcher(arrived, _settleTime, Reload); }
            catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
            {
               _logger.AddToErrorLog(exception, $"The project folder {arrived} could not be watched; changes made outside the app show after a restart.", LogMetaData.None);
            }
         }
      }
   }

   private void Reload(string folder)
   {
      // Runs on a timer thread, where an unhandled exception would end the process; every failure
      // is logged instead.
      try { _store.Reload(folder); }
      catch (Exception exception)
      {
         _logger.AddToErrorLog(exception, $"The project folder {folder} could not be reloaded after it changed.", LogMetaData.None);
      }
   }

   private sealed class FolderWatcher : IDisposable
   {
      private readonly string _folder;
      private readonly TimeSpan _settleTime;
      private readonly Action<string> _reload;
      private readonly FileSystemWatcher _watcher;
      private readonly System.Threading.Timer _timer;

      public FolderWatcher(string folder, TimeSpan settleTime, Action<string> reload)
      {
         _folder = folder;
         _settleTime = settleTime;
         _reload = reload;
         // Created stopped. Each Schedule pushes the due time back, so the reload fires once, one
         // settle time after the last change. With 400 ms, changes at 0, 100 and 300 ms give one
         // reload at 700 ms.
         _timer = new System.Threading.Timer(_ => _reload(_folder), null, Timeout.Infinite, Timeout.Infinite);

         _watcher = new FileSystemWatcher(folder)
         {
            IncludeSubdirectories = true,
            // What this classifies by: which file or folder, whether one was renamed, size, and
            // the last write time.
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                         | NotifyFilters.Size | NotifyFilters.LastWrite
         };
         _watcher.Changed += OnEvent;
         _watcher.Created += OnEvent;
         _watcher.Deleted += OnEvent;
         _watcher.Renamed += (_, renamed) => OnEvent(null, renamed);
         // After a watcher error some changes may have been lost, so a reload is scheduled without
         // checking what changed.
         _watcher.Error += (_, _) => Schedule();
         _watcher.EnableRaisingEvents = true;
      }

      public void Dispose()
      {
         // Events are stopped first. Disposing the timer then drops a reload that is still waiting
         // to settle.
         _watcher.EnableRaisingEvents = false;
         _watcher.Dispose();
         _timer.Dispose();
      }

      /// <summary>A change to a record file, a record file renamed away, or a change to a cards or
      /// media folder.</summary>
      private void OnEvent(object sender, FileSystemEventArgs change)
      {
         // Names are matched in any subfolder and ignoring case, so a file named "cards" or
         // "media" counts as well.
         bool relevant = ProjectFolderPaths.IsRecordFile(_folder, change.FullPath)
                      || (change is RenamedEventArgs renamed && ProjectFolderPaths.IsRecordFile(_folder, renamed.OldFullPath))
                      || Path.GetFileName(change.FullPath).Equals("cards", StringComparison.OrdinalIgnoreCase)
                      || Path.GetFileName(change.FullPath).Equals("media", StringComparison.OrdinalIgnoreCase);
         if (!relevant) { return; }

         Schedule();
      }

      private void Schedule()
      {
         // A change can arrive after this watcher is disposed; it then finds the timer gone,
         // which is not an error.
         try { _timer.Change(_settleTime, Timeout.InfiniteTimeSpan); }
         catch (ObjectDisposedException) { }
      }
   }
}
