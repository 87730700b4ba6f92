/*
 * Saves and deletes presentations that are held in a project folder store. Each change runs inside
 * the store's lock, and the store's events are raised only after the lock is released. A save
 * takes the number, folder name and audit values from the stored presentation. When a baseline was
 * recorded, the caller's text is merged against that baseline and the current file text. The file
 * is written only when the merged JSON differs from what is stored. A delete removes the file and
 * unloads the project before the folder list is updated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
using System.Linq;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations
{
	/// <summary>
	/// Presentation writes into an open project folder. A save keeps the number, folder name and audit values the stored
	/// presentation holds, and writes the presentation's file only when its content changed.
	/// </summary>
	public sealed class ProjectFolderPresentationCommands : IPresentationCommands, IPresentationChanges
	{
		/// <summary>The store.</summary>
		private readonly ProjectFolderStore _store;

		/// <summary>
		/// Commands into the store.
		/// </summary>
		/// <param name="store">The store.</param>
		public ProjectFolderPresentationCommands(ProjectFolderStore store)
		{
			_store = store;
		}

		/// <inheritdoc/>
		public event Action<Presentation>? Saved {
			// The handlers are held by the store, not by this object.
			add => _store.PresentationSaved += value;
			remove => _store.PresentationSaved -= value;
		}

		/// <inheritdoc/>
		public event Action<Guid>? Deleted {
			add => _store.PresentationDeleted += value;
			remove => _store.PresentationDeleted -= value;
		}

		/// <inheritdoc/>
		public Task<Presentation> Save(Presentation presentation, CancellationToken token = default)
		{
			var saved = _store.Locked(() => {
				var loaded = _store.ProjectOfPresentation(presentation._id) ?? throw new InvalidOperationException("A new presentation is created into a project folder with IProjectFolderCommands.Create; Save is for one that is already open.");
				// The number, folder name and audit values are the stored presentation's.
				var stored = loaded.Presentation.Value;
				presentation.Number = stored.Number;
				presentation.FolderName = stored.FolderName;
				presentation.DateCreated = stored.DateCreated;
				presentation.CreatedBy = stored.CreatedBy;
				presentation.DateUpdated = stored.DateUpdated;
				presentation.UpdatedBy = stored.UpdatedBy;
				// New steps get an id before the text is built, so the written text and the
				// baseline both carry real ids.
				foreach (var step in presentation.Steps.Where(candidate => candidate._id == Guid.Empty))
					step._id = Guid.NewGuid();
				// With a recorded baseline, the edit is merged over the stored text.
				var savedText = ProjectFolderJson.PresentationText(presentation, _store.Dropbox);
				var baseline = _store.Baselines.Of(presentation);
				var mergedText = baseline == null
					? savedText
					: ProjectFolderJson.PresentationText(ProjectFolderJson.ReadPresentation(ProjectFolderMerge.Text(baseline.Text, savedText, loaded.Presentation.Text, ProjectFolderMerge.PresentationOwned), _store.Dropbox), _store.Dropbox);
				// The texts are compared as parsed JSON rather than as strings, so a difference
				// only in whitespace doesn't cause a write.
				if (System.Text.Json.Nodes.JsonNode.DeepEquals(ProjectFolderJson.Node(mergedText), ProjectFolderJson.Node(loaded.Presentation.Text)) == false)
				{
					AuditStamp.Apply(presentation, false, _store.Clock);
					// The written text carries the new update stamp.
					var written = ProjectFolderJson.ReadPresentation(mergedText, _store.Dropbox);
					written.DateUpdated = presentation.DateUpdated;
					written.UpdatedBy = presentation.UpdatedBy;
					mergedText = ProjectFolderJson.PresentationText(written, _store.Dropbox);
					ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.PresentationFile(loaded.Folder), mergedText);
					loaded.Presentation = new Stored<Presentation>(mergedText, ProjectFolderJson.ReadPresentation(mergedText, _store.Dropbox));
				}
				// The baseline holds the caller's unmerged text. An existing baseline keeps its
				// revision; only a first save takes the store's current revision.
				_store.Baselines.Record(presentation, savedText, baseline?.Revision ?? _store.Revision);
				return ProjectFolderJson.ReadPresentation(loaded.Presentation.Text, _store.Dropbox);
			});
			// The event gets a fresh copy read from the stored text, while the caller gets back
			// its own object carrying the stored number, folder name and audit values.
			_store.RaiseSaved(saved);
			return Task.FromResult(presentation);
		}

		/// <inheritdoc/>
		public Task Delete(Guid id, CancellationToken token = default)
		{
			var folder = _store.Locked(() => {
				var loaded = _store.ProjectOfPresentation(id);
				if (loaded == null)
					return null;
				ProjectFolderFiles.Delete(ProjectFolderPaths.PresentationFile(loaded.Folder));
				_store.Unload(loaded);
				return loaded.Folder;
			});
			// An unknown id changes nothing and raises no event.
			if (folder == null)
				return Task.CompletedTask;
			_store.RemoveFromList(folder);
			_store.AnnounceFoldersChanged();
			_store.RaiseDeleted(id);
			return Task.CompletedTask;
		}
	}
}
