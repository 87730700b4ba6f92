using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;

public sealed class SQLiteMediaOverlayApply(
    SQLiteDatabase database,
    SQLiteMediaItemCommands commands)
    : IMediaOverlayApply
{
    /// <summary>
    /// Reconciles the rows under a folder with the files found there. Returns how many rows were
    /// inserted or rewritten; rows already in line are not counted.
    /// </summary>
    public Task<int> Apply(
        string folder,
        string ownerKind,
        Guid ownerID,
        IReadOnlyList<FileEntry> files,
        CancellationToken token = default)
    {
        // New and adopted rows take this owner kind, so it cannot be blank.
        if (string.IsNullOrWhiteSpace(ownerKind))
            throw new ArgumentException("Name the owner kind.",
                nameof(ownerKind));
        ArgumentNullException.ThrowIfNull(files);
        var boundary = FileKeys.RequirePlainRelativePath(folder, nameof(folder));
        // The root would give an empty prefix and the pattern "%". Every row in the table would
        // then be in scope, and any file missing from the list would be marked missing.
        if (boundary.Length == 0)
            throw new ArgumentException(
                "An owner's bin is a folder below the store root, never the root itself.",
                nameof(folder));
        var prefix = SQLiteMediaItemQueries.FolderPrefix(boundary);

        // Paths are spelled plainly already, so the scan and the walk key
        // identically without canonicalizing twice.
        var inStore = new Dictionary<string, FileEntry>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var path = FileKeys.RequirePlainRelativePath(file.RelativePath,
                nameof(files));
            // A file outside the folder would be inserted but never found by the prefix select, so
            // it is refused.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    $"The file {path} is not below the folder {boundary}.",
                    nameof(files));
            // A second entry whose path differs only in case replaces the first. The entry keeps
            // the plainly spelled path.
            inStore[path] = file with { RelativePath = path };
        }

        // The select and every save share one write transaction, so the rows read are the rows
        // changed.
        return database.Write((connection, transaction) =>
        {
            // Every row under the prefix, whatever its owner: a bin the walk
            // no longer covers is missing too, not merely empty.
            var rows = new List<MediaItem>();
            using (var command = connection.Command(
                       $"SELECT {SQLiteMediaItemQueries.SelectColumns} FROM media_items WHERE relative_path LIKE @pattern ESCAPE '\\';",
                       transaction,
                       ("@pattern", SQLiteLikePattern.Escape(prefix) + "%")))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(SQLiteMediaItemQueries.Map(reader));

            // The index scan indexes media but has no owner to say, so a file
            // it saw first comes out unowned. The walk knows the tree, so it
            // claims that file rather than leaving the picker an image with
            // no bin to put it in.
            var changed = 0;
            // Case-insensitive, like inStore, so a case-only difference is one file, not an
            // insert.
            var rowPaths = new HashSet<string>(
                rows.Select(row => row.RelativePath),
                StringComparer.OrdinalIgnoreCase);
            // Inserts happen before the row loop. New rows are not in rows, so they are counted
            // once and not revisited.
            foreach (var file in inStore.Values.Where(
                         file => !rowPaths.Contains(file.RelativePath)))
            {
                commands.SaveIn(connection, transaction, new MediaItem
                {
                    RelativePath = file.RelativePath,
                    Kind = FileKindByExtension.Of(file.RelativePath),
                    OwnerKind = ownerKind,
                    OwnerID = ownerID,
                    SizeBytes = file.SizeBytes,
                    DateModified = file.DateModified,
                });
                changed++;
            }

            foreach (var row in rows)
            {
                // A row with no owner kind or an empty owner id is claimed by this owner.
                var adopt = string.IsNullOrEmpty(row.OwnerKind) ||
                            row.OwnerID == Guid.Empty;
                if (adopt)
                {
                    row.OwnerKind = ownerKind;
                    row.OwnerID = ownerID;
                }

                if (inStore.TryGetValue(row.RelativePath, out var file))
                {
                    // Rows store a plainly spelled path, so the byte map's
                    // relative path is exactly the row path and this lookup
                    // is a direct key match: an alias file or a legacy
                    // dot-segment spelling spells another key and is missing.
                    var kind = FileKindByExtension.Of(row.RelativePath);
                    // A row marked missing that a file backs again is changed:
                    // its stat survives, so comparing stats alone would report
                    // no change.
                    if (!adopt && !row.IsMissing && row.SizeBytes == file.SizeBytes &&
                        row.DateModified == file.DateModified && row.Kind == kind)
                        continue;
                    // A row that was missing and is backed again is cleared here.
                    row.IsMissing = false;
                    row.Kind = kind;
                    row.SizeBytes = file.SizeBytes;
                    row.DateModified = file.DateModified;
                }
                else
                {
                    // A foreign row already marked missing is left as it is.
                    if (!adopt && row.IsMissing)
                        continue;
                    // A file gone from disk marks its row missing but keeps the row and its last
                    // stat.
                    row.IsMissing = true;
                }

                // An adopted row is saved whole so its new owner is written
                // too.
                if (adopt)
                    commands.SaveIn(connection, transaction, row);
                else
                    commands.SetFileStateIn(connection, transaction, row._id, row.Kind,
                        row.SizeBytes, row.DateModified, row.IsMissing);
                changed++;
            }

            return changed;
        }, token);
    }
}
