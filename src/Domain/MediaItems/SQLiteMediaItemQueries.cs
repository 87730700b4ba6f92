/*
 * Reads media_items rows from SQLite into MediaItem objects. Each public query builds a SELECT
 * over the shared column list and passes it, with its parameters, to Query. Query runs the SELECT
 * through database.Read and maps each row with Map. SQLiteMediaOverlayApply reuses SelectColumns,
 * FolderPrefix and Map to read the same rows inside its own write transaction.
 */
using System.Globalization;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;

public sealed class SQLiteMediaItemQueries(SQLiteDatabase database)
    : IMediaItemQueries
{
    /// <summary>
    /// Map reads these columns by position, so id is index 0 and style_stamp_json is index 16.
    /// Reordering or inserting a column here shifts every field Map fills.
    /// </summary>
    internal const string SelectColumns =
        "id, number, relative_path, kind, owner_kind, owner_id, caption, is_used, is_missing, size_bytes, date_modified, date_created, created_by, date_updated, updated_by, take_json, style_stamp_json";

    /// <summary>
    /// The list queries sort case-insensitively by path, so "B.png" and "b2.png" sort together
    /// regardless of case.
    /// </summary>
    private const string
        ByPath = "ORDER BY relative_path COLLATE NOCASE";

    public async Task<MediaItem?> ByID(Guid id,
        CancellationToken token = default)
    {
        const string sql =
            $"SELECT {SelectColumns} FROM media_items WHERE id = @id;";
        // Yields the first mapped row, or null when no row has this id.
        return (await Query(sql, token, ("@id", id))).FirstOrDefault();
    }

    public async Task<MediaItem?> ByRelativePath(string relativePath,
        CancellationToken token = default)
    {
        const string sql =
            $"SELECT {SelectColumns} FROM media_items WHERE relative_path = @relativePath;";
        return (await Query(sql, token, ("@relativePath", relativePath)))
            .FirstOrDefault();
    }

    public Task<IReadOnlyList<MediaItem>> ForOwner(
        string ownerKind,
        Guid ownerID,
        CancellationToken token = default)
    {
        // Returns every row owned by this kind and id, sorted by path, or an empty list when none
        // match.
        const string sql =
            $"SELECT {SelectColumns} FROM media_items WHERE owner_kind = @ownerKind AND owner_id = @ownerID {ByPath};";
        return Query(sql,
            token,
            ("@ownerKind", ownerKind),
            ("@ownerID", ownerID));
    }

    public Task<IReadOnlyList<MediaItem>> UnderFolder(
        string relativeFolder,
        CancellationToken token = default)
    {
        var prefix = FolderPrefix(relativeFolder);
        // A folder with no segments gives an empty prefix, which means the whole store, so every
        // row is returned without a LIKE filter.
        if (prefix.Length == 0)
            return Query($"SELECT {SelectColumns} FROM media_items {ByPath};",
                token);
        const string sql =
            $"SELECT {SelectColumns} FROM media_items WHERE relative_path LIKE @pattern ESCAPE '\\' {ByPath};";
        // The pattern is the escaped prefix followed by %, so it matches any path that starts with
        // the folder prefix at any depth. SQLite's LIKE also ignores ASCII case here.
        return Query(sql, token,
            ("@pattern", SQLiteLikePattern.Escape(prefix) + "%"));
    }

    /// A folder becomes <c>folder/</c> so the media inside it matches by
    /// prefix and a lookalike folder does not.
    internal static string FolderPrefix(string relativeFolder)
    {
        var parts = RelativePath.Segments(relativeFolder);
        // A folder with the segments renders and shots becomes "renders/shots/". Under this
        // prefix, "renders/shots/a.png" matches and "renders/shots2/a.png" does not.
        return parts.Length == 0 ? "" : string.Join('/', parts) + "/";
    }

    internal static MediaItem Map(SqliteDataReader reader) =>
        new()
        {
            _id = SQLiteValue.ReadGuid(reader[0]),
            Number = Convert.ToInt32(reader[1], CultureInfo.InvariantCulture),
            RelativePath = SQLiteValue.ReadText(reader[2]),
            Kind = SQLiteValue.ReadEnum(reader[3], FileKind.Other),
            OwnerKind = SQLiteValue.ReadText(reader[4]),
            OwnerID = SQLiteValue.ReadGuid(reader[5]),
            Caption = SQLiteValue.ReadText(reader[6]),
            IsUsed = SQLiteValue.ReadBool(reader[7]),
            IsMissing = SQLiteValue.ReadBool(reader[8]),
            SizeBytes = reader[9] is DBNull
                ? null
                : Convert.ToInt64(reader[9], CultureInfo.InvariantCulture),
            DateModified = SQLiteValue.ReadNullableDateTimeOffset(reader[10]),
            DateCreated = SQLiteValue.ReadDateTimeOffset(reader[11]),
            CreatedBy = SQLiteValue.ReadText(reader[12]),
            DateUpdated = SQLiteValue.ReadDateTimeOffset(reader[13]),
            UpdatedBy = SQLiteValue.ReadText(reader[14]),
            Take = MediaTakeJSON.Read(reader[15]),
            StyleStamp = StyleStampJSON.Read(reader[16]),
        };

    private Task<IReadOnlyList<MediaItem>> Query(
        string sql,
        CancellationToken token,
        params (string Name, object? Value)[] parameters) =>
        database.Read<IReadOnlyList<MediaItem>>(
            connection =>
            {
                using var command =
                    connection.Command(sql, null, parameters);
                // The list is filled completely inside the Read callback, and the command and
                // reader are disposed before it returns. No open reader outlives the connection.
                using var reader = command.ExecuteReader();
                var items = new List<MediaItem>();
                while (reader.Read())
                    items.Add(Map(reader));

                return items;
            }, token);
}
