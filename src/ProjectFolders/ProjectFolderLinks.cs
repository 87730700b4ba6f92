/*
 * Finds and repairs broken references inside a loaded project's storyboard and cards. Check
 * returns no problems when there is no storyboard. Otherwise it reports records with missing or
 * shared ids, then dead links on the storyboard, then dead links on each card in shot order. Both
 * DropDeadLinks overloads reuse the same enumerators as Check. Each DeadLink pairs a message with
 * a closure that clears its reference, so reporting and repairing rely on one test for what counts
 * as dead. Records flattens the storyboard's nested records into one sequence, which both CheckIDs
 * and GiveNewIDs walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders
{
    /// <summary>
    /// References between a storyboard's records. Records point at each other by id - a
    /// card to the character, prop, location or image it uses, a sheet to its image -
    /// and an id that nothing answers to is a dead link. Those are the problems settled
    /// here, together with records that have no id or share one with another record.
    /// </summary>
    internal static class ProjectFolderLinks
    {
        public static List<ProjectFileProblem> Check(LoadedProject project)
        {
            var problems = new List<ProjectFileProblem>();
            var storyboardStored = project.Storyboard;
            if (storyboardStored is null) { return problems; }

            var storyboard = storyboardStored.Value;
            // Media ids are the keys of project.Media. A set media id that is missing from this
            // set is dead.
            var mediaIDs = project.Media.Keys.ToHashSet();

            // CheckIDs adds its problems straight into the list, so id problems come before every
            // link problem in the result.
            CheckIDs(storyboard, problems);
            problems.AddRange(DeadStoryboardLinks(storyboard, mediaIDs)
                .Select(link => Problem("storyboard.json", link.RecordID, link.Message)));

            // Cards are walked in effective order so that the label "Shot n" matches the card's
            // position. Each card problem names the card file, and its record id comes from the
            // order list rather than from the card's own _id.
            List<System.Guid> order = project.EffectiveCardOrder();
            for (int index = 0; index < order.Count; index++)
            {
                Keyframe card = project.Cards[order[index]].Value;
                // With index 0 the subject is "Shot 1", so the message reads "Shot 1 links a prop
                // that is not on the storyboard."
                problems.AddRange(DeadCardLinks(storyboard, mediaIDs, card, $"Shot {index + 1}")
                    .Select(link => Problem($"cards/{order[index]:D}.json", order[index], link.Message)));
            }

            return problems;
        }

        /// <summary>
        /// Drop a card's links that point at nothing, reporting whether there were any.
        /// </summary>
        public static bool DropDeadLinks(Keyframe card, Storyboard storyboard, IReadOnlySet<System.Guid> mediaIDs)
        {
            // Every dead link is found against the unchanged card before any Drop runs. The empty
            // subject only switches the message prefix to "The card", and the messages are not
            // used here.
            List<DeadLink> links = DeadCardLinks(storyboard, mediaIDs, card, string.Empty).ToList();
            foreach (DeadLink link in links) { link.Drop(); }
            return links.Count > 0;
        }

        /// <summary>
        /// Drop a storyboard's links that point at nothing - the style sample and a sheet's
        /// or location's image when they name no image the project keeps.
        /// </summary>
        public static bool DropDeadLinks(Storyboard storyboard, IReadOnlySet<System.Guid> mediaIDs)
        {
            // As for cards, the whole list is collected before any field is cleared, and the
            // result is true only if at least one link was dropped.
            List<DeadLink> links = DeadStoryboardLinks(storyboard, mediaIDs).ToList();
            foreach (DeadLink link in links) { link.Drop(); }
            return links.Count > 0;
        }

        /// <summary>
        /// Give a new id to every record but the first of those that share an id, reporting
        /// whether anything changed or any record is still without an id.
        /// </summary>
        public static bool GiveNewIDs(Storyboard storyboard)
        {
            bool changed = false;
            // This groups by id alone, while CheckIDs groups by kind and id. For example, a prop
            // and a location that share an id get a new id here, even though CheckIDs does not
            // report them. In each group, the first record in Records order keeps its id, and
            // empty ids are left out of the grouping.
            var groups = Records(storyboard).GroupBy(record => record.ID).Where(group => group.Key != System.Guid.Empty && group.Count() > 1);
            foreach (var group in groups)
            {
                foreach (Record record in group.Skip(1))
                {
                    // The entity's id is written directly, so Record.ID reflects the new value at
                    // once.
                    record.Entity._id = System.Guid.NewGuid();
                    changed = true;
                }
            }

            // Nothing here fills in empty ids. With one id-less sheet and no duplicates, nothing
            // changes, yet the method still returns true.
            return changed || Records(storyboard).Any(record => record.ID == System.Guid.Empty);
        }

        // ----- Reading the storyboard -----

        private static IEnumerable<Record> Records(Storyboard storyboard)
        {
            foreach (CharacterSheet sheet in storyboard.CharacterSheets)
            {
                yield return new Record("character sheet", sheet.Name.Trim(), sheet);
                foreach (CharacterVariant variant in sheet.Variants)
                {
                    yield return new Record("outfit", $"{variant.Outfit.Trim()} ({sheet.Name.Trim()})", variant);
                }
            }

            foreach (Prop prop in storyboard.Props)
            {
                yield return new Record("prop", prop.Name.Trim(), prop);
                foreach (PropState state in prop.States)
                {
                    yield return new Record("prop state", $"{state.Name.Trim()} ({prop.Name.Trim()})", state);
                }
            }

            foreach (Location location in storyboard.Locations)
            {
                yield return new Record("location", location.Name.Trim(), location);
                foreach (LocationView view in location.Views)
                {
                    yield return new Record("location view", $"{view.Name.Trim()} ({location.Name.Trim()})", view);
                }
            }

            foreach (Scene scene in storyboard.Scenes)
            {
                yield return new Record("scene", Core.Domain.Storyboards.Logic.SceneRecords.Heading(scene), scene);
            }
        }

        private static void CheckIDs(Storyboard storyboard, List<ProjectFileProblem> problems)
        {
            // The records are materialized once because the list is walked twice, first for
            // missing ids and then for duplicates.
            var records = Records(storyboard).ToList();
            foreach (Record record in records.Where(record => record.ID == System.Guid.Empty))
            {
                // The record id is null because the record has none to report.
                problems.Add(Problem("storyboard.json", null,
                    $"The {record.Kind} \"{record.Name}\" has no _id, so cards cannot link it.",
                    ProjectFileProblemKind.MissingID));
            }

            // The kind label is pluralized by appending "s", so two prop states named "Open" and
            // "Shut" give "These prop states share the id …: "Open", "Shut"." The message says
            // links go to the first record, which matches the FirstOrDefault lookups in
            // DeadCardLinks.
            var groups = records.Where(record => record.ID != System.Guid.Empty)
                .GroupBy(record => (record.Kind, record.ID)).Where(group => group.Count() > 1);
            foreach (var group in groups)
            {
                string names = string.Join(", ", group.Select(record => $"\"{record.Name}\""));
                problems.Add(Problem("storyboard.json", group.Key.ID,
                    $"These {group.Key.Kind}s share the id {group.Key.ID:D}: {names}. Links to that id go to the first one.",
                    ProjectFileProblemKind.DuplicateID));
            }
        }

        /// <summary>
        /// This is a lazy iterator, and each Drop closure captures the live entity and nulls the
        /// field it tested. IDOrNull keeps a record without an id from reporting Guid.Empty.
        /// </summary>
        private static IEnumerable<DeadLink> DeadStoryboardLinks(Storyboard storyboard, IReadOnlySet<System.Guid> mediaIDs)
        {
            // An unset style reference is not dead, because IsDead is false for null.
            if (IsDead(storyboard.BasePrompt.StyleReferenceMediaItemID, mediaIDs))
            {
                yield return new DeadLink(IDOrNull(storyboard._id),
                    "The storyboard's style reference links an image that is not in the media list.",
                    () => storyboard.BasePrompt.StyleReferenceMediaItemID = null);
            }

            // A single sheet can yield two links, one for its reference image and one for its
            // starter image, and then more for its outfits.
            foreach (CharacterSheet sheet in storyboard.CharacterSheets)
            {
                if (IsDead(sheet.ReferenceMediaItemID, mediaIDs))
                {
                    yield return new DeadLink(IDOrNull(sheet._id),
                        $"The character sheet \"{sheet.Name.Trim()}\" links an image that is not in the media list.",
                        () => sheet.ReferenceMediaItemID = null);
                }
                if (IsDead(sheet.StarterMediaItemID, mediaIDs))
                {
                    yield return new DeadLink(IDOrNull(sheet._id),
                        $"The starter image of \"{sheet.Name.Trim()}\" is not in the media list.",
                        () => sheet.StarterMediaItemID = null);
                }
                foreach (CharacterVariant variant in sheet.Variants)
                {
                    if (IsDead(variant.MediaItemID, mediaIDs))
                    {
                        yield return new DeadLink(IDOrNull(variant._id),
                            $"The outfit \"{variant.Outfit.Trim()}\" of \"{sheet.Name.Trim()}\" links an image that is not in the media list.",
                            () => variant.MediaItemID = null);
                    }
                }
            }

            foreach (Prop prop in storyboard.Props)
            {
                if (IsDead(prop.ReferenceMediaItemID, mediaIDs))
                {
                    yield return new DeadLink(IDOrNull(prop._id),
                        $"The prop \"{prop.Name.Trim()}\" links an image that is not in the media list.",
                        () => prop.ReferenceMediaItemID = null);
                }
                foreach (PropState state in prop.States)
                {
                    if (IsDead(state.MediaItemID, mediaIDs))
                    {
                        yield return new DeadLink(IDOrNull(state._id),
                            $"The state \"{state.Name.Trim()}\" of \"{prop.Name.Trim()}\" links an image that is not in the media list.",
                            () => state.MediaItemID = null);
                    }
                }
            }

            foreach (Location location in storyboard.Locations)
            {
                if (IsDead(location.ReferenceMediaItemID, mediaIDs))
                {
                    yield return new DeadLink(IDOrNull(location._id),
                        $"The location \"{location.Name.Trim()}\" links an image that is not in the media list.",
                        () => location.ReferenceMediaItemID = null);
                }
                foreach (LocationView view in location.Views)
                {
                    if (IsDead(view.MediaItemID, mediaIDs))
                    {
                        yield return new DeadLink(IDOrNull(view._id),
                            $"The view \"{view.Name.Trim()}\" of \"{location.Name.Trim()}\" links an image that is not in the media list.",
                            () => view.MediaItemID = null);
                    }
                }
            }
        }

        /// <summary>
        /// The card's collections are copied before they are walked, so a Drop that removes an
        /// entry while enumeration is still running does not invalidate the loop.
        /// </summary>
        private static IEnumerable<DeadLink> DeadCardLinks(
            Storyboard storyboard, IReadOnlySet<System.Guid> mediaIDs, Keyframe card, string subject)
        {
            string prefix = subject.Length == 0 ? "The card" : subject;
            foreach (KeyframeCharacter character in card.Characters.ToList())
            {
                // The first sheet with a matching id wins. If there is none, the whole character
                // entry is removed and its outfit is not checked, so a character with a missing
                // sheet yields exactly one link.
                var sheet = storyboard.CharacterSheets.FirstOrDefault(candidate => candidate._id == character.CharacterSheetID);
                if (sheet is null)
                {
                    yield return new DeadLink(card._id,
                        $"{prefix} links a character that is not on the storyboard.",
                        () => card.Characters.Remove(character));
                    continue;
                }

                // A null variant id means no outfit was chosen, and that is not dead. The repair
                // replaces the entry with a copy whose variant id is cleared. It looks the entry
                // up with IndexOf when Drop runs, not at detection time.
                if (character.CharacterVariantID is { } variantID
                    && sheet.Variants.All(variant => variant._id != variantID))
                {
                    yield return new DeadLink(card._id,
                        $"{prefix} links an outfit that is not one of {sheet.Name.Trim()}'s outfits.",
                        () => card.Characters[card.Characters.IndexOf(character)] =
                            character with { CharacterVariantID = null });
                }
            }

            foreach (KeyframeProp link in card.Props.ToList())
            {
                // This is the same pattern as for characters: an unknown prop removes the entry,
                // and an unknown state only clears the state id.
                var prop = storyboard.Props.FirstOrDefault(candidate => candidate._id == link.PropID);
                if (prop is null)
                {
                    yield return new DeadLink(card._id,
                        $"{prefix} links a prop that is not on the storyboard.",
                        () => card.Props.Remove(link));
                    continue;
                }

                if (link.PropStateID is { } stateID
                    && prop.States.All(state => state._id != stateID))
                {
                    yield return new DeadLink(card._id,
                        $"{prefix} links a state that is not one of {prop.Name.Trim()}'s states.",
                        () => card.Props[card.Props.IndexOf(link)] =
                            link with { PropStateID = null });
                }
            }

            // A null location id is not checked. A set id that matches no location is cleared.
            if (card.LocationID is { } locationID
                && storyboard.Locations.All(location => location._id != locationID))
            {
                yield return new DeadLink(card._id,
                    $"{prefix} links a location that is not on the storyboard.",
                    () => card.LocationID = null);
            }

            // The view is judged by whether KeyframeLocation.ViewOf resolves anything for this
            // card, not by a direct id search, and only when a view id is set.
            if (card.LocationViewID is not null
                && Core.Domain.Storyboards.Logic.KeyframeLocation.ViewOf(storyboard, card) is null)
            {
                yield return new DeadLink(card._id,
                    $"{prefix} links a view that is not one of its location's views.",
                    () => card.LocationViewID = null);
            }

            // Each of the three image fields is tested on its own, so one card can yield up to
            // three image links.
            if (IsDead(card.ImageMediaItemID, mediaIDs))
            {
                yield return new DeadLink(card._id,
                    $"{prefix} links a start image that is not in the media list.",
                    () => card.ImageMediaItemID = null);
            }
            if (IsDead(card.EndImageMediaItemID, mediaIDs))
            {
                yield return new DeadLink(card._id,
                    $"{prefix} links an end image that is not in the media list.",
                    () => card.EndImageMediaItemID = null);
            }
            if (IsDead(card.AssetMediaItemID, mediaIDs))
            {
                yield return new DeadLink(card._id,
                    $"{prefix} links a recording or drawing that is not in the media list.",
                    () => card.AssetMediaItemID = null);
            }
        }

        /// <summary>
        /// This maps Guid.Empty to null, so problems for records without an id carry no id.
        /// </summary>
        private static System.Guid? IDOrNull(System.Guid id) => id == System.Guid.Empty ? null : id;

        /// <summary>
        /// For example, null returns false, an id that is in the set returns false, and an id that
        /// is not in the set returns true.
        /// </summary>
        private static bool IsDead(System.Guid? mediaItemID, IReadOnlySet<System.Guid> mediaIDs)
            => mediaItemID is { } id && !mediaIDs.Contains(id);

        /// <summary>
        /// The kind defaults to BrokenReference, so only CheckIDs passes a different kind. The
        /// offered repairs come from ProjectFileRepairs.For, called with both flags false.
        /// </summary>
        private static ProjectFileProblem Problem(string file, System.Guid? recordID, string message,
            ProjectFileProblemKind kind = ProjectFileProblemKind.BrokenReference)
            => new(file, kind, recordID, message, ProjectFileRepairs.For(kind, false, false));

        /// <summary>
        /// Drop acts on the live storyboard or card objects, so invoking it changes the project
        /// itself.
        /// </summary>
        private sealed record DeadLink(System.Guid? RecordID, string Message, System.Action Drop);

        /// <summary>
        /// Kind is the singular label used in messages. ID reads Entity._id on every access instead
        /// of storing a copy.
        /// </summary>
        private sealed record Record(string Kind, string Name, PersistableEntity Entity)
        {
            public System.Guid ID => Entity._id;
        }
    }
}
