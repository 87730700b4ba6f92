using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// The one place the project folders are read, and the one place a write goes once it has
/// happened.
/// </summary>
/// <remarks>
/// A project folder is loaded whole: its presentation, its storyboard and every media item
/// together.
///
/// A folder that cannot be loaded is kept on the list as well, with what is wrong and whether
/// the folder is absent, so the window editing the list can show that.
/// </remarks>
public sealed class ProjectFolderStore
{
	/// <summary>
	/// The list of paths, kept outside this class. Folders are added to it and removed from it here
	/// alongside the entries.
	/// </summary>
	private readonly IProjectFolderList _list;
	private readonly DropboxRoots _dropbox;
	private readonly IErrorLogger _logger;

	/// <summary>
	/// Guards _entries. The internal members below that read or change _entries take no lock of
	/// their own; the public ones wrap their work in _gate.
	/// </summary>
	private readonly object _gate = new();
	private readonly List<ProjectFolderEntry> _entries = [];

	/// <summary>
	/// The baselines of what was read from the project folders, kept in memory.
	/// </summary>
	internal ReadBaselines Baselines { get; } = new();

	private long _revision;

	/// <summary>
	/// The states of the media files last checked, keyed by the id of the media item that
	/// holds each.
	/// </summary>
	private readonly Dictionary<Guid, MediaFileState> _mediaFileStates = [];

	public ProjectFolderStore(
		IProjectFolderList list, DropboxRoots dropbox, TimeProvider clock, IErrorLogger logger)
	{
		_list = list;
		_dropbox = dropbox;
		Clock = clock;
		_logger = logger;
	}

	/// <summary>Raised after a presentation's folder has been saved.</summary>
	public event Action<Presentation>? PresentationSaved;

	/// <summary>Raised after a presentation's folder has gone from disk, with its id.</summary>
	public event Action<Guid>? PresentationDeleted;

	internal event Action? FoldersChanged;

	internal TimeProvider Clock { get; }

	/// <summary>The counter a written card, storyboard and media item is stamped with.</summary>
	internal long Revision => _revision;

	/// <summary>Takes the revision an update is stamped with, ahead of what has been handed out.</summary>
	internal long Tick() => ++_revision;

	/// <summary>The root a folder's media file path is relative to, when it lies under one.</summary>
	internal DropboxRoots Dropbox => _dropbox;

	public void LoadAll()
	{
		lock (_gate)
		{
			_entries.Clear();
			// Paths are normalized and then de-duplicated ignoring case, so one folder listed
			// twice gets a single entry. Folders are evaluated in list order, so of two clashing
			// folders the earlier one loads and the later one is marked Duplicate.
			foreach (string path in _list.Paths.Select(ProjectFolderPaths.Normalize).Distinct(StringComparer.OrdinalIgnoreCase))
			{
				_entries.Add(Evaluate(new ProjectFolderEntry(path)));
			}
		}

		// Raised after the lock is released, so handlers do not run while holding _gate.
		FoldersChanged?.Invoke();
	}

	/// <summary>The project folders the window editing the list is to show, a good one, a broken one and a missing one.</summary>
	public IReadOnlyList<ProjectFolderState> States()
	{
		lock (_gate)
		{
			// Returns a new list, so callers hold a snapshot that later loads do not change.
			return _entries.Select(entry => entry.ToState()).ToList();
		}
	}

	/// <summary>The path of each project folder that loaded.</summary>
	internal IReadOnlyList<string> LoadedFolders()
	{
		lock (_gate)
		{
			return _entries.Where(entry => entry.Project is not null).Select(entry => entry.Path).ToList();
		}
	}

	/// <summary>
	/// Puts a folder on the list, loads it, and reports what it holds.
	/// </summary>
	public ProjectFolderState Open(string projectFolder)
	{
		string path = ProjectFolderPaths.Normalize(projectFolder);

		// A folder with no presentation file in it is not a project folder at
		// all, so it is refused before it can reach the list. Whatever else a
		// folder holds, the file is what marks it as one.
		if (!Directory.Exists(path))
		{
			// Nothing is put on the list or into _entries for a refused folder; only the state is
			// returned.
			return new ProjectFolderState(path, ProjectFolderStatus.Absent, "The folder is not on this computer.", null, "", []);
		}

		if (!File.Exists(ProjectFolderPaths.PresentationFile(path)))
		{
			return new ProjectFolderState(path, ProjectFolderStatus.NotAProject, "The folder has no presentation.json, so it is not a project folder.", null, "", []);
		}

		// The path goes on the list before loading, so a folder that then fails or clashes stays
		// listed, with its reason.
		_list.Add(path);

		(ProjectFolderState state, Presentation? loaded) = Locked(() =>
		{
			ProjectFolderEntry? existing = _entries.FirstOrDefault(candidate => ProjectFolderPaths.AreSame(candidate.Path, path));
			bool wasLoaded = existing?.Project is not null;

			if (existing is null)
			{
				existing = new ProjectFolderEntry(path);
				_entries.Add(existing);
			}

			// An entry that already loaded is kept as it is rather than read again.
			if (!wasLoaded)
			{
				Evaluate(existing);
			}

			// Only a folder that loaded in this call is announced. The presentation is built from
			// the stored text inside the lock, so the events raised afterwards read nothing that
			// needs _gate.
			return (existing.ToState(), !wasLoaded && existing.Project is not null ? PresentationCopy(existing.Project) : null);
		});

		// FoldersChanged is raised even when nothing newly loaded.
		AnnounceLoaded(loaded is null ? [] : [loaded]);
		return state;
	}

