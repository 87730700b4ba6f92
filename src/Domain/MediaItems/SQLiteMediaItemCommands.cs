/*
 * Stores media items as rows of the SQLite table media_items and rewrites them through several
 * narrow command interfaces. Each public method hands a lambda to the database's Write, which
 * supplies the connection and transaction, so each public call is a single unit. The internal
 * SaveIn and SetFileStateIn take a caller's connection and transaction, so other code in the
 * assembly can join them to a wider transaction. Every write stamps date_updated and updated_by
 * from a throwaway MediaItem passed through AuditStamp.Apply. MoveReferences is the widest call:
 * it also rewrites the storyboards and keyframes tables wherever the old id appears.
 */
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;

/// <summary>
/// The SQLite implementation of <see cref="IMediaItemCommands"/>: one media item is one row in <c>media_items</c>, keyed by its
/// <c>Id</c>, and <see cref="Save(MediaItem, CancellationToken)"/> is an upsert with that key.
/// Each call is one transaction.
/// </summary>
public sealed class SQLiteMediaItemCommands : IMediaItemCommands, IMediaItemFileStateCommands, IMediaTakeCommands, IMediaStyleStampCommands
{

  /// <summary>
  /// Runs each public command's work through Write, which passes in the connection and transaction
  /// that all statements of that call share.
  /// </summary>
  private readonly SQLiteDatabase _database;
  private readonly TimeProvider _clock;

  // The command holds the clock and stamps the audit columns of each row it writes.
  public SQLiteMediaItemCommands(SQLiteDatabase database, TimeProvider clock)
  {
    _database = database;
    _clock = clock;
  }

  /// <inheritdoc/>
  public Task<MediaItem> Save(MediaItem item, CancellationToken token = default)
    => _database.Write((connection, transaction) => SaveIn(connection, transaction, item), token);

