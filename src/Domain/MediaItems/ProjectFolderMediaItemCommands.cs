/*
 * Stores media items as one JSON file per item inside the project folders loaded in a shared
 * ProjectFolderStore, and serves several media command interfaces from that one store. Each
 * operation does its lookups, duplicate checks and writes inside _store.Locked, so they all see
 * one consistent set of loaded projects. Most single-field edits go through Change, which reads
 * the item's stored text, applies the edit and rewrites only if the serialized text differs. Save
 * instead merges three ways for existing items, using the baseline recorded when the caller read
 * the item, and then records a new baseline. Write keeps the file on disk and the cached Stored
 * entry in step, so later lookups in the same or other methods see the new text.
 */
using System.Text.Json.Nodes;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;

/// <summary>
/// 				Saves the media items of the open project folders. Each is kept in its own file, in the
/// 				folder of the project that holds its owner.
/// 			</summary>
public sealed class ProjectFolderMediaItemCommands
	: IMediaItemCommands, IMediaItemFileStateCommands, IMediaTakeCommands, IMediaStyleStampCommands
{
	/// <summary>
	/// Shared state for every method here: the loaded projects, the lock, the clock, read
	/// baselines, per-item file state and the next item number.
	/// </summary>
	private readonly ProjectFolderStore _store;

	public ProjectFolderMediaItemCommands(ProjectFolderStore store) => _store = store;
	
	public Task<MediaItem> Save(MediaItem item, CancellationToken token = default)
	{
		if (string.IsNullOrWhiteSpace(item.RelativePath))
		{
			throw new ArgumentException("A media item needs the path of its file.", nameof(item));
		}
		// Normalizes separators before the lock so the duplicate check compares one form, e.g.
		// "clips\a.mp4" becomes "clips/a.mp4".
		item.RelativePath = item.RelativePath.Replace('\\', '/');
		
		_store.Locked(() =>
		{
			// An empty id marks a new item; a non-empty id that no loaded project holds also falls
			// to the new-item branch below.
			LoadedProject? home = item._id == Guid.Empty ? null : _store.ProjectOfMediaItem(item._id);
			LoadedProject project = home ?? ProjectOfOwner(item.OwnerKind, item.OwnerID);

			// The duplicate check spans every loaded project, skips the item itself, and compares
			// paths with case-sensitive string equality.
			if (_store.Projects().SelectMany(other => other.Media.Values).Any(other
				    => other.Value._id != item._id && other.Value.RelativePath == item.RelativePath))
			{
				throw new InvalidOperationException(
					$"A media item for {item.RelativePath} already exists.");
			}

			if (home is null)
			{
				// New items get creation stamps and the next number before their first write, then
				// their file state is recorded.
				AuditStamp.Apply(item, true, _store.Clock);
				item.Number = _store.NextMediaItemNumber();
				Write(project, item);
				_store.SetFileState(item._id, new MediaFileState(item.SizeBytes, item.DateModified, item.IsMissing));
				return;
			}
			
			// For an existing item the stored number and audit stamps always win over the
			// caller's; restoring the update stamps too means they cannot by themselves make the
			// merged text differ from the stored text.
			MediaItem stored = home.Media[item._id].Value;
			item.Number = stored.Number;
			item.DateCreated = stored.DateCreated;
			item.CreatedBy = stored.CreatedBy;

			item.DateUpdated = stored.DateUpdated;
			item.UpdatedBy = stored.UpdatedBy;

			string theirText = home.Media[item._id].Text;
			string mine = ProjectFolderJson.MediaText(item);

			// The mark holds the text the caller last read; with no mark the caller's text
			// replaces the stored one outright, otherwise the caller's and stored changes are
			// merged against it and the result is normalized by a parse and reserialize.
			ReadMark? mark = _store.Baselines.Of(item);
			string merged = mark is null
				? mine
				: ProjectFolderJson.MediaText(ProjectFolderJson.ReadMedia(
					ProjectFolderMerge.Text(mark.Text, mine, theirText, ProjectFolderMerge.MediaOwned)));

			// Compares parsed JSON rather than strings, so only a real content change earns a new
			// update stamp; the stamp is set on item and then copied onto the item parsed from the
			// merged text, which was built before stamping.
			if (!JsonNode.DeepEquals(ProjectFolderJson.Node(merged), ProjectFolderJson.Node(theirText)))
			{
				AuditStamp.Apply(item, false, _store.Clock);
				MediaItem fresh = ProjectFolderJson.ReadMedia(merged);
				fresh.DateUpdated = item.DateUpdated;
				fresh.UpdatedBy = item.UpdatedBy;
				merged = ProjectFolderJson.MediaText(fresh);
			}

			if (!ReferenceEquals(home, project))
			{
				ProjectFolderFiles.Delete(ProjectFolderPaths.MediaFile(home.Folder, item._id));
				home.Media.Remove(item._id);
			}

			Write(project, item._id, merged);
			_store.SetFileState(item._id, new MediaFileState(item.SizeBytes, item.DateModified, item.IsMissing));
			// The caller's own text becomes the next baseline, keeping the revision of the earlier
			// mark, or the store's current revision if there was none.
			_store.Baselines.Record(item, mine, mark?.Revision ?? _store.Revision);
		});

		return Task.FromResult(item);
	}
	
	/// <summary>
	/// 				Removes the media item's file from its project folder. Nothing else is touched - a
	/// 				reference to a media item that is missing is the folder's to tell the user about.
	/// 			</summary>
	public Task Delete(Guid id, CancellationToken token = default)
	{
		// An id that no loaded project holds is a silent no-op rather than an error.
		_store.Locked(() =>
		{
			LoadedProject? home = _store.ProjectOfMediaItem(id);
			if (home is null)
			{
				return;
			}
			
			ProjectFolderFiles.Delete(ProjectFolderPaths.MediaFile(home.Folder, id));
			home.Media.Remove(id);
		});
		
		return Task.CompletedTask;
	}
	
	public Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default)
		=> Change(mediaID, item => item.IsUsed = isUsed);

	/// <summary>
	/// A null caption is stored as an empty string; like the other setters, a value equal to the
	/// current one causes no write.
	/// </summary>
	public Task SetCaption(Guid mediaID, string caption, CancellationToken token = default)
		=> Change(mediaID, item => item.Caption = caption ?? "");
	
	public Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default)
		=> Change(mediaID, item => item.Take = take);

	/// <summary>
	/// Throws inside the lock when the item has no take; otherwise replaces the take with a copy
	/// whose note is set, null becoming "".
	/// </summary>
	public Task SetTakeNote(Guid mediaID, string whatWasWrong, CancellationToken token = default)
		=> Change(mediaID, item => item.Take = (item.Take
			?? throw new InvalidOperationException($"The media item {mediaID} is not a take."))
				with { WhatWasWrong = whatWasWrong ?? "" });

	public Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default)
		=> Change(mediaID, item => item.StyleStamp = stamp);

	public Task SetMadeWith(Guid mediaID, string madeWith, CancellationToken token = default)
		=> Change(mediaID, item => item.StyleStamp = StyleStamps.WithMadeWith(item.StyleStamp, madeWith));

	#region IMediaItemFileStateCommands

	public Task SetFileState(Guid mediaID, FileKind kind, long? sizeBytes, DateTimeOffset? dateModified,
		bool isMissing, CancellationToken token = default)
	{
		// Validates the id and records the file state in one locked section; the kind is then set
		// in a second locked section through Change, which writes only if the kind differs.
		_store.Locked(() =>
		{
			if (_store.ProjectOfMediaItem(mediaID) is null)
			{
				throw new InvalidOperationException($"No media item with id {mediaID} exists.");
			}

			_store.SetFileState(mediaID, new MediaFileState(sizeBytes, dateModified, isMissing));
		});
		
		return Change(mediaID, item => item.Kind = kind);
	}

	public Task<int> Rebase(string oldFolder, string newFolder, CancellationToken token = default)
	{
		string oldPrefix = SQLiteMediaItemQueries.FolderPrefix(oldFolder);
		string newPrefix = SQLiteMediaItemQueries.FolderPrefix(newFolder);
		// An empty old prefix is refused, since every path would start with it.
		if (oldPrefix.Length == 0)
		{
			throw new ArgumentException("Choose the folder whose files were moved.", nameof(oldFolder));
		}

		return Task.FromResult(_store.Locked(() =>
		{
			// The items of the moved folder, each with the project it is kept in.
			List<(LoadedProject Project, MediaItem Item)> moved = _store.Projects()
				.SelectMany(project => project.Media.Values.Select(stored
					=> (Project: project, Item: ProjectFolderJson.ReadMedia(stored.Text))))
				.Where(entry => entry.Item.RelativePath
					.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
				.ToList();
			
			// Where each item stands after the move, and that no two named the same.
			HashSet<Guid> movingIDs = [..moved.Select(entry => entry.Item._id)];
			// Paths of every item that is not moving; adding each new path to this set catches
			// clashes with those items and with other moved items, and since the set is filled
			// before any write, a clash throws with nothing written.
			HashSet<string> taken = [.._store.Projects()
				.SelectMany(project => project.Media.Values)
				.Where(stored => !movingIDs.Contains(stored.Value._id))
				.Select(stored => stored.Value.RelativePath)];

			foreach ((_, MediaItem item) in moved)
			{
				// Keeps the part after the prefix, e.g. with hypothetical prefixes "raw/" and
				// "final/", "raw/a.mp4" becomes "final/a.mp4".
				item.RelativePath = newPrefix + item.RelativePath[oldPrefix.Length..];
				if (!taken.Add(item.RelativePath))
				{
					throw new InvalidOperationException(
						$"A media item for {item.RelativePath} already exists.");
				}
			}

			// Each moved item carries where its file is now.
			foreach ((LoadedProject project, MediaItem item) in moved)
			{
				AuditStamp.Apply(item, false, _store.Clock);
				Write(project, item);
			}
			// The count is every item whose path matched the old prefix, each rewritten with an
			// update stamp.
			return moved.Count;
		}));
	}

	#endregion

	#region IMediaItemCommands
	
	/// <summary>
	/// 				Points a media item at a new path inside its folder. The item keeps its id and number;
	/// 				only its path changes.
	/// 			</summary>
	public Task<MediaItem> RenameFile(Guid mediaID, string newRelativePath, CancellationToken token = default)
	{
		// The path is checked and normalized by FileKeys first, so an empty result after that
		// still needs its own check.
		string path = FileKeys.RequirePlainRelativePath(newRelativePath ?? "", nameof(newRelativePath));
		if (path.Length == 0)
		{
			throw new ArgumentException("A media item needs the path of its file.", nameof(newRelativePath));
		}
		
		MediaItem item = _store.Locked(() =>
		{
			LoadedProject? home = _store.ProjectOfMediaItem(mediaID);
			if (home is null)
			{
				throw new KeyNotFoundException($"No media item with id {mediaID} exists.");
			}
			
			MediaItem found = ProjectFolderJson.ReadMedia(home.Media[mediaID].Text);
			MediaItemChangeRules.RequireRenameInsideFolder(found, path, nameof(newRelativePath));

			// Unlike Save, this duplicate check ignores letter case.
			if (_store.Projects().SelectMany(other => other.Media.Values)
				.Any(other => other.Value._id != mediaID
					&& string.Equals(other.Value.RelativePath, path, StringComparison.OrdinalIgnoreCase)))
			{
				throw new ArgumentException($"A media item for {path} already exists.", nameof(newRelativePath));
			}

			found.RelativePath = path;
			AuditStamp.Apply(found, false, _store.Clock);
			// Writes back into the same project; id and number are unchanged.
			Write(home, found);
			return found;
		});

		return Task.FromResult(item);
	}
	
	/// <summary>
	/// 				Points every reference to <paramref name="oldMediaID"/> - in storyboards, cards and
	/// 				other media items - at <paramref name="newMediaID"/>, and carries the old item's caption
	/// 				and take over to the new one where that applies. A take that moves is cleared on the
	/// 				old item.
	/// 			</summary>
	public Task<int> MoveReferences(Guid oldMediaID, Guid newMediaID, CancellationToken token = default)
	{
		if (oldMediaID == newMediaID)
		{
			throw new ArgumentException("Name two different media items.", nameof(newMediaID));
		}

		return Task.FromResult(_store.Locked(() =>
		{
			LoadedProject oldHome = _store.ProjectOfMediaItem(oldMediaID)
				?? throw new KeyNotFoundException($"No media item with id {oldMediaID} exists.");
			LoadedProject newHome = _store.ProjectOfMediaItem(newMediaID)
				?? throw new KeyNotFoundException($"No media item with id {newMediaID} exists.");

			MediaItem oldItem = ProjectFolderJson.ReadMedia(oldHome.Media[oldMediaID].Text);
			MediaItem newItem = ProjectFolderJson.ReadMedia(newHome.Media[newMediaID].Text);
			// Both items must be of the same kind and owner before anything is changed.
			MediaItemChangeRules.RequireSameKindAndOwner(oldItem, newItem, nameof(newMediaID));

			int retargeted = 0;

			// What the old item carries over to the one that stands there instead.
			MediaCarryOver carried = MediaCarryOver.Of(oldItem, newItem);
			if (carried.CopyCaption)
			{
				newItem.Caption = oldItem.Caption;
			}
			if (carried.MoveTake)
			{
				newItem.Take = oldItem.Take;
			}
			// Each rewritten media file adds one to the returned count, including the new item
			// when it gains a caption or take.
			if (carried.Any)
			{
				AuditStamp.Apply(newItem, false, _store.Clock);
				Write(newHome, newItem);
				retargeted++;
			}
			
			// The take moves rather than being copied, so the old item loses it and is rewritten
			// with its own stamp.
			if (carried.MoveTake)
			{
				oldItem.Take = null;
				AuditStamp.Apply(oldItem, false, _store.Clock);
				Write(oldHome, oldItem);
				retargeted++;
			}

			// References are replaced as ordinal text in the stored JSON, using the hyphenated
			// lowercase form; the same id written in another form would not match.
			string oldText = oldMediaID.ToString("D");
			string newText = newMediaID.ToString("D");

			// A snapshot of the project list, since projects' entries are replaced during the
			// loop.
			foreach (LoadedProject project in _store.Projects().ToList())
			{
				// Every use of the old item becomes a use of the new one, in place.
				Stored<Core.Domain.Storyboards.Model.Storyboard>? storyboard = project.Storyboard;
				if (storyboard?.Text.Contains(oldText, StringComparison.Ordinal) is true)
				{
					string edited = storyboard.Text.Replace(oldText, newText, StringComparison.Ordinal);
					ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.StoryboardFile(project.Folder), edited);
					// The cached storyboard is rebuilt from the edited text so its parsed value
					// matches what was written.
					project.Storyboard = new Stored<Core.Domain.Storyboards.Model.Storyboard>(
						edited, ProjectFolderJson.ReadStoryboard(edited).Storyboard);
					retargeted++;
				}

				foreach ((Guid cardID, Stored<Core.Domain.Storyboards.Model.Keyframe> card)
					in project.Cards.Where(pair => pair.Value.Text.Contains(oldText, StringComparison.Ordinal))
						.ToList())
				{
					string edited = card.Text.Replace(oldText, newText, StringComparison.Ordinal);
					ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.CardFile(project.Folder, cardID), edited);
					project.Cards[cardID] = new Stored<Core.Domain.Storyboards.Model.Keyframe>(
						edited, ProjectFolderJson.ReadCard(edited));
					retargeted++;
				}

				// The old item's own file is skipped; each other media file that mentions its id
				// is rewritten in place.
				foreach ((Guid itemID, Stored<MediaItem> item) in project.Media
					.Where(pair => pair.Key != oldMediaID
						&& pair.Value.Text.Contains(oldText, StringComparison.Ordinal))
					.ToList())
				{
					Write(project, itemID, item.Text.Replace(oldText, newText, StringComparison.Ordinal));
					retargeted++;
				}
			}

			return retargeted;
		}));
	}
	
	#endregion

	#region Helpers

	private Task Change(Guid mediaID, Action<MediaItem> edit)
	{
		_store.Locked(() =>
		{
			LoadedProject project = _store.ProjectOfMediaItem(mediaID)
				?? throw new InvalidOperationException($"No media item with id {mediaID} exists.");
			
			MediaItem item = ProjectFolderJson.ReadMedia(project.Media[mediaID].Text);
			edit(item);
			
			// An edit that leaves the serialized text unchanged returns without writing or
			// stamping.
			if (ProjectFolderJson.MediaText(item) == project.Media[mediaID].Text)
			{
				return;
			}
			
			AuditStamp.Apply(item, false, _store.Clock);
			Write(project, item);
		});

		return Task.CompletedTask;
	}
	
	/// <summary>
	/// Finds the project that should hold a new media item; owner kinds are matched exactly, and an
	/// unknown kind or an owner no loaded project holds throws.
	/// </summary>
	private LoadedProject ProjectOfOwner(string ownerKind, Guid ownerID)
	{
		// A project folder holds media of its presentations and of its storyboard.
		LoadedProject? project = ownerKind switch
		{
			"Presentation" => _store.ProjectOfPresentation(ownerID),
			"Storyboard" => _store.ProjectOfStoryboard(ownerID),
			_ => throw new InvalidOperationException(
				$"A project folder holds media of presentations and storyboards, not of '{ownerKind}'."),
		};

		return project
			?? throw new InvalidOperationException(
				$"No open project folder holds the {ownerKind} {ownerID}, so the media item has nowhere to be stored.");
	}
	
	private static void Write(LoadedProject project, MediaItem item)
		=> Write(project, item._id, ProjectFolderJson.MediaText(item));

	/// <summary>
	/// Writes the file only if its text changed, then replaces the cached entry with the text and
	/// its parsed item so both stay in step.
	/// </summary>
	private static void Write(LoadedProject project, Guid mediaItemID, string text)
	{
		ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.MediaFile(project.Folder, mediaItemID), text);
		project.Media[mediaItemID] =
			new Stored<MediaItem>(text, ProjectFolderJson.ReadMedia(text));
	}
	#endregion
}
