using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The single authoritative schema for the Video Producer's SQLite file. Every table and column
/// is declared here and nowhere else, and the DDL the database creates is generated from this
/// one definition.
///
/// Ids are text in the canonical Guid format, timestamps are ISO 8601, booleans are 0/1, enums
/// are stored by name, and nested values stay JSON text rather than being flattened into columns.
/// </summary>
public static class VideoProducerSchema
{
	/// <summary>
	/// Bumped whenever a column is added, so a build reading a database an upgraded build has
	/// written can refuse it.
	/// </summary>
	public const int CurrentSchemaVersion = 1;

	/// <summary>
	/// Keyframe order lives only in sequence, and the (storyboard_id, sequence) index serves
	/// reading one storyboard's frames in that order. The unique indexes sit on NOT NULL DEFAULT ''
	/// columns, so only one row per table may hold an empty bin_folder, folder_name or
	/// relative_path. An index may name only columns declared in this list.
	/// </summary>
	public static readonly IReadOnlyList<TableDefinition> Tables =
	[
		Table(
			"storyboards",
			Columns(
				ID,
				Number,
				Text("title"),
				Text("bin_folder"),
				Json("base_prompt_json", "{}"),
				Json("character_sheets_json", "[]"),
				Json("locations_json", "[]"),
				Json("scenes_json", "[]"),
				Json("clip_prompts_json", "[]"),
				Audit,
				Json("next_step_marks_json", "[]"),
				Json("props_json", "[]")),
			"CREATE UNIQUE INDEX IF NOT EXISTS idx_storyboards_bin_folder ON storyboards(bin_folder);"),

		Table(
			"keyframes",
			Columns(
				ID,
				Parent("storyboard_id", "storyboards"),
				// Position in Keyframes, which is what ordering means. Scene number is *not* a
				// substitute: scenes are numbered, but a scene with two keyframes has two rows
				// with the same number and nothing that says which comes first.
				Count("sequence", 0),
				Count("scene_number", 1),
				Text("prompt"),
				Text("motion"),
				Text("camera_movement"),
				Text("transition"),
				new ColumnDefinition("duration_seconds", "duration_seconds REAL NOT NULL DEFAULT 5"),
				Text("notes"),
				// Null, not "": a frame with no picture must read back as one.
				Optional("image_media_item_id", "TEXT"),
				Text("label"),
				Text("shot_type"),
				Text("angle"),
				Text("source"),
				Text("source_reference"),
				Text("cue_in"),
				Text("cue_out"),
				Text("narration"),
				Text("why"),
				Text("overlay"),
				new ColumnDefinition("status", "status TEXT NOT NULL DEFAULT 'Planned'"),
				Text("story_line"),
				Optional("asset_media_item_id", "TEXT"),
				// The cast metadata travels as JSON text rather than a side table: it is read
				// and written whole, never queried by member, and ordering within it is the
				// meaning, which a join table would have to reinvent as a sequence column.
				Json("characters_json", "[]"),
				Flag("no_one_on_screen"),
				Optional("location_id", "TEXT"),
				Text("making"),
				// Null, not "": an empty card title must stay distinct from "no title was set".
				Optional("title", "TEXT"),
				Text("lighting"),
				Text("mood"),
				Optional("location_view_id", "TEXT"),
				Optional("end_image_media_item_id", "TEXT"),
				Text("video_made_with"),
				Flag("with_audio"),
				Text("clip_quality"),
				Optional("card_image_media_item_id", "TEXT"),
				Optional("made_from_keyframe_id", "TEXT"),
				Optional("made_from_media_item_id", "TEXT"),
				Text("change_from_source"),
				Json("props_json", "[]"),
				Text("captions"),
				Text("transition_in"),
				Optional("picture_baseline", "TEXT"),
				Optional("music_hit_seconds", "REAL"),
				Text("music_hit_note")),
			"CREATE INDEX IF NOT EXISTS idx_keyframes_storyboard_id_sequence ON keyframes(storyboard_id, sequence);"),

		Table(
			"presentations",
			Columns(
				ID,
				Number,
				Text("prospect"),
				Text("purpose"),
				Optional("storyboard_id", "TEXT"),
				Text("status"),
				Text("folder_name"),
				Audit,
				Text("audience"),
				Text("hook"),
				Optional("due_date", "TEXT"),
				Optional("target_seconds", "REAL"),
				Json("steps_json", "[]"),
				Optional("content_root_path", "TEXT")),
			"CREATE UNIQUE INDEX IF NOT EXISTS idx_presentations_folder_name ON presentations(folder_name);",
			"CREATE INDEX IF NOT EXISTS idx_presentations_status ON presentations(status);"),

		Table(
			"media_items",
			Columns(
				ID,
				Number,
				Text("relative_path"),
				Text("kind"),
				Text("owner_kind"),
				Text("owner_id"),
				Text("caption"),
				Flag("is_used"),
				Flag("is_missing"),
				Optional("size_bytes", "INTEGER"),
				Optional("date_modified", "TEXT"),
				Audit,
				// A JSON blob rather than columns; null means no take has been recorded.
				Optional("take_json", "TEXT"),
				// A style stamp is a single self-contained value, and null is "not judged"
				// rather than "judged nothing".
				Optional("style_stamp_json", "TEXT")),
			"CREATE UNIQUE INDEX IF NOT EXISTS idx_media_items_relative_path ON media_items(relative_path);",
			"CREATE INDEX IF NOT EXISTS idx_media_items_owner ON media_items(owner_kind, owner_id);")
	];

