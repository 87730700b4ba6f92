using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>The mark each handed-out record was read with, kept only as long as that record
/// lives.</summary>
internal sealed class ReadBaselines
{
   /// <summary>
   /// Keys are held weakly and compared by reference, so a mark goes away once its record is
   /// collected.
   /// </summary>
   private readonly ConditionalWeakTable<object, ReadMark> _marks = new();

   public void Record(object handedOut, string text, long revision, IReadOnlyList<Guid>? cardIDs = null)
   {
      // Missing card IDs become an empty list, so CardIDs is never null.
      var mark = new ReadMark(text, revision, cardIDs ?? Array.Empty<Guid>());
      // A card handed out by this process is a ReadKeyframe carrying its own baseline, which
      // dies with the card.
      if (handedOut is ReadKeyframe handed) { handed.Mark = mark; }
      else { _marks.AddOrUpdate(handedOut, mark); }
   }

   /// <summary>
   /// Null for an object that was never recorded.
   /// </summary>
   public ReadMark? Of(object handedOut) => handedOut is ReadKeyframe handed
      ? handed.Mark
      : _marks.TryGetValue(handedOut, out var mark) ? mark : null;
}

/// <summary>A card handed out by the store, carrying the baseline it was read with.</summary>
internal sealed class ReadKeyframe : Keyframe
{
   /// <summary>
   /// Settable so that re-basing can replace the card's baseline in place.
   /// </summary>
   internal ReadMark? Mark { get; set; }
}

/// <summary>One file's last known contents, and the record those contents mean.</summary>
internal sealed record Stored<T>(string Text, T Value);

/// <summary>A record's contents as the edit was handed out, the folder's revision those contents
/// were read at, and the card IDs declared then.</summary>
internal sealed record ReadMark(string Text, long Revision, IReadOnlyList<Guid> CardIDs);