  /// <summary>
  /// The item must name a file. The number and creation columns come from the stored row when one
  /// exists, so a caller can never change them through a save.
  /// </summary>
  internal MediaItem SaveIn(SqliteConnection connection, SqliteTransaction transaction, MediaItem item)
  {
    if (string.IsNullOrWhiteSpace(item.RelativePath))
      throw new ArgumentException("A media item needs the path of its file.", nameof(item));

    // Backslashes become forward slashes, so "clips\a.mp4" is stored as "clips/a.mp4" and compares
    // equal to the same path written with forward slashes.
    item.RelativePath = item.RelativePath.Replace('\\', '/');
    // An empty id skips the read and is treated as new. A non-empty id with no stored row also
    // takes the new path, and its row is inserted under that id.
    var existing = item._id == Guid.Empty ? null : ReadWriteOnceColumns(connection, transaction, item._id);

    // Apply runs before the branch, so both the insert and the update carry the fresh date_updated
    // and updated_by values.
    AuditStamp.Apply(item, isNew: existing is null, _clock);
    if (existing is null)
      item.Number = NextNumber.For(connection, transaction, "media_items");
    else
    {
      // These three values are restored from the stored row. The conflict clause below also leaves
      // number, date_created and created_by out of its SET list, so the row keeps them as well.
      item.Number = existing.Value.Number;
      item.DateCreated = existing.Value.DateCreated;
      item.CreatedBy = existing.Value.CreatedBy;
    }

    // This is an upsert on id. The insert supplies every column, while the update branch rewrites
    // all columns except the three write-once ones.
    using var command = connection.Command(
      "INSERT INTO media_items (id, number, relative_path, kind, owner_kind, owner_id, caption, is_used, is_missing, size_bytes, date_modified, date_created, created_by, date_updated, updated_by, take_json, style_stamp_json)\n" +
      "            VALUES (@id, @number, @relativePath, @kind, @ownerKind, @ownerID, @caption, @isUsed, @isMissing, @sizeBytes, @dateModified, @dateCreated, @createdBy, @dateUpdated, @updatedBy, @takeJSON, @styleStampJSON)\n" +
      "            ON CONFLICT(id) DO UPDATE SET relative_path = excluded.relative_path, kind = excluded.kind, owner_kind = excluded.owner_kind, owner_id = excluded.owner_id, caption = excluded.caption,\n" +
      "                is_used = excluded.is_used, is_missing = excluded.is_missing, size_bytes = excluded.size_bytes, date_modified = excluded.date_modified, take_json = excluded.take_json, style_stamp_json = excluded.style_stamp_json,\n" +
      "                date_updated = excluded.date_updated, updated_by = excluded.updated_by;", transaction,
      ("@id", item._id), ("@number", item.Number), ("@relativePath", item.RelativePath), ("@kind", item.Kind), ("@ownerKind", item.OwnerKind), ("@ownerID", item.OwnerID), ("@caption", item.Caption),
      ("@isUsed", item.IsUsed), ("@isMissing", item.IsMissing), ("@sizeBytes", item.SizeBytes), ("@dateModified", item.DateModified),
      ("@dateCreated", item.DateCreated), ("@createdBy", item.CreatedBy), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy),
      ("@takeJSON", MediaTakeJSON.Write(item.Take)), ("@styleStampJSON", StyleStampJSON.Write(item.StyleStamp)));
    // The same item object is returned after it has been changed in place: its path is normalised,
    // its number is set, and its audit fields are stamped.
    command.ExecuteNonQuery();
    return item;
  }

  /// <inheritdoc/>
  public Task Delete(Guid id, CancellationToken token = default)
    => _database.Write((connection, transaction) =>
    {
      // No affected-row check is made here, so deleting an id that does not exist completes
      // without error.
      using var command = connection.Command("DELETE FROM media_items WHERE id = @id;", transaction, ("@id", id));
      command.ExecuteNonQuery();
    }, token);

  /// <inheritdoc/>
  public Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default)
    => _database.Write((connection, transaction) =>
    {
      // This MediaItem exists only to receive the audit values from Apply. No other field of it
      // reaches the database.
      var item = AuditStamp.Apply(new MediaItem { _id = mediaID }, isNew: false, _clock);
      using var command = connection.Command(
        "UPDATE media_items SET is_used = @isUsed, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
        ("@isUsed", isUsed), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy), ("@id", mediaID));
      // Zero affected rows means no row has this id. The method then throws, and the Write call's
      // work ends in the exception.
      if (command.ExecuteNonQuery() == 0)
        throw new InvalidOperationException($"No media item with id {mediaID} exists.");
    }, token);

  /// <inheritdoc/>
  public Task SetCaption(Guid mediaID, string caption, CancellationToken token = default)
    => _database.Write((connection, transaction) =>
    {
      var item = AuditStamp.Apply(new MediaItem { _id = mediaID }, isNew: false, _clock);
      using var command = connection.Command(
        "UPDATE media_items SET caption = @caption, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
        ("@caption", caption ?? ""), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy), ("@id", mediaID));
      if (command.ExecuteNonQuery() == 0)
        throw new InvalidOperationException($"No media item with id {mediaID} exists.");
    }, token);

  /// <inheritdoc/>
  public Task SetFileState(Guid mediaID, FileKind kind, long? sizeBytes, DateTimeOffset? dateModified, bool isMissing, CancellationToken token = default)
    => _database.Write((connection, transaction) => SetFileStateIn(connection, transaction, mediaID, kind, sizeBytes, dateModified, isMissing), token);

  /// <summary>
  /// Kind, size, modified date and missing flag are replaced together. A null size or date is bound
  /// as a null parameter rather than skipped.
  /// </summary>
  internal void SetFileStateIn(SqliteConnection connection, SqliteTransaction transaction, Guid mediaID, FileKind kind, long? sizeBytes, DateTimeOffset? dateModified, bool isMissing)
  {
    var stamp = AuditStamp.Apply(new MediaItem { _id = mediaID }, isNew: false, _clock);
    using var command = connection.Command(
      "UPDATE media_items SET kind = @kind, size_bytes = @sizeBytes, date_modified = @dateModified, is_missing = @isMissing, date_updated = @dateUpdated, updated_by = @updatedBy\n" +
      "            WHERE id = @id;", transaction,
      ("@kind", kind), ("@sizeBytes", sizeBytes), ("@dateModified", dateModified), ("@isMissing", isMissing), ("@dateUpdated", stamp.DateUpdated), ("@updatedBy", stamp.UpdatedBy), ("@id", mediaID));
    if (command.ExecuteNonQuery() == 0)
      throw new InvalidOperationException($"No media item with id {mediaID} exists.");
  }

  /// <inheritdoc/>
  public Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default)
    => _database.Write((connection, transaction) => WriteTake(connection, transaction, mediaID, take), token);

  /// <inheritdoc/>
  public Task SetTakeNote(Guid mediaID, string? whatWasWrong, CancellationToken token = default)
    => _database.Write((connection, transaction) =>
    {
      // The read and the rewrite below use the same transaction, so the new take is built from the
      // value this call just read.
      using var read = connection.Command("SELECT take_json FROM media_items WHERE id = @id;", transaction, ("@id", mediaID));
      // ExecuteScalar returns null only when no row matches. A matching row whose take_json is
      // NULL yields DBNull instead, so that case passes the next check and is left to Read.
      var json = read.ExecuteScalar();
      if (json is null)
        throw new InvalidOperationException($"No media item with id {mediaID} exists.");
      // Read returning null means the row holds no take, and a note cannot be added to a take that
      // does not exist.
      var take = MediaTakeJSON.Read(json) ?? throw new InvalidOperationException($"The media item {mediaID} is not a take.");
      // The with expression copies every other field of the stored take and changes only the note.
      // A null note becomes an empty string.
      WriteTake(connection, transaction, mediaID, take with { WhatWasWrong = whatWasWrong ?? "" });
    }, token);

  /// <inheritdoc/>
  public Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default)
    => _database.Write((connection, transaction) => WriteStyleStamp(connection, transaction, mediaID, stamp), token);

  /// <inheritdoc/>
  public Task SetMadeWith(Guid mediaID, string? madeWith, CancellationToken token = default)
    => _database.Write((connection, transaction) =>
    {
      // The current stamp is read inside this transaction so that WithMadeWith works from the
      // stored value.
      using var read = connection.Command("SELECT style_stamp_json FROM media_items WHERE id = @id;", transaction, ("@id", mediaID));
      var json = read.ExecuteScalar();
      if (json is null)
        throw new InvalidOperationException($"No media item with id {mediaID} exists.");
      // The model owns the rule (a blank or placeholder stamps nothing, anywhere): the row keeps a false stamp as no stamp at all.
      WriteStyleStamp(connection, transaction, mediaID, StyleStamps.WithMadeWith(StyleStampJSON.Read(json), madeWith));
    }, token);

  private void WriteStyleStamp(SqliteConnection connection, SqliteTransaction transaction, Guid mediaID, StyleStamp? stamp)
  {
    // This method is shared by SetStyleStamp and SetMadeWith, so both produce the same audit stamp
    // and the same error for an unknown id.
    var item = AuditStamp.Apply(new MediaItem { _id = mediaID }, isNew: false, _clock);
    using var command = connection.Command(
      "UPDATE media_items SET style_stamp_json = @styleStampJSON, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
      ("@styleStampJSON", StyleStampJSON.Write(stamp)), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy), ("@id", mediaID));
    if (command.ExecuteNonQuery() == 0)
      throw new InvalidOperationException($"No media item with id {mediaID} exists.");
  }

  private void WriteTake(SqliteConnection connection, SqliteTransaction transaction, Guid mediaID, MediaTake? take)
  {
    // This method is shared by SetTake and SetTakeNote. It replaces the whole take_json column
    // with the serialised take.
    var item = AuditStamp.Apply(new MediaItem { _id = mediaID }, isNew: false, _clock);
    using var command = connection.Command(
      "UPDATE media_items SET take_json = @takeJSON, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
      ("@takeJSON", MediaTakeJSON.Write(take)), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy), ("@id", mediaID));
    if (command.ExecuteNonQuery() == 0)
      throw new InvalidOperationException($"No media item with id {mediaID} exists.");
  }

  /// <inheritdoc/>
  public Task<int> Rebase(string oldFolder, string newFolder, CancellationToken token = default)
  {
    // Both folders go through FolderPrefix before use, so the old prefix's length below is the
    // number of characters stripped from each matching path.
    var oldPrefix = SQLiteMediaItemQueries.FolderPrefix(oldFolder);
    var newPrefix = SQLiteMediaItemQueries.FolderPrefix(newFolder);
    // An empty old prefix would turn the pattern into "%", which matches every row. A blank old
    // folder is therefore rejected, while an empty new prefix is allowed.
    if (oldPrefix.Length == 0)
      throw new ArgumentException("Choose the folder whose files were moved.", nameof(oldFolder));

    return _database.Write((connection, transaction) =>
    {
      // A fresh random id is used only to obtain audit values, because this statement updates many
      // rows rather than one.
      var item = AuditStamp.Apply(new MediaItem { _id = Guid.NewGuid() }, isNew: false, _clock);

      // substr in SQLite is 1-based, hence the +1. For example, with prefixes "clips/" and
      // "shots/", "clips/a.mp4" keeps substr(path, 7), which is "a.mp4", and becomes
      // "shots/a.mp4".
      using var command = connection.Command(
        "UPDATE media_items SET relative_path = @newPrefix || substr(relative_path, @oldLength + 1), date_updated = @dateUpdated, updated_by = @updatedBy\n" +
        "                WHERE relative_path LIKE @pattern ESCAPE '\\';", transaction,
        ("@newPrefix", newPrefix), ("@oldLength", oldPrefix.Length), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy),
        ("@pattern", SQLiteLikePattern.Escape(oldPrefix) + "%"));
      // The result is the number of rows whose path changed, which is 0 when nothing lived under
      // the old folder.
      return command.ExecuteNonQuery();
    }, token);
  }

  /// <inheritdoc/>
  public Task<MediaItem> RenameFile(Guid mediaID, string newRelativePath, CancellationToken token = default)
  {
    // The new path is validated before the transaction opens. A null path is treated as an empty
    // string, and an empty path is rejected next.
    var path = FileKeys.RequirePlainRelativePath(newRelativePath ?? "", nameof(newRelativePath));
    if (path.Length == 0)
      throw new ArgumentException("A media item needs the path of its file.", nameof(newRelativePath));

    return _database.Write((connection, transaction) =>
    {
      // An unknown id here throws KeyNotFoundException, whereas the single-column setters throw
      // InvalidOperationException.
      var existing = Find(connection, transaction, mediaID) ?? throw new KeyNotFoundException($"No media item with id {mediaID} exists.");
      MediaItemChangeRules.RequireRenameInsideFolder(existing, path, nameof(newRelativePath));

      // The duplicate check ignores case and excludes the item itself. That lets a rename that
      // only changes letter case, such as "A.mp4" to "a.mp4", go through.
      using (var check = connection.Command(
        "SELECT COUNT(*) FROM media_items WHERE relative_path = @path COLLATE NOCASE AND id <> @id;", transaction,
        ("@path", path), ("@id", mediaID)))
        if (Convert.ToInt32(check.ExecuteScalar()) > 0)
          throw new ArgumentException("A media item for " + path + " already exists.", nameof(newRelativePath));

      var item = AuditStamp.Apply(new MediaItem { _id = mediaID }, isNew: false, _clock);
      using (var command = connection.Command(
        "UPDATE media_items SET relative_path = @path, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
        ("@path", path), ("@dateUpdated", item.DateUpdated), ("@updatedBy", item.UpdatedBy), ("@id", mediaID)))
        command.ExecuteNonQuery();

      // The row is read back after the update so that the returned item reflects the stored path
      // and audit values.
      using var read = connection.Command(
        "SELECT id, number, relative_path, kind, owner_kind, owner_id, caption, is_used, is_missing, size_bytes, date_modified, date_created, created_by, date_updated, updated_by, take_json, style_stamp_json FROM media_items WHERE id = @id;", transaction, ("@id", mediaID));
      using var reader = read.ExecuteReader();
      reader.Read();
      return SQLiteMediaItemQueries.Map(reader);
    }, token);
  }

  /// <inheritdoc/>
  public Task<int> MoveReferences(Guid oldMediaID, Guid newMediaID, CancellationToken token = default)
  {
    // Equal ids are refused before any database work, since moving references onto the same item
    // would leave nothing to move.
    if (oldMediaID == newMediaID)
      throw new ArgumentException("Name two different media items.", nameof(newMediaID));

    return _database.Write((connection, transaction) =>
    {
      // Both items must exist and pass the kind and owner rule before anything is written.
      var oldItem = Find(connection, transaction, oldMediaID) ?? throw new KeyNotFoundException($"No media item with id {oldMediaID} exists.");
      var newItem = Find(connection, transaction, newMediaID) ?? throw new KeyNotFoundException($"No media item with id {newMediaID} exists.");
      MediaItemChangeRules.RequireSameKindAndOwner(oldItem, newItem, nameof(newMediaID));

      var stamp = AuditStamp.Apply(new MediaItem { _id = Guid.NewGuid() }, isNew: false, _clock);
      var moved = 0;

      // MediaCarryOver decides whether the caption and the take pass from the old item to the new
      // one. When it reports nothing to carry, both rows keep their own values.
      var carried = MediaCarryOver.Of(oldItem, newItem);
      if (carried.Any)
      {
        using var copy = connection.Command(
          "UPDATE media_items SET caption = @caption, take_json = @take, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
          ("@caption", carried.CaptionAfter(oldItem, newItem)),
          ("@take", MediaTakeJSON.Write(carried.TakeAfter(oldItem, newItem))),
          ("@dateUpdated", stamp.DateUpdated),
          ("@updatedBy", stamp.UpdatedBy),
          ("@id", newMediaID));
        // The moved count adds up the affected rows of every statement, so one item can be counted
        // more than once. The total is a count of row updates, not of distinct references.
        moved += copy.ExecuteNonQuery();

        // When the take moves rather than being copied, the old item's take_json is set to NULL so
        // that only one item holds it.
        if (carried.MoveTake)
        {
          using var clear = connection.Command(
            "UPDATE media_items SET take_json = NULL, date_updated = @dateUpdated, updated_by = @updatedBy WHERE id = @id;", transaction,
            ("@dateUpdated", stamp.DateUpdated),
            ("@updatedBy", stamp.UpdatedBy),
            ("@id", oldMediaID));
          moved += clear.ExecuteNonQuery();
        }
      }

      // The column lists are fixed here and spliced into SQL by Rewrite. Keyframes pass
      // hasAuditColumns: false because their UPDATE sets no date_updated or updated_by.
      moved += Rewrite(connection, transaction, "storyboards",
        new[] { "base_prompt_json", "character_sheets_json", "locations_json", "scenes_json", "next_step_marks_json", "props_json", "clip_prompts_json" }, oldMediaID, newMediaID, stamp, hasAuditColumns: true);
      moved += Rewrite(connection, transaction, "keyframes",
        new[] { "image_media_item_id", "end_image_media_item_id", "asset_media_item_id", "card_image_media_item_id", "made_from_media_item_id", "picture_baseline" }, oldMediaID, newMediaID, stamp, hasAuditColumns: false);
      // The media_items pass runs after the carry-over, so a take just copied to the new item is
      // also searched for the old id.
      moved += Rewrite(connection, transaction, "media_items", new[] { "take_json", "style_stamp_json" }, oldMediaID, newMediaID, stamp, hasAuditColumns: true);
      return moved;
    }, token);
  }

  /// <summary>
  /// The method returns null when no row has the id, and the callers above turn that into their own
  /// exception.
  /// </summary>
  private static MediaItem? Find(SqliteConnection connection, SqliteTransaction transaction, Guid id)
  {
    using var command = connection.Command(
      "SELECT id, number, relative_path, kind, owner_kind, owner_id, caption, is_used, is_missing, size_bytes, date_modified, date_created, created_by, date_updated, updated_by, take_json, style_stamp_json FROM media_items WHERE id = @id;", transaction, ("@id", id));
    using var reader = command.ExecuteReader();
    return reader.Read() ? SQLiteMediaItemQueries.Map(reader) : null;
  }

  // Every column may hold the id as text, alone or inside a JSON blob, so replace() reaches a reference wherever it stands.
  private static int Rewrite(SqliteConnection connection, SqliteTransaction transaction, string table, string[] columns, Guid oldMediaID, Guid newMediaID, MediaItem stamp, bool hasAuditColumns)
  {
    // For the columns {a, b} this builds "a = replace(a, @old, @new), b = replace(b, @old, @new)".
    var set = string.Join(", ", columns.Select(column => column + " = replace(" + column + ", @old, @new)"));
    // The OR of LIKE tests restricts the update to rows where some listed column contains the old
    // id's hyphenated text. Rows without that id keep their audit stamps untouched.
    var matches = string.Join(" OR ", columns.Select(column => column + " LIKE @like"));
    var audit = hasAuditColumns ? ", date_updated = @dateUpdated, updated_by = @updatedBy" : "";

    using var command = connection.Command(
      $"UPDATE {table} SET {set}{audit} WHERE {matches};", transaction,
      ("@old", oldMediaID), ("@new", newMediaID), ("@like", "%" + oldMediaID.ToString("D") + "%"), ("@dateUpdated", stamp.DateUpdated), ("@updatedBy", stamp.UpdatedBy));
    // The result counts rows, not replacements, so a row holding the id in three columns adds one.
    return command.ExecuteNonQuery();
  }

  // A write-once value every save reads back rather than receives, so what sqlite returns for the int is decided once, here.
  private static (int Number, DateTimeOffset DateCreated, string CreatedBy)? ReadWriteOnceColumns(SqliteConnection connection, SqliteTransaction transaction, Guid id)
  {
    // The method returns null when no row matches. SaveIn reads that null as a new item and
    // assigns it a number with NextNumber.
    using var command = connection.Command("SELECT number, date_created, created_by FROM media_items WHERE id = @id;", transaction, ("@id", id));
    using var reader = command.ExecuteReader();
    if (!reader.Read())
      return null;
    return (Convert.ToInt32(reader[0]), SQLiteValue.ReadDateTimeOffset(reader[1]), SQLiteValue.ReadText(reader[2]));
  }
}
