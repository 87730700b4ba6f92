/*
 * Stores storyboards and their keyframe cards as files in project folders, and keeps the store's
 * cached LoadedProject (storyboard text, declared card order, cards, card-added ticks) in step
 * with what is written so later calls see it. Each public command does all of its work inside
 * _store.Locked. Save routes a new storyboard to a project, assigns its number, bin and child
 * identities, and lets StoryboardResolver decide the card texts, card order and deletions. It then
 * writes the cards before the storyboard file and records baselines. SaveKeyframe and MoveKeyframe
 * change single cards or the order, and WriteCard and WriteCardOrder skip writes whose text or
 * order matches the cache.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;

/// <summary>
/// Storyboard commands over <c>Presentations/</c> project folders. Each storyboard lives in
/// the folder of its presentation: a storyboard file plus its keyframe card files beside it.
/// A new storyboard lands in the presentation that links it, or in the presentation whose bin
/// it names. Every command runs under the store lock.
/// </summary>
public sealed class ProjectFolderStoryboardCommands : IStoryboardCommands
{
    /// <summary>
    /// Shared store that supplies the lock, loaded projects, baselines, clock, tick and revision
    /// counters used by every command.
    /// </summary>
    private readonly ProjectFolderStore _store;

    /// <summary>Commands over <paramref name="store"/>.</summary>
    public ProjectFolderStoryboardCommands(ProjectFolderStore store) => _store = store;

    /// <summary>
    /// Stores a storyboard in its project folder: the storyboard file and the card files the
    /// resolver hands back. Keyframes become the 1-based sequence of their position; cards the
    /// resolver drops are deleted.
    /// </summary>
    public Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
    {
        _store.Locked(() =>
        {
            // A storyboard whose id is not found in any loaded project is treated as new,
            // including one with an empty id.
            LoadedProject? project = _store.ProjectOfStoryboard(storyboard._id);
            bool created = project == null;
            // Throws when no presentation links the storyboard or matches its bin.
            project ??= RouteNewStoryboard(storyboard);
            // A new storyboard has no baseline; an existing one hands its read mark to the
            // resolver and later reuses the mark's revision when recording.
            ReadMark? mark = created ? null : _store.Baselines.Of(storyboard);
            Stored<Storyboard>? existing = project.Storyboard;
            // A folder holds at most one storyboard, so a routed project that already stores a
            // different id is refused.
            if (existing != null && existing.Value._id != storyboard._id)
            {
                throw new InvalidOperationException("This project folder already has a storyboard.");
            }

            long revision;
            if (created)
            {
                AuditStamp.Apply(storyboard, isNew: true, _store.Clock);
                storyboard.Number = _store.NextStoryboardNumber();
                // A blank bin gets the default; a given bin is validated and may not be the store
                // root.
                storyboard.BinFolder = string.IsNullOrWhiteSpace(storyboard.BinFolder)
                    ? StoryboardBins.Default(storyboard)
                    : RequireBinFolder(storyboard.BinFolder);
                // Bin uniqueness is checked case-insensitively against every loaded storyboard.
                if (_store.Projects().Any(other => other.Storyboard is { Value: var current } &&
                        string.Equals(current.BinFolder, storyboard.BinFolder, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Another storyboard already uses the bin {storyboard.BinFolder}.");
                }
            }
            else
            {
                // Number, bin and audit fields always come from the stored copy, so values the
                // caller set for them are ignored.
                Storyboard current = existing!.Value;
                storyboard.Number = current.Number;
                storyboard.BinFolder = current.BinFolder;
                storyboard.DateCreated = current.DateCreated;
                storyboard.CreatedBy = current.CreatedBy;
                storyboard.DateUpdated = current.DateUpdated;
                storyboard.UpdatedBy = current.UpdatedBy;
            }

            // Pruning runs before PrepareChildren, so only the marks that remain receive ids.
            NextStepMarks.Prune(storyboard);
            PrepareChildren(storyboard);
            revision = _store.Revision;
            // The resolver returns the storyboard record, the card order, the card texts to write
            // and the card ids to delete.
            StoryboardResolution write = StoryboardResolver.Resolve(project, storyboard, mark, _store.Baselines, revision);
            string storyboardText = ProjectFolderJson.StoryboardText(write.Record, write.Order);
            // Parsed JSON is compared so that formatting alone does not count as a change. Only a
            // real content change gets an update stamp, which is copied onto a re-read of the
            // resolved text and serialised again with the same order.
            if (!created && !JsonNode.DeepEquals(ProjectFolderJson.Node(storyboardText),
                    ProjectFolderJson.Node(project.Storyboard!.Text)))
            {
                AuditStamp.Apply(storyboard, isNew: false, _store.Clock);
                Storyboard stamped = ProjectFolderJson.ReadStoryboard(storyboardText, null).Storyboard;
                stamped.DateUpdated = storyboard.DateUpdated;
                stamped.UpdatedBy = storyboard.UpdatedBy;
                storyboardText = ProjectFolderJson.StoryboardText(stamped, write.Order);
            }

            // Cards are written before the storyboard file; WriteCard skips any card whose text
            // equals its cached text.
            foreach ((Guid id, string text) in write.CardTexts)
            {
                WriteCard(project, id, text);
            }

            // A new storyboard is always written; an existing one only when its content differs
            // from the cached text.
            if (created || !JsonNode.DeepEquals(ProjectFolderJson.Node(storyboardText),
                    ProjectFolderJson.Node(project.Storyboard!.Text)))
            {
                ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.StoryboardFile(project.Folder), storyboardText);
            }

            // The cache is rebuilt by parsing the written text, not from the caller's object.
            project.Storyboard = new Stored<Storyboard>(storyboardText,
                ProjectFolderJson.ReadStoryboard(storyboardText, null).Storyboard);
            project.DeclaredCardOrder = write.Order;
            // Deleted cards leave both disk and the card cache after the storyboard file is
            // written.
            foreach (Guid deleted in write.Deleted)
            {
                ProjectFolderFiles.Delete(ProjectFolderPaths.CardFile(project.Folder, deleted));
                project.Cards.Remove(deleted);
            }

            // The baseline holds the caller's record and keyframe ids in list order, with the
            // earlier mark's revision when there was one.
            _store.Baselines.Record(storyboard,
                ProjectFolderJson.NodeText(ProjectFolderJson.StoryboardRecord(storyboard)),
                mark?.Revision ?? revision,
                storyboard.Keyframes.Select(card => card._id).ToList());
        });
        // The caller's instance is returned after being changed in place: ids, number, bin, stamps
        // and sequences.
        return Task.FromResult(storyboard);
    }

    /// <summary>
    /// Stores a keyframe in its storyboard's folder; a new keyframe is inserted at its 1-based
    /// sequence, or appended when it has none. When the card file changed since its baseline,
    /// the edit is merged with the file's text.
    /// </summary>
    public Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
    {
        _store.Locked(() =>
        {
            if (keyframe._id == Guid.Empty)
            {
                keyframe._id = Guid.NewGuid();
            }

            // The keyframe's StoryboardID must match a loaded storyboard.
            LoadedProject project = _store.ProjectOfStoryboard(keyframe.StoryboardID) ??
                throw new InvalidOperationException($"No storyboard with id {keyframe.StoryboardID} is open.");
            List<Guid> order = project.EffectiveCardOrder();
            bool added = !project.Cards.ContainsKey(keyframe._id);
            if (added)
            {
                // Only new cards are inserted; an existing card keeps its place and gets its
                // Sequence recomputed below. With three cards, Sequence 0 appends at index 3,
                // Sequence 2 inserts at index 1, and Sequence 10 clamps to 3.
                order.Insert(keyframe.Sequence <= 0 ? order.Count : Math.Clamp(keyframe.Sequence - 1, 0, order.Count), keyframe._id);
            }

            keyframe.Sequence = order.IndexOf(keyframe._id) + 1;
            string record = ProjectFolderJson.CardText(keyframe);
            ReadMark? mark = _store.Baselines.Of(keyframe);
            // When the card file changed since its baseline, a three-way merge runs with the
            // baseline as base, the caller's record and the file text. The merged result is parsed
            // and serialised again; otherwise the record is written as is.
            string cardText = !added && mark != null && project.Cards[keyframe._id].Text != mark.Text
                ? ProjectFolderJson.CardText(ProjectFolderJson.ReadCard(ProjectFolderMerge.Text(
                    mark.Text, record, project.Cards[keyframe._id].Text, Array.Empty<string>())))
                : record;
            WriteCard(project, keyframe._id, cardText);
            // The baseline records the caller's record, not the merged text.
            _store.Baselines.Record(keyframe, record, mark?.Revision ?? _store.Revision);
            if (added)
            {
                // The storyboard file is rewritten only when a card was added, since an existing
                // card keeps its position.
                WriteCardOrder(project, order);
            }
        });
        return Task.FromResult(keyframe);
    }

    /// <summary>
    /// Moves a keyframe to position <paramref name="newIndex"/> in its storyboard's declared
    /// card order - a storyboard file rewrite, card files untouched.
    /// </summary>
    public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default)
    {
        _store.Locked(() =>
        {
            // An unknown card id throws KeyNotFoundException rather than returning quietly.
            LoadedProject project = _store.ProjectOfCard(keyframeID) ??
                throw new KeyNotFoundException($"No keyframe with id {keyframeID} exists.");
            List<Guid> order = project.EffectiveCardOrder();
            order.Remove(keyframeID);
            // The clamp uses the list with the card removed: moving A in [A,B,C] to 5 gives [B,C]
            // and index 2, so [B,C,A].
            order.Insert(Math.Clamp(newIndex, 0, order.Count), keyframeID);
            WriteCardOrder(project, order);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes a storyboard together with its keyframe card files. Idempotent.
    /// </summary>
    public Task Delete(Guid id, CancellationToken token = default)
    {
        _store.Locked(() =>
        {
            LoadedProject? project = _store.ProjectOfStoryboard(id);
            if (project == null)
            {
                // An unknown id returns without error, which makes repeated deletes harmless.
                return;
            }

            // The storyboard file and every cached card file are deleted; the project itself stays
            // loaded with an empty storyboard slot.
            ProjectFolderFiles.Delete(ProjectFolderPaths.StoryboardFile(project.Folder));
            foreach (Guid cardId in project.Cards.Keys)
            {
                ProjectFolderFiles.Delete(ProjectFolderPaths.CardFile(project.Folder, cardId));
            }

            project.Storyboard = null;
            project.DeclaredCardOrder = [];
            project.Cards.Clear();
        });
        return Task.CompletedTask;
    }

    // A new storyboard goes to the presentation that links it; failing that, to the
    // presentation whose bin it names.
    private LoadedProject RouteNewStoryboard(Storyboard storyboard)
    {
        // First choice is the presentation whose StoryboardID equals the storyboard's non-empty
        // id.
        LoadedProject? existing = storyboard._id == Guid.Empty
            ? null
            : _store.Projects().FirstOrDefault(project => project.Presentation.Value.StoryboardID == storyboard._id);
        if (existing != null)
        {
            return existing;
        }

        // Otherwise the bin is normalised and matched case-insensitively against the bin folder
        // derived from each presentation's FolderName.
        string bin = string.IsNullOrWhiteSpace(storyboard.BinFolder)
            ? string.Empty
            : RelativePath.Normalize(storyboard.BinFolder);
        LoadedProject? target = bin.Length == 0
            ? null
            : _store.Projects().FirstOrDefault(project => string.Equals(
                TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic.PresentationBins.Folder(project.Presentation.Value.FolderName),
                bin,
                StringComparison.OrdinalIgnoreCase));
        return target ?? throw new InvalidOperationException(
            "A new storyboard needs the bin of an open presentation (Presentations/{FolderName}) or a link from that presentation.");
    }

    // Writes a card only when its text changed; a new card records when it was added.
    private void WriteCard(LoadedProject project, Guid cardID, string text)
    {
        // A card counts as added when its id is not yet cached.
        bool added = !project.Cards.TryGetValue(cardID, out Stored<Keyframe>? current);
        if (!added && current!.Text == text)
        {
            return;
        }

        ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.CardFile(project.Folder, cardID), text);
        project.Cards[cardID] = new Stored<Keyframe>(text, ProjectFolderJson.ReadCard(text));
        if (added)
        {
            // Only new cards get a CardAdded tick; rewrites keep their first one.
            project.CardAdded[cardID] = _store.Tick();
        }
    }

    private static void WriteCardOrder(LoadedProject project, List<Guid> order)
    {
        // The order is unchanged from the declared one, so nothing is written. Otherwise the
        // cached storyboard value, which must be present, is written again with the new order.
        if (order.SequenceEqual(project.DeclaredCardOrder))
        {
            return;
        }

        string text = ProjectFolderJson.StoryboardText(project.Storyboard!.Value, order);
        ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.StoryboardFile(project.Folder), text);
        project.Storyboard = new Stored<Storyboard>(text, ProjectFolderJson.ReadStoryboard(text).Storyboard);
        project.DeclaredCardOrder = order;
    }

    // A storyboard bin is a folder below the store root, never the root itself.
    private static string RequireBinFolder(string binFolder)
    {
        // The path is validated and normalised first; an empty result means the root itself.
        string normalized = FileKeys.RequirePlainRelativePath(binFolder, nameof(binFolder));
        if (normalized.Length == 0)
        {
            throw new ArgumentException(
                "A storyboard's bin must be a folder below the store root, not the root itself.",
                nameof(binFolder));
        }

        return normalized;
    }

    // Every child entity gets an identity stable for the storyboard's lifetime, and keyframes
    // a 1-based sequence.
    private static void PrepareChildren(Storyboard storyboard)
    {
        // Mint keeps existing ids, so only children with empty ids receive new ones.
        foreach (CharacterSheet sheet in storyboard.CharacterSheets)
        {
            Mint(sheet);
            foreach (CharacterVariant variant in sheet.Variants)
            {
                Mint(variant);
            }
        }

        foreach (Prop prop in storyboard.Props)
        {
            Mint(prop);
            foreach (PropState state in prop.States)
            {
                Mint(state);
            }
        }

        foreach (Location location in storyboard.Locations)
        {
            Mint(location);
            foreach (LocationView view in location.Views)
            {
                Mint(view);
            }
        }

        foreach (Scene scene in storyboard.Scenes)
        {
            Mint(scene);
        }

        foreach (NextStepMark mark in storyboard.NextStepMarks)
        {
            Mint(mark);
        }

        // Keyframes take their sequence from list position, so the third keyframe gets 3, and each
        // is tied to this storyboard's id.
        for (int i = 0; i < storyboard.Keyframes.Count; i++)
        {
            Keyframe keyframe = storyboard.Keyframes[i];
            Mint(keyframe);
            keyframe.StoryboardID = storyboard._id;
            keyframe.Sequence = i + 1;
        }
    }

    /// <summary>
    /// Assigns a fresh Guid only when the id is empty; a set id is never replaced.
    /// </summary>
    private static void Mint(PersistableEntity entity)
    {
        if (entity._id == Guid.Empty)
        {
            entity._id = Guid.NewGuid();
        }
    }
}