	/// <summary>
	/// Takes a project folder off the list. Its files stay where they are.
	/// </summary>
	public void Remove(string projectFolder)
	{
		string path = ProjectFolderPaths.Normalize(projectFolder);
		Guid? removed = Locked(() =>
		{
			ProjectFolderEntry? entry = _entries.FirstOrDefault(candidate => ProjectFolderPaths.AreSame(candidate.Path, path));
			if (entry is not null)
			{
				_entries.Remove(entry);
			}

			// Null for a folder that never loaded, so removing a broken or missing folder raises
			// no PresentationDeleted.
			return entry?.Project?.Presentation.Value._id;
		});

		// Runs even when no entry matched, so a listed path with no entry is still dropped.
		_list.Remove(path);
		FoldersChanged?.Invoke();

		if (removed is { } id)
		{
			RaiseDeleted(id);
		}
	}

	/// <summary>Tries, again, a project folder that could not be loaded when it was last read.</summary>
	public void Recheck()
	{
		// A folder that loaded is left alone, however many times this runs,
		// so the presentations tell no one that anything changed when no
		// file did.
		List<Presentation> loaded = Locked(() =>
		{
			List<Presentation> result = [];
			// Evaluate changes entries but never adds or removes one, so enumerating _entries here
			// is allowed. A Duplicate can load now if the folder it clashed with has gone.
			foreach (ProjectFolderEntry entry in _entries.Where(entry => entry.Project is null))
			{
				Evaluate(entry);
				if (entry.Project is not null)
				{
					result.Add(PresentationCopy(entry.Project));
				}
			}

			return result;
		});

		AnnounceLoaded(loaded);
	}

	/// <summary>
	/// Reads a project folder's files again, called when one of them changes under the app,
	/// a file copied in from another computer or Dropbox bringing a change made there.
	/// </summary>
	/// <returns>
	/// True when the new files held a different presentation, which is then announced the way
	/// a change made in this app is; otherwise false, and what is on hand stands.
	/// </returns>
	public bool Reload(string projectFolder)
	{
		string path = ProjectFolderPaths.Normalize(projectFolder);
		Presentation? changed;

		lock (_gate)
		{
			// Only a folder that loaded is read again.
			ProjectFolderEntry? entry = _entries.FirstOrDefault(candidate => ProjectFolderPaths.AreSame(candidate.Path, path));
			LoadedProject? held = entry?.Project;
			if (held is null)
			{
				return false;
			}

			ProjectFolderReader.Result read = ProjectFolderReader.Read(entry!.Path, _dropbox, held);
			if (read.Project is null)
			{
				// The held project stays as it was, so a broken write elsewhere leaves the last
				// good read in use.
				_logger.AddWarningToErrorLog($"The project folder {entry.Path} could not be read after it changed: {read.Failure}", LogMetaData.None);
				return false;
			}

			// Only problems not already held are logged, matched by ProblemKey, so repeated
			// reloads do not log the same problem again.
			LogProblems(entry.Path, read.Project.Problems.ExceptBy(held.Problems.Select(LoadedProject.ProblemKey), LoadedProject.ProblemKey));

			// The revision moves on only when the files differ from what was held.
			bool moved = !read.Project.HasSameFilesAs(held);
			read.Project.CarryAddedFrom(held, moved ? Tick() : _revision);
			entry.Project = read.Project;

			// A change in the problems alone is announced as well.
			changed = moved || !read.Project.HasSameProblemsAs(held) ? PresentationCopy(read.Project) : null;
		}

		if (changed is null)
		{
			return false;
		}

		RaiseSaved(changed);
		return true;
	}

	internal Presentation PresentationCopy(LoadedProject project) =>
		ProjectFolderJson.ReadPresentation(project.Presentation.Text, _dropbox);

	internal T Locked<T>(Func<T> work)
	{
		lock (_gate)
		{
			return work();
		}
	}

	internal void Locked(Action work)
	{
		lock (_gate)
		{
			work();
		}
	}

