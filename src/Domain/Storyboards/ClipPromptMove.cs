using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Data.Core;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards
{
    /// <summary>
    /// Moves the clip prompt log saved on every storyboard onto the keyframe cards of its
    /// scenes, once, at startup. Every log entry names its scene, so an entry meets the scene's
    /// first card and lands as suggestion text in that card's empty motion, camera movement,
    /// transition or notes part:
    ///
    ///   - clip motions become a card's Motion;
    ///   - clip camera movements become a card's Camera movement;
    ///   - clip transitions become a card's Transition;
    ///   - the clip's notes and duration become notes the artist may keep.
    ///
    /// Nothing is overwritten: a part that already holds different text keeps it, and that
    /// clip's suggestion goes, as a labelled note, to the card's notes part. A log entry whose
    /// scene has no card stays in the storyboard's saved log and is retried at every start,
    /// logged once.
    /// </summary>
    public sealed class ClipPromptMove
    {
        private readonly SQLiteDatabase _database;
        private readonly IErrorLogger _logger;

        public ClipPromptMove(SQLiteDatabase database, IErrorLogger logger)
        {
            _database = database;
            _logger = logger;
        }

        /// <summary>Returns the number of clip prompt entries whose suggestions were placed onto keyframe cards.</summary>
        public async Task<int> Run(CancellationToken token = default(CancellationToken))
        {
            // The IDs come from one read. Each storyboard then gets its own write, so a failure in
            // one storyboard is logged and the others still move.
            var ids = await _database.Read(ReadStoryboardIDs, token).ConfigureAwait(false);
            var moved = 0;
            foreach (var storyboardID in ids)
            {
                try
                {
                    // Within one write, the storyboard's cards and its log are saved together, so
                    // an entry is marked moved only with its card update in the same transaction.
                    moved += await _database.Write(
                        (connection, transaction) => MoveOnto(connection, transaction, storyboardID),
                        token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Cancellation is not caught and ends the whole run. Any other failure skips
                    // only this storyboard.
                    _logger.AddToErrorLog(ex, $"The clip prompts of storyboard {storyboardID} could not be moved onto cards; they are retried at the next start.");
                }
            }
            return moved;
        }

        /// <summary>
        /// Scans every storyboard with a non-empty log; a log already fully moved finds nothing
        /// and costs one read at the next start.
        /// </summary>
        private static List<Guid> ReadStoryboardIDs(SqliteConnection connection)
        {
            var ids = new List<Guid>();
            // A NULL column fails both comparisons and is not selected.
            using (var command = connection.Command("SELECT id FROM storyboards WHERE clip_prompts_json <> '[]' AND clip_prompts_json <> '' ORDER BY number;"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    ids.Add(SQLiteValue.ReadGuid(reader[0]));
                }
                return ids;
            }
        }

        /// <summary>Moves one storyboard's log onto its cards and, entry by entry, marks the log as moved.</summary>
        private int MoveOnto(SqliteConnection connection, SqliteTransaction transaction, Guid storyboardID)
        {
            List<ClipPrompt> log;
            using (var command = connection.Command("SELECT clip_prompts_json FROM storyboards WHERE id = @id;", transaction, ("@id", storyboardID)))
            {
                log = ContentJSON.Deserialize(command.ExecuteScalar(), new List<ClipPrompt>());
            }
            // Scene order, ties kept in log order.
            var pending = log.Where(clipPrompt => !clipPrompt.MovedToKeyframeID.HasValue).OrderBy(clipPrompt => clipPrompt.SceneNumber).ToList();
            if (pending.Count == 0)
            {
                return 0;
            }
            var cards = ReadCards(connection, transaction, storyboardID);
            var touched = new HashSet<Guid>();
            var count = 0;
            var logChanged = false;
            foreach (var clipPrompt in pending)
            {
                // The card with the lowest Sequence in the scene receives the entry. Several
                // entries for one scene all land on that same card object, so a later entry sees
                // what an earlier one filled, and a differing value becomes a note.
                var card = cards.Where(candidate => candidate.SceneNumber == clipPrompt.SceneNumber)
                                .OrderBy(candidate => candidate.Sequence)
                                .FirstOrDefault();
                if (card == null)
                {
                    if (!clipPrompt.NoCardNoticeLogged)
                    {
                        _logger.AddWarningToErrorLog($"The clip prompt for scene {clipPrompt.SceneNumber} stays in the storyboard's saved data: the scene has no card to receive it. It is retried at every start and logged only this once.");
                        // Setting the flag changes the log, so the log must be saved even though
                        // the entry stays pending. Otherwise the warning would repeat at every
                        // start.
                        clipPrompt.NoCardNoticeLogged = true;
                        logChanged = true;
                    }
                    // The entry keeps no MovedToKeyframeID and is picked up again at the next
                    // start.
                    continue;
                }
                // Only entries that changed their card are counted and cause a write. An entry
                // whose text the card already holds is still marked moved below.
                if (Land(clipPrompt, card))
                {
                    touched.Add(card._id);
                    count++;
                }
                clipPrompt.MovedToKeyframeID = card._id;
                logChanged = true;
            }
            // This is reached when every pending entry is a no-card entry already warned about.
            // Nothing is written then.
            if (!logChanged)
            {
                return 0;
            }
            foreach (var card in cards.Where(candidate => touched.Contains(candidate._id)))
            {
                WriteCard(connection, transaction, card);
            }
            // This is saved after the cards in the same transaction, so the MovedToKeyframeID
            // marks and NoCardNoticeLogged flags persist together with the card text.
            using var saveCommand = connection.Command("UPDATE storyboards SET clip_prompts_json = @json WHERE id = @id;", transaction, ("@json", ContentJSON.Serialize(log)), ("@id", storyboardID));
            saveCommand.ExecuteNonQuery();
            return count;
        }

        /// <summary>
        /// Places one entry's suggestions onto its card: an empty target part takes the suggestion
        /// text, a part with different text keeps it and the suggestion becomes a labelled note.
        /// Notes go in on a line of their own, never inside the card's own notes prose, and a line
        /// already present in the notes is not repeated.
        /// </summary>
        private static bool Land(ClipPrompt clipPrompt, Keyframe card)
        {
            // This is a snapshot by value. The tuple comparison at the end tells whether any of
            // the four parts changed.
            var before = (card.Motion, card.CameraMovement, card.Transition, card.Notes);
            var notes = new List<string>();
            var label = $"Clip prompt (scene {clipPrompt.SceneNumber})";
            card.Motion = Place(card.Motion, clipPrompt.Motion, label + " motion", notes);
            card.CameraMovement = Place(card.CameraMovement, clipPrompt.CameraMovement, label + " camera movement", notes);
            card.Transition = Place(card.Transition, clipPrompt.Transition, label + " transition", notes);
            if (!string.IsNullOrWhiteSpace(clipPrompt.Notes))
            {
                notes.Add(label + ": " + clipPrompt.Notes.Trim());
            }
            // A missing or non-positive duration adds no note.
            if (clipPrompt.DurationSeconds is { } seconds && seconds > 0)
            {
                notes.Add(label + " duration: " + KeyframePromptComposer.Seconds(seconds) + " s");
            }
            // Wrapping the notes in line breaks makes the check match whole lines only. With notes
            // "Keep it slow\r\nClip prompt (scene 3): dusk", the line "Clip prompt (scene 3):
            // dusk" is found, so a rerun does not add it again.
            var existingNotes = "\n" + card.Notes.Replace("\r\n", "\n") + "\n";
            var newNotes = notes.Where(line => !existingNotes.Contains("\n" + line + "\n", StringComparison.Ordinal)).ToList();
            if (newNotes.Count > 0)
            {
                // The card's own notes are trimmed and dropped when empty, so the appended lines
                // never follow a blank first line. With notes "  " and one new line, the result is
                // just that line.
                card.Notes = string.Join("\n", new[] { card.Notes.Trim() }.Concat(newNotes).Where(line => line.Length > 0));
            }
            return before != (card.Motion, card.CameraMovement, card.Transition, card.Notes);
        }

        /// <summary>
        /// Returns the part's new text and may add one overflow line. The comparison is ordinal
        /// after trimming: a card holding "Pan left" against a clip value "pan left" keeps "Pan
        /// left" and adds "Clip prompt (scene 3) camera movement: pan left".
        /// </summary>
        private static string Place(string current, string clipValue, string noteLabel, List<string> overflow)
        {
            if (string.IsNullOrWhiteSpace(clipValue))
            {
                return current;
            }
            if (string.IsNullOrWhiteSpace(current))
            {
                // A whitespace-only part counts as empty and is replaced.
                return clipValue.Trim();
            }
            if (string.Equals(current.Trim(), clipValue.Trim(), StringComparison.Ordinal))
            {
                return current;
            }
            overflow.Add(noteLabel + ": " + clipValue.Trim());
            return current;
        }

        private static List<Keyframe> ReadCards(SqliteConnection connection, SqliteTransaction transaction, Guid storyboardID)
        {
            var keyframes = new List<Keyframe>();
            using (var command = connection.Command("SELECT id, sequence, scene_number, motion, camera_movement, transition, notes FROM keyframes WHERE storyboard_id = @storyboardID ORDER BY sequence;", transaction, ("@storyboardID", storyboardID)))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    keyframes.Add(new Keyframe
                    {
                        _id = SQLiteValue.ReadGuid(reader[0]),
                        Sequence = Convert.ToInt32(reader[1], System.Globalization.CultureInfo.InvariantCulture),
                        SceneNumber = Convert.ToInt32(reader[2], System.Globalization.CultureInfo.InvariantCulture),
                        Motion = SQLiteValue.ReadText(reader[3]),
                        CameraMovement = SQLiteValue.ReadText(reader[4]),
                        Transition = SQLiteValue.ReadText(reader[5]),
                        Notes = SQLiteValue.ReadText(reader[6])
                    });
                }
                return keyframes;
            }
        }

        private static void WriteCard(SqliteConnection connection, SqliteTransaction transaction, Keyframe card)
        {
            // All four parts are written back, including any left unchanged.
            using var command = connection.Command("UPDATE keyframes SET motion = @motion, camera_movement = @cameraMovement, transition = @transition, notes = @notes WHERE id = @id;", transaction, ("@motion", card.Motion), ("@cameraMovement", card.CameraMovement), ("@transition", card.Transition), ("@notes", card.Notes), ("@id", card._id));
            command.ExecuteNonQuery();
        }
    }
}