	/// <summary>The whole file schema as one statement batch, for inspection and for tools.</summary>
	public static string CreateSQL()
	{
		// The same DDL Initialize runs, but as one text with a blank line between tables and a
		// trailing newline. It has no reconciler step and no version stamp.
		return string.Join("\n\n", Tables.Select(table => table.CreateSQL())) + "\n";
	}

	/// <summary>
	/// The groups are arrays so that Columns can splice them in place. Each access builds a fresh
	/// array.
	/// </summary>
	private static ColumnDefinition[] ID =>
	[
		new("id", "id TEXT PRIMARY KEY")
	];

	private static ColumnDefinition[] Number =>
	[
		Count("number")
	];

	private static ColumnDefinition[] Audit =>
	[
		Text("date_created"),
		Text("created_by"),
		Text("date_updated"),
		Text("updated_by")
	];

	private static TableDefinition Table(string name, IReadOnlyList<ColumnDefinition> columns, params string[] indexes)
	{
		return new TableDefinition(name, columns, indexes);
	}

	private static ColumnDefinition[] Columns(params object[] parts)
	{
		// Each part is either one ColumnDefinition or an array of them; anything else throws
		// InvalidCastException. For example, ID, Text("x") and Audit give 1 + 1 + 4 = 6 columns.
		return parts.SelectMany(part => part as ColumnDefinition[] ?? [(ColumnDefinition)part]).ToArray();
	}

	private static ColumnDefinition Text(string name)
	{
		// NOT NULL with an empty default, which is why ReadText turns a stray NULL into "".
		return new ColumnDefinition(name, $"{name} TEXT NOT NULL DEFAULT ''");
	}

	private static ColumnDefinition Optional(string name, string type = "TEXT")
	{
		// Nullable with no default, so an absent value stays NULL for the nullable readers.
		return new ColumnDefinition(name, $"{name} {type}");
	}

	private static ColumnDefinition Json(string name, string emptyValue)
	{
		// emptyValue is pasted between single quotes as it stands, so it must contain no single
		// quote.
		return new ColumnDefinition(name, $"{name} TEXT NOT NULL DEFAULT '{emptyValue}'");
	}

	private static ColumnDefinition Flag(string name)
	{
		// Stored as 0 or 1, matching ToParameter's bool form and ReadBool.
		return new ColumnDefinition(name, $"{name} INTEGER NOT NULL DEFAULT 0");
	}

	private static ColumnDefinition Count(string name, int defaultValue = 0)
	{
		// An int, so it is written as a bare number, e.g. DEFAULT 1 for scene_number.
		return new ColumnDefinition(name, $"{name} INTEGER NOT NULL DEFAULT {defaultValue}");
	}

	/// <summary>
	/// A foreign key to the table that parents this one; the row is deleted along with its parent.
	/// </summary>
	private static ColumnDefinition Parent(string name, string parentTable)
	{
		// The cascade acts only because Initialize turns on foreign_keys, which SQLite leaves off
		// on each new connection.
		return new ColumnDefinition(name, $"{name} TEXT NOT NULL REFERENCES {parentTable}(id) ON DELETE CASCADE");
	}
}
