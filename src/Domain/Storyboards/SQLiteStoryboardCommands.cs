/*
 * Persists storyboards and their keyframes to SQLite, running each public method's reads and
 * writes inside one database write callback. Save upserts the storyboard row and keeps its number,
 * bin folder and created stamp fixed after the first save. It then replaces the stored keyframes
 * with the storyboard's list, renumbered from 1 in list order. SaveKeyframe upserts one card,
 * appending it to the end of its reel when it has no positive sequence and otherwise leaving a
 * stored row's sequence alone. MoveKeyframe rewrites the sequence of every keyframe in one
 * storyboard to place a card at a new index, and Delete removes a storyboard row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using TELTATRO.FilesContext.Core.Keys;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards
{
    /// <summary>
    /// SQLite implementation of the commands seam. Writes go through <c>SQLiteDatabase.Write</c>, so each one is
    /// its own transaction.
    /// </summary>
    public sealed class SQLiteStoryboardCommands : IStoryboardCommands
    {
        /// <summary>
        /// Table name handed to NextNumber.For when a new storyboard is numbered.
        /// </summary>
        const string StoryboardsTable = "storyboards";
        readonly SQLiteDatabase _database;
        /// <summary>
        /// Time source handed to AuditStamp.Apply, so the created and updated stamps come from it
        /// rather than the system clock directly.
        /// </summary>
        readonly TimeProvider _clock;

        public SQLiteStoryboardCommands(SQLiteDatabase database, TimeProvider clock)
        {
            _database = database;
            _clock = clock;
        }

        public Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
        {
            return _database.Write((connection, transaction) =>
            {
                // An empty id skips the lookup and counts as new. A non-empty id that has no
                // stored row also counts as new, so it gets a fresh number and bin folder.
                var existing = storyboard._id == Guid.Empty ? null : ReadWriteOnceColumns(connection, transaction, storyboard._id);
                // For a stored row the else branch below copies the stored created stamp back over
                // the storyboard, so only the stored creation values are written and returned.
                AuditStamp.Apply(storyboard, existing == null, _clock);

                if (existing == null)
                {
                    // Numbers are assigned only on the first save; the upsert's update clause
                    // never touches number or bin_folder, so they stay fixed afterwards.
                    storyboard.Number = NextNumber.For(connection, transaction, StoryboardsTable);
                    // A null or whitespace bin folder falls back to the default built from the
                    // storyboard; anything else must pass RequireBinFolder or the whole write
                    // fails.
                    storyboard.BinFolder = string.IsNullOrWhiteSpace(storyboard.BinFolder)
                                               ? StoryboardBins.Default(storyboard)
                                               : RequireBinFolder(storyboard.BinFolder);
                }
                else
                {
                    // The stored write-once values replace whatever the caller sent, so the
                    // returned object matches the row even though the update clause ignores these
                    // columns.
                    storyboard.Number = existing.Value.number;
                    storyboard.BinFolder = existing.Value.binFolder;
                    storyboard.DateCreated = existing.Value.dateCreated;
                    storyboard.CreatedBy = existing.Value.createdBy;
                }

                // Pruning runs before ids are minted and before serialization, so any mark it
                // removes is neither given an id nor stored.
                NextStepMarks.Prune(storyboard);
                // This must run before the JSON columns are serialized and the keyframes are
                // written, so children carry their ids and each keyframe carries this storyboard's
                // id and its list position as sequence.
                PrepareChildren(storyboard);

                using (var command = connection.Command(
                           "INSERT INTO storyboards (id, number, title, bin_folder, base_prompt_json, character_sheets_json, locations_json, scenes_json, next_step_marks_json, props_json, date_created, created_by, date_updated, updated_by)\n" +
                           "            VALUES (@id, @number, @title, @binFolder, @basePromptJSON, @characterSheetsJSON, @locationsJSON, @scenesJSON, @nextStepMarksJSON, @propsJSON, @dateCreated, @createdBy, @dateUpdated, @updatedBy)\n" +
                           "            ON CONFLICT(id) DO UPDATE SET title = excluded.title, base_prompt_json = excluded.base_prompt_json, character_sheets_json = excluded.character_sheets_json,\n                " +
                           "locations_json = excluded.locations_json, scenes_json = excluded.scenes_json, next_step_marks_json = excluded.next_step_marks_json, props_json = excluded.props_json, date_updated = excluded.date_updated, updated_by = excluded.updated_by;",
                           transaction,
                           ("@id", storyboard._id),
                           ("@number", storyboard.Number),
                           ("@title", storyboard.Title),
                           ("@binFolder", storyboard.BinFolder),
                           ("@basePromptJSON", AnimaticMarksColumn.Write(storyboard)),
                           ("@characterSheetsJSON", ContentJSON.Serialize(storyboard.CharacterSheets)),
                           ("@locationsJSON", ContentJSON.Serialize(storyboard.Locations)),
                           ("@scenesJSON", ContentJSON.Serialize(storyboard.Scenes)),
                           ("@nextStepMarksJSON", ContentJSON.Serialize(storyboard.NextStepMarks)),
                           ("@propsJSON", ContentJSON.Serialize(storyboard.Props)),
                           ("@dateCreated", storyboard.DateCreated),
                           ("@createdBy", storyboard.CreatedBy),
                           ("@dateUpdated", storyboard.DateUpdated),
                           ("@updatedBy", storyboard.UpdatedBy)))
                {
                    // On conflict only the title, JSON columns and updated stamp are overwritten;
                    // number, bin_folder, date_created and created_by keep their first-save
                    // values.
                    command.ExecuteNonQuery();
                }

                // A save is the whole storyboard, so the stored keyframes are replaced with exactly this set (upserted
                // in the stored order, reordered or not). The single-card path is SaveKeyframe.
                DeleteKeyframesNotIn(connection, transaction, storyboard._id, storyboard.Keyframes.Select(keyframe => keyframe._id));
                // Example: stored A, B, C and a save of [A, C, D] deletes B, updates A to sequence
                // 1 and C to 2, and inserts D at 3. Deleting first keeps stale rows from outliving
                // the save.
                foreach (var keyframe in storyboard.Keyframes)
                {
                    UpsertKeyframe(connection, transaction, keyframe);
                }

                // Returns the same instance, now carrying its number, bin folder, stamps, minted
                // child ids and renumbered keyframes.
                return storyboard;
            }, token);
        }

        public Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
        {
            return _database.Write((connection, transaction) =>
            {
                // A card without an id is a new one; it joins at the end of its storyboard's reel. The caller does
                // not know which position that is, so the sequence is assigned here.
                if (keyframe._id == Guid.Empty) { keyframe._id = Guid.NewGuid(); }
                // Only a zero or negative sequence is computed here; a positive one the caller
                // sends is used as-is for a new row.
                if (keyframe.Sequence <= 0)
                {
                    using (var command = connection.Command(
                               "SELECT COALESCE(MAX(sequence), 0) + 1 FROM keyframes WHERE storyboard_id = @storyboardID;",
                               transaction, ("@storyboardID", keyframe.StoryboardID)))
                    {
                        // MAX is NULL for a storyboard with no keyframes, so COALESCE makes the
                        // first card 1; with a highest sequence of 4 the new card gets 5.
                        keyframe.Sequence = Convert.ToInt32(command.ExecuteScalar());
                    }
                }

                // With writesSequenceOnUpdate false, an existing row keeps its stored sequence and
                // only a newly inserted row takes the sequence set above.
                UpsertKeyframe(connection, transaction, keyframe, writesSequenceOnUpdate: false);

                using (var command = connection.Command(
                           "SELECT sequence FROM keyframes WHERE id = @id;", transaction, ("@id", keyframe._id)))
                {
                    // Re-reading the stored sequence makes the returned keyframe report its real
                    // position, which for an existing card may differ from the value the caller
                    // sent.
                    keyframe.Sequence = Convert.ToInt32(command.ExecuteScalar());
                    return keyframe;
                }
            }, token);
        }

        public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default)
        {
            return _database.Write((connection, transaction) =>
            {
                // The keyframe's own storyboard is its order's scope.
                Guid storyboardID;
                using (var command = connection.Command(
                           "SELECT storyboard_id FROM keyframes WHERE id = @id;", transaction, ("@id", keyframeID)))
                {
                    // A missing row makes ExecuteScalar return null, and the as-cast turns that
                    // into null too.
                    var found = command.ExecuteScalar() as string;
                    if (found == null) { throw new KeyNotFoundException($"No keyframe with id {keyframeID} exists."); }
                    // The storyboard id is stored as text; a value that is not a GUID makes
                    // Guid.Parse throw and the write fails.
                    storyboardID = Guid.Parse(found);
                }

                // The storyboard's order at the time of the move, renumbered densely from 1.
                var ids = new List<Guid>();
                // Ordered by the current sequence, so any gaps or duplicates in stored numbers
                // collapse into one list order.
                using (var command = connection.Command(
                           "SELECT id FROM keyframes WHERE storyboard_id = @storyboardID ORDER BY sequence;", transaction,
                           ("@storyboardID", storyboardID)))
                using (var reader = command.ExecuteReader())
                {
                    // Each id is read through SQLiteValue.ReadGuid rather than parsed directly.
                    while (reader.Read()) { ids.Add(SQLiteValue.ReadGuid(reader[0])); }
                }

                // The index is taken in the list without the moved card, so it means the card's
                // final position.
                ids.Remove(keyframeID);
                // Example: [A, B, C, D] moving A to 2 becomes [B, C, D] then [B, C, A, D]. An
                // index below 0 clamps to the front and one past the end clamps to the last slot.
                ids.Insert(Math.Clamp(newIndex, 0, ids.Count), keyframeID);

                // Every keyframe in the storyboard is rewritten to 1..n, not only the moved one,
                // so the order stays dense after the move.
                for (int index = 0; index < ids.Count; index++)
                {
                    using (var command = connection.Command(
                               "UPDATE keyframes SET sequence = @sequence WHERE id = @id;", transaction,
                               ("@sequence", index + 1),
                               ("@id", ids[index])))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }, token);
        }

        public Task Delete(Guid id, CancellationToken token = default)
        {
            return _database.Write((connection, transaction) =>
            {
                // The affected-row count is ignored, so deleting an id that is not stored
                // completes without error.
                using (var command = connection.Command("DELETE FROM storyboards WHERE id = @id;", transaction, ("@id", id)))
                {
                    command.ExecuteNonQuery();
                }
            }, token);
        }

        /// <summary>
        /// Checks a caller-given bin folder: it must be a plain relative path to a folder below the store root, not
        /// the root itself.
        /// </summary>
        static string RequireBinFolder(string binFolder)
        {
            // FileKeys.RequirePlainRelativePath does the path validation and returns the cleaned
            // form that is stored.
            var clean = FileKeys.RequirePlainRelativePath(binFolder, nameof(binFolder));
            // A path that cleans down to nothing would name the store root itself, which is
            // rejected.
            if (clean.Length == 0) { throw new ArgumentException("A storyboard's bin must be a folder below the store root, not the root itself.", nameof(binFolder)); }
            return clean;
        }

        /// <summary>
        /// Gives every composite its id and every keyframe its storyboard and reel position: the save's <c>Keyframes</c>
        /// order is the reel, so the save always persists exactly what the caller sees.
        /// </summary>
        static void PrepareChildren(Storyboard storyboard)
        {
            // Minting reaches one level into each composite: sheets and their variants, props and
            // their states, locations and their views.
            foreach (var sheet in storyboard.CharacterSheets)
            {
                Mint(sheet);
                foreach (var variant in sheet.Variants) { Mint(variant); }
            }

            foreach (var prop in storyboard.Props)
            {
                Mint(prop);
                foreach (var state in prop.States) { Mint(state); }
            }

            foreach (var location in storyboard.Locations)
            {
                Mint(location);
                foreach (var view in location.Views) { Mint(view); }
            }

            foreach (var scene in storyboard.Scenes) { Mint(scene); }

            foreach (var mark in storyboard.NextStepMarks) { Mint(mark); }

            // The loop index drives the sequence, so a reordered Keyframes list is stored in that
            // new order starting at 1.
            for (int index = 0; index < storyboard.Keyframes.Count; index++)
            {
                var keyframe = storyboard.Keyframes[index];
                Mint(keyframe);
                keyframe.StoryboardID = storyboard._id;
                keyframe.Sequence = index + 1;
            }
        }

        /// <summary>
        /// Only an empty id is replaced; an existing id is kept, so references to it stay valid
        /// across saves.
        /// </summary>
        static void Mint(PersistableEntity entity)
        {
            if (entity._id == Guid.Empty) { entity._id = Guid.NewGuid(); }
        }

        /// <summary>
        /// Removes the storyboard's keyframes that are not part of the save, so keyframes a composite edit removed do
        /// not linger as orphans.
        /// </summary>
        static void DeleteKeyframesNotIn(SqliteConnection connection, SqliteTransaction transaction, Guid storyboardID, IEnumerable<Guid> keepIDs)
        {
            // The ids are materialized once because they are enumerated twice below, once for
            // parameter values and once for their names.
            var keep = keepIDs.ToList();
            var parameters = new List<(string name, object value)> { ("@storyboardID", storyboardID) };
            var sql = "DELETE FROM keyframes WHERE storyboard_id = @storyboardID";
            if (keep.Count > 0)
            {
                // Each kept id becomes its own numbered parameter (@keep0, @keep1, ...) so no id
                // text is spliced into the SQL.
                parameters.AddRange(keep.Select((id, index) => ($"@keep{index}", (object) id)));
                // With an empty keep list this filter is left out, so a save with no keyframes
                // deletes every keyframe of the storyboard.
                sql += " AND id NOT IN (" + string.Join(", ", keep.Select((_, index) => $"@keep{index}")) + ")";
            }

            using (var command = connection.Command(sql + ";", transaction, parameters.ToArray()))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Persists one keyframe: every column, with its character and prop lists as JSON. Used by both the reel save
        /// (every row, renumbered) and the single-card save. <paramref name="writesSequenceOnUpdate"/> is false for the
        /// single-card save, where the caller's sequence is no order and a conflicting save must not rewrite it.
        /// </summary>
        static void UpsertKeyframe(SqliteConnection connection, SqliteTransaction transaction, Keyframe keyframe, bool writesSequenceOnUpdate = true)
        {
            // The two clauses differ only in the final sequence assignment. Both update
            // storyboard_id on conflict, so an upsert with another storyboard id moves the row.
            var conflictClause = writesSequenceOnUpdate
                ? "ON CONFLICT(id) DO UPDATE SET storyboard_id = excluded.storyboard_id, scene_number = excluded.scene_number, prompt = excluded.prompt,\n                " +
                  "motion = excluded.motion, camera_movement = excluded.camera_movement, transition = excluded.transition,\n                " +
                  "duration_seconds = excluded.duration_seconds, notes = excluded.notes, image_media_item_id = excluded.image_media_item_id,\n                " +
                  "label = excluded.label, shot_type = excluded.shot_type, angle = excluded.angle, source = excluded.source, source_reference = excluded.source_reference, cue_in = excluded.cue_in,\n                " +
                  "cue_out = excluded.cue_out, narration = excluded.narration, why = excluded.why, overlay = excluded.overlay, status = excluded.status, story_line = excluded.story_line,\n                " +
                  "asset_media_item_id = excluded.asset_media_item_id, characters_json = excluded.characters_json, no_one_on_screen = excluded.no_one_on_screen, location_id = excluded.location_id, making = excluded.making, title = excluded.title, lighting = excluded.lighting, mood = excluded.mood, location_view_id = excluded.location_view_id, end_image_media_item_id = excluded.end_image_media_item_id, video_made_with = excluded.video_made_with, with_audio = excluded.with_audio, clip_quality = excluded.clip_quality, card_image_media_item_id = excluded.card_image_media_item_id,\n                " +
                  "made_from_keyframe_id = excluded.made_from_keyframe_id, made_from_media_item_id = excluded.made_from_media_item_id, change_from_source = excluded.change_from_source, props_json = excluded.props_json, captions = excluded.captions, transition_in = excluded.transition_in, picture_baseline = excluded.picture_baseline,\n                " +
                  "music_hit_seconds = excluded.music_hit_seconds, music_hit_note = excluded.music_hit_note, sequence = excluded.sequence;"
                : "ON CONFLICT(id) DO UPDATE SET storyboard_id = excluded.storyboard_id, scene_number = excluded.scene_number, prompt = excluded.prompt,\n                " +
                  "motion = excluded.motion, camera_movement = excluded.camera_movement, transition = excluded.transition,\n                " +
                  "duration_seconds = excluded.duration_seconds, notes = excluded.notes, image_media_item_id = excluded.image_media_item_id,\n                " +
                  "label = excluded.label, shot_type = excluded.shot_type, angle = excluded.angle, source = excluded.source, source_reference = excluded.source_reference, cue_in = excluded.cue_in,\n                " +
                  "cue_out = excluded.cue_out, narration = excluded.narration, why = excluded.why, overlay = excluded.overlay, status = excluded.status, story_line = excluded.story_line,\n                " +
                  "asset_media_item_id = excluded.asset_media_item_id, characters_json = excluded.characters_json, no_one_on_screen = excluded.no_one_on_screen, location_id = excluded.location_id, making = excluded.making, title = excluded.title, lighting = excluded.lighting, mood = excluded.mood, location_view_id = excluded.location_view_id, end_image_media_item_id = excluded.end_image_media_item_id, video_made_with = excluded.video_made_with, with_audio = excluded.with_audio, clip_quality = excluded.clip_quality, card_image_media_item_id = excluded.card_image_media_item_id,\n                " +
                  "made_from_keyframe_id = excluded.made_from_keyframe_id, made_from_media_item_id = excluded.made_from_media_item_id, change_from_source = excluded.change_from_source, props_json = excluded.props_json, captions = excluded.captions, transition_in = excluded.transition_in, picture_baseline = excluded.picture_baseline,\n                " +
                  "music_hit_seconds = excluded.music_hit_seconds, music_hit_note = excluded.music_hit_note;";
            // Nullable Source, StoryLine and Making are stored as empty text when null, while
            // ClipQuality is always written as its ToString text.
            using (var command = connection.Command(
                       "INSERT INTO keyframes (id, storyboard_id, sequence, scene_number, prompt, motion, camera_movement, transition, duration_seconds, notes, image_media_item_id,\n" +
                       "                label, shot_type, angle, source, source_reference, cue_in, cue_out, narration, why, overlay, status, story_line, asset_media_item_id, characters_json, no_one_on_screen, location_id, making, title, lighting, mood, location_view_id, end_image_media_item_id, video_made_with, with_audio, clip_quality, card_image_media_item_id, made_from_keyframe_id, made_from_media_item_id, change_from_source, props_json, captions, transition_in, picture_baseline, music_hit_seconds, music_hit_note)\n" +
                       "            VALUES (@id, @storyboardID, @sequence, @sceneNumber, @prompt, @motion, @cameraMovement, @transition, @durationSeconds, @notes, @imageMediaItemID,\n" +
                       "                @label, @shotType, @angle, @source, @sourceReference, @cueIn, @cueOut, @narration, @why, @overlay, @status, @storyLine, @assetMediaItemID, @charactersJSON, @noOneOnScreen, @locationID, @making, @title, @lighting, @mood, @locationViewID, @endImageMediaItemID, @videoMadeWith, @withAudio, @clipQuality, @cardImageMediaItemID, @madeFromKeyframeID, @madeFromMediaItemID, @changeFromSource, @propsJSON, @captions, @transitionIn, @pictureBaseline, @musicHitSeconds, @musicHitNote)\n" +
                       "            " + conflictClause,
                       transaction,
                       ("@id", keyframe._id),
                       ("@storyboardID", keyframe.StoryboardID),
                       ("@sequence", keyframe.Sequence),
                       ("@sceneNumber", keyframe.SceneNumber),
                       ("@prompt", keyframe.Prompt),
                       ("@motion", keyframe.Motion),
                       ("@cameraMovement", keyframe.CameraMovement),
                       ("@transition", keyframe.Transition),
                       ("@durationSeconds", keyframe.DurationSeconds),
                       ("@notes", keyframe.Notes),
                       ("@imageMediaItemID", keyframe.ImageMediaItemID),
                       ("@label", keyframe.Label),
                       ("@shotType", keyframe.ShotType),
                       ("@angle", keyframe.Angle),
                       ("@source", keyframe.Source?.ToString() ?? ""),
                       ("@sourceReference", keyframe.SourceReference),
                       ("@cueIn", keyframe.CueIn),
                       ("@cueOut", keyframe.CueOut),
                       ("@narration", keyframe.Narration),
                       ("@why", keyframe.Why),
                       ("@overlay", keyframe.Overlay),
                       ("@status", keyframe.Status),
                       ("@storyLine", keyframe.StoryLine?.ToString() ?? ""),
                       ("@assetMediaItemID", keyframe.AssetMediaItemID),
                       ("@charactersJSON", ContentJSON.Serialize(keyframe.Characters)),
                       ("@noOneOnScreen", keyframe.NoOneOnScreen),
                       ("@locationID", keyframe.LocationID),
                       ("@making", keyframe.Making?.ToString() ?? ""),
                       ("@title", keyframe.Title),
                       ("@lighting", keyframe.Lighting),
                       ("@mood", keyframe.Mood),
                       ("@locationViewID", keyframe.LocationViewID),
                       ("@endImageMediaItemID", keyframe.EndImageMediaItemID),
                       ("@videoMadeWith", keyframe.VideoMadeWith),
                       ("@withAudio", keyframe.WithAudio),
                       ("@clipQuality", keyframe.ClipQuality.ToString()),
                       ("@cardImageMediaItemID", keyframe.CardImageMediaItemID),
                       ("@madeFromKeyframeID", keyframe.MadeFromKeyframeID),
                       ("@madeFromMediaItemID", keyframe.MadeFromMediaItemID),
                       ("@changeFromSource", keyframe.ChangeFromSource),
                       ("@propsJSON", ContentJSON.Serialize(keyframe.Props)),
                       ("@captions", keyframe.Captions),
                       ("@transitionIn", keyframe.TransitionIn),
                       // Null stays null (no drawing); otherwise the ContentJSON payload.
                       ("@pictureBaseline", keyframe.PictureBaseline == null ? null : ContentJSON.Serialize(keyframe.PictureBaseline)),
                       ("@musicHitSeconds", keyframe.MusicHitSeconds),
                       ("@musicHitNote", keyframe.MusicHitNote)))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The save-owned columns of the stored row (number, bin folder, the created stamp), or null when the id is not
        /// stored: such a save is a new storyboard. One read serves both checks.
        /// </summary>
        static (int number, string binFolder, DateTimeOffset dateCreated, string createdBy)? ReadWriteOnceColumns(SqliteConnection connection, SqliteTransaction transaction, Guid id)
        {
            // Reads only the columns the storyboard upsert never overwrites, so this row is where
            // Save takes them from.
            using (var command = connection.Command(
                       "SELECT number, bin_folder, date_created, created_by FROM storyboards WHERE id = @id;", transaction, ("@id", id)))
            using (var reader = command.ExecuteReader())
            {
                // No row means the id is not stored; Save then treats the storyboard as new.
                if (!reader.Read()) { return null; }
                // The number is converted with Convert.ToInt32, while text and date columns go
                // through the SQLiteValue readers.
                return (Convert.ToInt32(reader[0]), SQLiteValue.ReadText(reader[1]), SQLiteValue.ReadDateTimeOffset(reader[2]), SQLiteValue.ReadText(reader[3]));
            }
        }
    }
}