	/// <summary>
	/// Takes no lock; callers go through Locked or another member holding _gate.
	/// </summary>
	internal IEnumerable<LoadedProject> Projects() =>
		_entries.Where(entry => entry.Project is not null).Select(entry => entry.Project!);

	/// <summary>
	/// An empty id matches nothing rather than some project.
	/// </summary>
	internal LoadedProject? ProjectOfPresentation(Guid presentationID) =>
		presentationID == Guid.Empty ? null : Projects().FirstOrDefault(project => project.Presentation.Value._id == presentationID);

	/// <summary>The problems recorded for a project folder's presentation file.</summary>
	internal IReadOnlyList<ProjectFileProblem> ProblemsOfPresentation(Guid presentationID) =>
		ProjectOfPresentation(presentationID)?.Problems ?? [];

	internal LoadedProject? ProjectOfStoryboard(Guid storyboardID) =>
		storyboardID == Guid.Empty ? null : Projects().FirstOrDefault(project => project.Storyboard?.Value._id == storyboardID);

	internal LoadedProject? ProjectOfCard(Guid cardID) => Projects().FirstOrDefault(project => project.Cards.ContainsKey(cardID));

	internal LoadedProject? ProjectOfMediaItem(Guid mediaItemID) => Projects().FirstOrDefault(project => project.Media.ContainsKey(mediaItemID));

	/// <summary>The number the next presentation asks for, one past the biggest on hand.</summary>
	internal int NextPresentationNumber() => Projects().Select(project => project.Presentation.Value.Number).DefaultIfEmpty(0).Max() + 1;

	internal int NextStoryboardNumber() => Projects().Where(project => project.Storyboard is not null).Select(project => project.Storyboard!.Value.Number).DefaultIfEmpty(0).Max() + 1;

	internal int NextMediaItemNumber() => Projects().SelectMany(project => project.Media.Values).Select(stored => stored.Value.Number).DefaultIfEmpty(0).Max() + 1;

	/// <summary>Records a project just written, so the folder is not read again to see it already on hand.</summary>
	internal string? AddWritten(LoadedProject project)
	{
		string path = ProjectFolderPaths.Normalize(project.Folder);
		// Takes no lock. When there is a clash, the entry is looked up but nothing is changed.
		ProjectFolderEntry? entry = _entries.FirstOrDefault(candidate => ProjectFolderPaths.AreSame(candidate.Path, path));

		// A project with the same presentation, folder name or storyboard already loaded
		// under another folder is turned away.
		string? clash = ClashWith(project.Presentation.Value, project.Storyboard?.Value._id, path);
		if (clash is not null)
		{
			return clash;
		}

		// A folder not on the list yet gets an entry.
		if (entry is null)
		{
			entry = new ProjectFolderEntry(path);
			_entries.Add(entry);
		}

		entry.Project = project;
		entry.Status = ProjectFolderStatus.Loaded;
		entry.Reason = "";

		return null;
	}

	/// <summary>What another loaded project holds under the same presentation, folder name or storyboard.</summary>
	internal string? ClashWith(Presentation presentation, Guid? storyboardID, string path)
	{
		// Only loaded entries at another path count, so a folder never clashes with itself and a
		// failed or Duplicate entry blocks nothing.
		foreach (ProjectFolderEntry other in _entries.Where(entry => entry.Project is not null && !ProjectFolderPaths.AreSame(entry.Path, path)))
		{
			Presentation held = other.Project!.Presentation.Value;
			// The first match is reported. The presentation id is checked before the folder name,
			// and the folder name before the storyboard.
			if (held._id == presentation._id)
			{
				return $"It holds the same presentation as {other.Path}.";
			}

			if (string.Equals(held.FolderName, presentation.FolderName, StringComparison.OrdinalIgnoreCase))
			{
				return $"Its folder name '{presentation.FolderName}' is already used by {other.Path}.";
			}

			if (storyboardID is { } id && other.Project.Storyboard?.Value._id == id)
			{
				return $"It holds the same storyboard as {other.Path}.";
			}
		}

		return null;
	}

	/// <summary>Takes a project off hand, a write that could not be completed having undone what it had done to the file.</summary>
	internal void Unload(LoadedProject project)
	{
		// Matched by reference, not by path, so only the entry holding this exact project goes.
		// The list of paths is left as it is.
		ProjectFolderEntry? entry = _entries.FirstOrDefault(candidate => ReferenceEquals(candidate.Project, project));
		if (entry is not null)
		{
			_entries.Remove(entry);
		}
	}

	internal void SetFileState(Guid mediaItemID, MediaFileState state)
	{
		_mediaFileStates[mediaItemID] = state;
	}

