/*
 * Carries out the project-folder commands against a shared ProjectFolderStore. Open, Remove and
 * Recheck hand straight to the store and finish synchronously. Create does its checks, numbering
 * and first write inside the store's Locked call. After the lock it adds the folder to the list,
 * announces the change and raises the saved event with the store's copy. None of the methods
 * consult the cancellation token.
 */
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

public sealed class ProjectFolderCommands : IProjectFolderCommands
{
	private readonly ProjectFolderStore _store;

	public ProjectFolderCommands(ProjectFolderStore store)
	{
		_store = store;
	}

	public Task<ProjectFolderState> Open ( string projectFolder , CancellationToken token = default )
	{
		return Task.FromResult(_store.Open(projectFolder));
	}

	public Task<Presentation> Create ( Presentation presentation , string projectFolder , CancellationToken token = default )
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectFolder);
		var path = ProjectFolderPaths.Normalize(projectFolder);
		var saved =
			_store.Locked(() =>
				{
					// Refuses a folder that already holds a presentation file, and an id that is
					// already open, before anything is stamped or written.
					if (File.Exists(ProjectFolderPaths.PresentationFile(path)))
						throw new InvalidOperationException(ProjectFolderReader.AlreadyHolds(path, _store.Dropbox));
					if (presentation._id != Guid.Empty && _store.ProjectOfPresentation(presentation._id) != null)
						throw new InvalidOperationException("A presentation with this id is already open.");
					AuditStamp.Apply(presentation, true, _store.Clock);
					presentation.Number = _store.NextPresentationNumber();
					presentation.FolderName = PresentationBins.MintFolderName(presentation);
					// A presentation with no steps gets the default steps, and any step still
					// carrying an empty id gets a fresh one, so every step is written with its own
					// id.
					if (presentation.Steps.Count == 0)
						presentation.Steps = VideoProjectSteps.Defaults();
					foreach (var step in presentation.Steps.Where(step => step._id == Guid.Empty))
						step._id = Guid.NewGuid();

					Directory.CreateDirectory(path);
					var loaded =
						ProjectFolderWriter.WriteNew(path, _store.Dropbox, presentation, null,
							Array.Empty<MediaItem>());
					// A non-null complaint from the store stops Create with an error that names
					// the path.
					var complaint = _store.AddWritten(loaded);
					if (complaint != null)
						throw new InvalidOperationException($"The presentation cannot be created in {path}: {complaint}");

					// Hands back two things: the caller's presentation, now stamped and numbered,
					// and the store's copy of what was loaded, which goes to the saved event.
					return (written: presentation, copy: _store.PresentationCopy(loaded));
				}
			);
		_store.AddToList(path);
		_store.AnnounceFoldersChanged();
		_store.RaiseSaved(saved.copy);
		return Task.FromResult(saved.written);
	}

	public Task Remove ( string projectFolder , CancellationToken token = default )
	{
		_store.Remove(projectFolder);
		return Task.CompletedTask;
	}

	public Task Recheck ( CancellationToken token = default )
	{
		_store.Recheck();
		return Task.CompletedTask;
	}
}
