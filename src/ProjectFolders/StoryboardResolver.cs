using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// One storyboard edit's resolved projection: the record to write, the order of the card IDs it
/// declares, the cards whose text still must be written, and the cards to delete.
/// </summary>
internal sealed record StoryboardResolution(
   JsonObject Record, List<Guid> Order,
   Dictionary<Guid, string> CardTexts, List<Guid> Deleted);

/// <summary>
/// Resolving one storyboard edit's save against its own folder: the edit's current snapshot against
/// what this edit was loaded from and what the folder holds now — the same three-way merge keyframes
/// get, with cards that disappeared from the folder handled outright.
/// </summary>
internal static class StoryboardResolver
{
   /// <summary>Resolves an edit's save against its own folder. Without a mark, the edit's cards
   /// and order are taken as they are and every other card on disk is deleted. With one, the order
   /// starts from the mark's declared IDs and the folder's cards added no later than the edit's
   /// newest read, merged with the edit's order; a card the edit did not change is dropped where it
   /// vanished from disk, and a card changed both here and on disk is merged against its baseline.
   /// Cards that order knew of, still on disk, that the edit no longer has are deleted. Baselines
   /// are recorded for cards that had none and re-based to the edit's text.</summary>
   public static StoryboardResolution Resolve(
      LoadedProject project, Storyboard caller, ReadMark? mark, ReadBaselines baselines, long revision)
   {
      var callerIDs = caller.Keyframes.Select(card => card._id).ToList();

      if (mark == null)
      {
         var texts = new Dictionary<Guid, string>();
         foreach (Keyframe card in caller.Keyframes)
         {
            string text = ProjectFolderJson.CardText(card);
            // A card whose text already matches the disk is not written again.
            if (!project.Cards.TryGetValue(card._id, out Stored<Keyframe> diskCard) || diskCard.Text != text)
            {
               texts[card._id] = text;
            }
            // Every card is given a baseline at the given revision, even one that was not written.
            baselines.Record(card, text, revision);
         }

         // Without a mark, every card on disk the edit does not have is deleted.
         List<Guid> unknown = project.Cards.Keys.Except(callerIDs).ToList();

         return new StoryboardResolution(
            ProjectFolderJson.StoryboardRecord(caller), callerIDs, texts, unknown);
      }

      // This is the newest revision the edit has read. Cards without a baseline count as 0. With a
      // mark at 5 and card baselines at 3 and 7, it is 7.
      long callerRevision = caller.Keyframes
         .Select(card => baselines.Of(card)?.Revision ?? 0L)
         .Append(mark.Revision).Max();

      var order = project.EffectiveCardOrder();
      var own = mark.CardIDs.ToList();
      var knownSet = own.ToHashSet();
      // A card added on disk after that revision is left out of own. Because deletions are drawn
      // only from own, such a card is never deleted. With callerRevision 7, a card added at 9
      // stays.
      own.AddRange(order.Where(id => !knownSet.Contains(id) && project.AddedAt(id) <= callerRevision));

      var cardTexts = new Dictionary<Guid, string>();
      var vanished = new HashSet<Guid>();
      foreach (Keyframe card in caller.Keyframes)
      {
         string text = ProjectFolderJson.CardText(card);
         ReadMark? baseline = baselines.Of(card);
         bool onDisk = project.Cards.TryGetValue(card._id, out Stored<Keyframe> diskCard);

         if (baseline == null)
         {
            // A card with no baseline is new to this edit. Its baseline is stamped with the mark's
            // revision.
            if (!onDisk || diskCard!.Text != text) { cardTexts[card._id] = text; }
            baselines.Record(card, text, mark.Revision);
         }
         else if (text == baseline.Text)
         {
            // Unchanged here but gone from disk means it was deleted outside the edit, and that
            // deletion wins.
            if (!onDisk) { vanished.Add(card._id); }
         }
         else
         {
            // Changed here and on disk since the read: both changes are merged against the
            // baseline. Changed here only: the edit's text is written.
            cardTexts[card._id] = onDisk && diskCard!.Text != baseline.Text
               ? ProjectFolderJson.CardText(ProjectFolderJson.ReadCard(
                  ProjectFolderMerge.Text(baseline.Text, text, diskCard.Text, Array.Empty<string>())))
               : text;
            // Re-based to the edit's text while keeping the revision it was first read at.
            baselines.Record(card, text, baseline.Revision);
         }
      }

      // IDs whose card vanished from disk, and IDs with neither a text written now nor a card on
      // disk, are dropped.
      var cardIDs = ProjectFolderMerge.Order(own, callerIDs, order)
         .Where(id => !vanished.Contains(id) && (cardTexts.ContainsKey(id) || project.Cards.ContainsKey(id)))
         .ToList();
      // Cards that order knew of, still on disk, that the edit no longer has.
      var deleted = own.Where(id => project.Cards.ContainsKey(id) && !callerIDs.Contains(id)).ToList();

      // The storyboard record is merged three ways: the mark's text as the base, the edit's
      // record, and the record now on disk.
      return new StoryboardResolution(
         ProjectFolderMerge.Object(
            ProjectFolderJson.Node(mark.Text),
            ProjectFolderJson.StoryboardRecord(caller),
            ProjectFolderJson.StoryboardRecord(project.Storyboard.Text),
            ProjectFolderMerge.StoryboardOwned),
         cardIDs, cardTexts, deleted);
   }
}
