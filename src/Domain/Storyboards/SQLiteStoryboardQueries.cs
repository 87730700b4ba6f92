using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards
{
	/// <summary>
	/// The <see cref="IStoryboardQueries"/> implementation read from the SQLite database. Boards come from the storyboards
	/// table, with their JSON columns, and their keyframes from the keyframes table.
	/// </summary>
	public sealed class SQLiteStoryboardQueries : IStoryboardQueries
	{
		/// <summary>
		/// The columns read for a storyboard, in reading order (<c>MapStoryboard</c> uses the indices).
		/// </summary>
		private const string SelectColumns = "id, number, title, bin_folder, base_prompt_json, character_sheets_json, locations_json, scenes_json, date_created, created_by, date_updated, updated_by, next_step_marks_json, props_json";

		/// <summary>
		/// The columns read for a keyframe, in reading order (<c>MapKeyframe</c> uses the indices).
		/// </summary>
		private const string KeyframeColumns = "id, storyboard_id, sequence, scene_number, prompt, motion, camera_movement, transition, duration_seconds, notes, image_media_item_id, label, shot_type, angle, source, source_reference, cue_in, cue_out, narration, why, overlay, status, story_line, asset_media_item_id, characters_json, no_one_on_screen, location_id, making, title, lighting, mood, location_view_id, end_image_media_item_id, video_made_with, with_audio, clip_quality, card_image_media_item_id, made_from_keyframe_id, made_from_media_item_id, change_from_source, props_json, captions, transition_in, picture_baseline, music_hit_seconds, music_hit_note";

		/// <summary>
		/// The newest board first: by descending <see cref="AuditedEntity.Number"/>.
		/// </summary>
		private const string NewestFirst = "ORDER BY number DESC";

		/// <summary>The SQLite database, for opening connections.</summary>
		private readonly SQLiteDatabase _database;

		/// <summary>The logger, for JSON columns that can't be read (they are read as the default).</summary>
		private readonly IErrorLogger _logger;

		/// <summary>
		/// Creates an instance.
		/// </summary>
		/// <param name="database">The SQLite database.</param>
		/// <param name="logger">The logger.</param>
		public SQLiteStoryboardQueries(SQLiteDatabase database, IErrorLogger logger)
		{
			_database = database;
			_logger = logger;
		}

		/// <inheritdoc/>
		public async Task<Storyboard?> ByID(Guid id, CancellationToken token = default)
		{
			// No matching row yields null, as the query returns an empty list.
			var boards = await Load("WHERE id = @id", "", token, ("@id", id));
			return boards.FirstOrDefault();
		}

		/// <inheritdoc/>
		public Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default)
		{
			return Load("", NewestFirst, token);
		}

		/// <inheritdoc/>
		public async Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default)
		{
			var normalized = RelativePath.Normalize(binFolder);
			// A bin folder that normalizes to nothing returns null without querying the database.
			if (normalized.Length == 0)
				return null;
			// Both sides are compared through the database's vp_fold function.
			const string fold = SQLiteDatabase.FoldFunctionName;
			// Only the fixed function name is placed in the SQL text; the folder itself goes in as
			// a parameter.
			var boards = await Load($"WHERE {fold}(bin_folder) = {fold}(@binFolder)", "", token, ("@binFolder", normalized));
			return boards.FirstOrDefault();
		}

		/// <summary>
		/// Loads boards with their keyframes.
		/// </summary>
		/// <param name="where">The WHERE clause for the boards, for example <c>"WHERE id = @id"</c>, or empty for all of them.</param>
		/// <param name="orderBy">The ORDER BY clause, or empty.</param>
		/// <param name="token">The cancellation token.</param>
		/// <param name="parameters">The parameters.</param>
		/// <returns>The boards; each with its keyframes in order.</returns>
		private Task<IReadOnlyList<Storyboard>> Load(string where, string orderBy, CancellationToken token, params (string Name, object? Value)[] parameters)
		{
			// Both queries run on the same connection inside one Read call. The same WHERE text
			// and the same parameters serve both, so a clause may only use parameters that are
			// passed here.
			return _database.Read(connection => {
				var boards = new List<Storyboard>();
				using (var command = connection.Command($"SELECT {SelectColumns} FROM storyboards {where} {orderBy};", null, parameters))
				{
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
							boards.Add(MapStoryboard(reader));
					}
				}
				// Keyframes are grouped by board id so each board can pick up its list in one
				// lookup.
				var byStoryboard = new Dictionary<Guid, List<Keyframe>>();
				// The board filter is repeated as a subquery so only keyframes of the selected
				// boards are read. ORDER BY is not applied here: board order comes from the first
				// query, and each board's keyframes are ordered by sequence.
				using (var command = connection.Command($"SELECT {KeyframeColumns} FROM keyframes WHERE storyboard_id IN (SELECT id FROM storyboards {where}) ORDER BY storyboard_id, sequence;", null, parameters))
				{
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							var keyframe = MapKeyframe(reader);
							if (!byStoryboard.TryGetValue(keyframe.StoryboardID, out var list))
								byStoryboard[keyframe.StoryboardID] = list = new List<Keyframe>();
							list.Add(keyframe);
						}
					}
				}
				// A board with no keyframe row keeps whatever Keyframes value it was constructed
				// with.
				foreach (Storyboard storyboard in boards)
				{
					if (byStoryboard.TryGetValue(storyboard._id, out var keyframes))
						storyboard.Keyframes = keyframes;
				}
				return (IReadOnlyList<Storyboard>)boards;
			}, token);
		}

		/// <summary>
		/// Maps a board row to a board shell (keyframes are added after).
		/// </summary>
		/// <param name="reader">The reader, on a board row.</param>
		/// <returns>The board.</returns>
		private Storyboard MapStoryboard(SqliteDataReader reader)
		{
			// The bin folder is read first because it labels any warning from the JSON columns
			// below.
			var storyboardLabel = SQLiteValue.ReadText(reader[3]);
			// The animatic's approval, its built version and the credit ledger are read from the base prompt column.
			var (animaticApproval, animaticBuiltVersion, creditLedger) = AnimaticMarksColumn.Read(reader[4], storyboardLabel, message => _logger.AddWarningToErrorLog(message, LogMetaData.None));
			return new Storyboard {
				_id = SQLiteValue.ReadGuid(reader[0]),
				Number = Convert.ToInt32(reader[1], CultureInfo.InvariantCulture),
				Title = SQLiteValue.ReadText(reader[2]),
				BinFolder = storyboardLabel,
				BasePrompt = ReadJSON<BasePrompt>(reader[4], new BasePrompt(), "base_prompt_json", storyboardLabel),
				AnimaticApproval = animaticApproval,
				AnimaticBuiltVersion = animaticBuiltVersion,
				CreditLedger = creditLedger,
				CharacterSheets = ReadJSON(reader[5], new List<CharacterSheet>(), "character_sheets_json", storyboardLabel),
				Locations = ReadJSON(reader[6], new List<TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model.Location>(), "locations_json", storyboardLabel),
				Scenes = ReadJSON(reader[7], new List<Scene>(), "scenes_json", storyboardLabel),
				DateCreated = SQLiteValue.ReadDateTimeOffset(reader[8]),
				CreatedBy = SQLiteValue.ReadText(reader[9]),
				DateUpdated = SQLiteValue.ReadDateTimeOffset(reader[10]),
				UpdatedBy = SQLiteValue.ReadText(reader[11]),
				NextStepMarks = ReadJSON(reader[12], new List<NextStepMark>(), "next_step_marks_json", storyboardLabel),
				Props = ReadJSON(reader[13], new List<Prop>(), "props_json", storyboardLabel)
			};
		}

		/// <summary>
		/// Deserializes a JSON column; when its JSON is not valid, a warning is logged and <paramref name="fallback"/> is returned.
		/// </summary>
		/// <typeparam name="T">The type to read.</typeparam>
		/// <param name="json">The column value - a JSON string, or <c>null</c>.</param>
		/// <param name="fallback">The value when the column can't be read.</param>
		/// <param name="column">The column's name, for the message.</param>
		/// <param name="storyboardLabel">The board's bin folder, or "keyframe" with the keyframe's id, for the message.</param>
		/// <returns>The typed value.</returns>
		private T ReadJSON<T>(object json, T fallback, string column, string storyboardLabel)
		{
			// Only JsonException is caught. Any other exception from deserializing reaches the
			// caller.
			try
			{
				return ContentJSON.Deserialize(json, fallback);
			}
			catch (JsonException)
			{
				// The message always says "storyboard", even for a keyframe, where the label is
				// "keyframe " followed by its id.
				_logger.AddWarningToErrorLog($"The {column} column of the storyboard in '{storyboardLabel}' is not valid JSON; it was read as empty.", LogMetaData.None);
				return fallback;
			}
		}

		/// <summary>
		/// Maps a keyframe row to a keyframe.
		/// </summary>
		/// <param name="reader">The reader, on a keyframe row.</param>
		/// <returns>The keyframe.</returns>
		private Keyframe MapKeyframe(SqliteDataReader reader)
		{
			// Each index must match the position of its column in KeyframeColumns; for example, 44
			// is music_hit_seconds. Adding a column means appending to both. Title stays null for
			// a NULL column because it is cast instead of going through ReadText. An unknown
			// Status or ClipQuality name becomes the enum's default (value 0).
			return new Keyframe {
				_id = SQLiteValue.ReadGuid(reader[0]),
				StoryboardID = SQLiteValue.ReadGuid(reader[1]),
				Sequence = Convert.ToInt32(reader[2], CultureInfo.InvariantCulture),
				SceneNumber = Convert.ToInt32(reader[3], CultureInfo.InvariantCulture),
				Prompt = SQLiteValue.ReadText(reader[4]),
				Motion = SQLiteValue.ReadText(reader[5]),
				CameraMovement = SQLiteValue.ReadText(reader[6]),
				Transition = SQLiteValue.ReadText(reader[7]),
				DurationSeconds = Convert.ToDouble(reader[8], CultureInfo.InvariantCulture),
				Notes = SQLiteValue.ReadText(reader[9]),
				ImageMediaItemID = SQLiteValue.ReadNullableGuid(reader[10]),
				Label = SQLiteValue.ReadText(reader[11]),
				ShotType = SQLiteValue.ReadText(reader[12]),
				Angle = SQLiteValue.ReadText(reader[13]),
				Source = ReadName<KeyframeSource>(reader[14]),
				SourceReference = SQLiteValue.ReadText(reader[15]),
				CueIn = SQLiteValue.ReadText(reader[16]),
				CueOut = SQLiteValue.ReadText(reader[17]),
				Narration = SQLiteValue.ReadText(reader[18]),
				Why = SQLiteValue.ReadText(reader[19]),
				Overlay = SQLiteValue.ReadText(reader[20]),
				Status = ReadName<KeyframeStatus>(reader[21]).GetValueOrDefault(),
				StoryLine = ReadName<StoryLine>(reader[22]),
				AssetMediaItemID = SQLiteValue.ReadNullableGuid(reader[23]),
				Characters = ReadJSON(reader[24], new List<KeyframeCharacter>(), "characters_json", "keyframe " + SQLiteValue.ReadText(reader[0])),
				NoOneOnScreen = SQLiteValue.ReadBool(reader[25]),
				LocationID = SQLiteValue.ReadNullableGuid(reader[26]),
				Making = ReadName<KeyframeMaking>(reader[27]),
				Title = reader[28] as string,
				Lighting = SQLiteValue.ReadText(reader[29]),
				Mood = SQLiteValue.ReadText(reader[30]),
				LocationViewID = SQLiteValue.ReadNullableGuid(reader[31]),
				EndImageMediaItemID = SQLiteValue.ReadNullableGuid(reader[32]),
				VideoMadeWith = SQLiteValue.ReadText(reader[33]),
				WithAudio = SQLiteValue.ReadBool(reader[34]),
				ClipQuality = ReadName<ClipQuality>(reader[35]).GetValueOrDefault(),
				CardImageMediaItemID = SQLiteValue.ReadNullableGuid(reader[36]),
				MadeFromKeyframeID = SQLiteValue.ReadNullableGuid(reader[37]),
				MadeFromMediaItemID = SQLiteValue.ReadNullableGuid(reader[38]),
				ChangeFromSource = SQLiteValue.ReadText(reader[39]),
				Props = ReadJSON(reader[40], new List<KeyframeProp>(), "props_json", "keyframe " + SQLiteValue.ReadText(reader[0])),
				Captions = SQLiteValue.ReadText(reader[41]),
				TransitionIn = SQLiteValue.ReadText(reader[42]),
				PictureBaseline = ReadJSON(reader[43], (PictureBaseline?)null, "picture_baseline", "keyframe " + SQLiteValue.ReadText(reader[0])),
				MusicHitSeconds = reader.IsDBNull(44) ? null : reader.GetDouble(44),
				MusicHitNote = SQLiteValue.ReadText(reader[45])
			};
		}

		/// <summary>
		/// Reads a stored enum name; null when it isn't one of the enum's defined names. A value written as a number is not
		/// accepted and reads as null too.
		/// </summary>
		/// <typeparam name="TEnum">The enum type.</typeparam>
		/// <param name="value">The stored value.</param>
		/// <returns>The enum, or null.</returns>
		private static TEnum? ReadName<TEnum>(object value) where TEnum : struct, Enum
		{
			// Digit-only text such as "3" or "-1" is rejected first, because Enum.TryParse would
			// take it as a numeric value. IsDefined then drops results that are not a single
			// defined member, such as a comma-joined list. Matching ignores case, so "draft" reads
			// as a member named Draft.
			string name = SQLiteValue.ReadText(value);
			return int.TryParse(name, out _) == false && Enum.TryParse<TEnum>(name, true, out var parsed) && Enum.IsDefined(parsed)
				? parsed
				: null;
		}
	}
}