	/// <summary>Puts what a media item's file was last checked as, onto the item's view.</summary>
	internal void ApplyFileState(MediaItem item)
	{
		// With no recorded state, the item keeps the values it already had.
		if (!_mediaFileStates.TryGetValue(item._id, out MediaFileState state))
		{
			return;
		}

		item.IsMissing = state.IsMissing;
		item.SizeBytes = state.SizeBytes;
		item.DateModified = state.DateModified;
	}

	internal void AnnounceFoldersChanged() => FoldersChanged?.Invoke();

	internal void RemoveFromList(string path) => _list.Remove(path);

	internal void AddToList(string path) => _list.Add(path);

	/// <summary>Raises a presentation was saved, notifications nobody has registered for are skipped.</summary>
	internal void RaiseSaved(Presentation presentation) =>
		RaiseEach(PresentationSaved, presentation, nameof(PresentationSaved));

	/// <summary>Raises a presentation was deleted, notifications nobody has registered for are skipped.</summary>
	internal void RaiseDeleted(Guid presentationID) =>
		RaiseEach(PresentationDeleted, presentationID, nameof(PresentationDeleted));

	/// <summary>Reads a project folder and stands it in the list's place with what was found.</summary>
	private ProjectFolderEntry Evaluate(ProjectFolderEntry entry)
	{
		// Cleared first, so nothing from an earlier failure or clash lingers on a later read.
		// Status is set on every path below.
		entry.Project = null;
		entry.Reason = "";
		entry.HasMergeConflict = false;
		entry.ClashingFolderName = "";
		// Kept so that only problems new since the last failed read are logged.
		IReadOnlyList<ProjectFileProblem> previous = entry.FailureProblems;
		entry.FailureProblems = [];

		if (!Directory.Exists(entry.Path))
		{
			entry.Status = ProjectFolderStatus.Absent;
			entry.Reason = "The folder is not on this computer. The repository may not be cloned yet, or the drive is not connected.";
			return entry;
		}

		ProjectFolderReader.Result result = ProjectFolderReader.Read(entry.Path, _dropbox, null);

		if (result.Project is null)
		{
			// The reader found the folder but no project in it, so this is NotAProject rather than
			// Failed.
			entry.Status = result.IsAbsent
				? ProjectFolderStatus.NotAProject
				: ProjectFolderStatus.Failed;
			entry.Reason = result.Failure ?? "The folder could not be read.";
			entry.HasMergeConflict = result.HasMergeConflict;
			entry.FailureProblems = result.Problems ?? [];
			LogProblems(entry.Path, entry.FailureProblems.ExceptBy(previous.Select(LoadedProject.ProblemKey), LoadedProject.ProblemKey));
			return entry;
		}

		// More than one project folder must never hold the same presentation,
		// folder name or storyboard, so what another already loaded under the
		// same id is turned away rather than loaded under it as well.
		string? clash = ClashWith(result.Project.Presentation.Value, result.Project.Storyboard?.Value._id, entry.Path);
		// Checked before titles are filled, so a Duplicate's card files are never written.
		if (clash is not null)
		{
			entry.Status = ProjectFolderStatus.Duplicate;
			entry.Reason = clash;
			entry.ClashingFolderName = result.Project.Presentation.Value.FolderName;
			return entry;
		}

		// A folder in the conflicted state still holds its old files, so it is not
		// rewritten until its conflict files are resolved.
		if (!result.Project.HasMergeConflict)
		{
			ProjectFolderTitleFill.Run(result.Project, _logger);
		}

		entry.Project = result.Project;
		entry.Status = ProjectFolderStatus.Loaded;
		// Every problem is logged on a fresh load, unlike the new-only filtering used on failure
		// and reload.
		LogProblems(entry.Path, result.Project.Problems);
		return entry;
	}

	private void LogProblems(string folder, IEnumerable<ProjectFileProblem> problems)
	{
		foreach (ProjectFileProblem problem in problems)
		{
			_logger.AddWarningToErrorLog($"In the project folder {folder}, {problem.File}: {problem.Message}", LogMetaData.None);
		}
	}

	private void AnnounceLoaded(IReadOnlyList<Presentation> presentations)
	{
		FoldersChanged?.Invoke();
		foreach (Presentation presentation in presentations)
		{
			RaiseSaved(presentation);
		}
	}

	private void RaiseEach<TArgument>(Action<TArgument>? handlers, TArgument argument, string eventName)
	{
		if (handlers is null)
		{
			return;
		}

		// Each handler is called on its own, so one that throws is logged and the rest still run.
		// Nothing is rethrown to the writer.
		foreach (Action<TArgument> handler in handlers.GetInvocationList().Cast<Action<TArgument>>())
		{
			try
			{
				handler(argument);
			}
			catch (Exception ex)
			{
				_logger.AddToErrorLog(ex, $"A follower of the presentation {eventName} event failed after the write had happened.", LogMetaData.None);
			}
		}
	}
}
