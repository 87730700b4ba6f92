using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Data.Core;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards
{
    /// <summary>
    /// Sets a title on every keyframe card that has none, once, at startup, derived from the
    /// card's prompt, reasoning, narration and label. Only a missing value (NULL) is filled:
    /// an empty title means the artist chose no title and is left alone, and a card whose
    /// derived title is empty is not written.
    /// </summary>
    public sealed class KeyframeTitleFill
    {
        private readonly SQLiteDatabase _database;
        private readonly IErrorLogger _logger;

        public KeyframeTitleFill(SQLiteDatabase database, IErrorLogger logger)
        {
            _database = database;
            _logger = logger;
        }

        public async Task<int> Run(CancellationToken token = default(CancellationToken))
        {
            try
            {
                // All cards are filled in one write. One failure ends the fill for this start, and
                // the titles still NULL are tried again at the next start.
                return await _database.Write(Fill, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _logger.AddToErrorLog(ex, "The missing card titles could not be filled; they are retried at the next start.");
                return 0;
            }
        }

        private static int Fill(SqliteConnection connection, SqliteTransaction transaction)
        {
            // Updates are collected here and run after the reader is disposed, so no UPDATE
            // executes while the SELECT is still stepping through keyframes.
            var filled = new List<(string id, string title)>();
            using (var command = connection.Command("SELECT id, prompt, why, narration, label FROM keyframes WHERE title IS NULL;", transaction))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var title = Core.Domain.Storyboards.Logic.KeyframeTitles.Derive(
                        SQLiteValue.ReadText(reader[1]),
                        SQLiteValue.ReadText(reader[2]),
                        SQLiteValue.ReadText(reader[3]),
                        SQLiteValue.ReadText(reader[4]));
                    // An empty derived title is not written, so the card stays NULL and its title
                    // is derived again at every start.
                    if (title.Length > 0)
                    {
                        filled.Add((reader.GetString(0), title));
                    }
                }
            }
            foreach (var (id, title) in filled)
            {
                // IS NULL limits the write to cards still without a title, so an empty title
                // chosen by the artist is never replaced.
                using var command = connection.Command("UPDATE keyframes SET title = $title WHERE id = $id AND title IS NULL;", transaction, ("$title", title), ("$id", id));
                command.ExecuteNonQuery();
            }
            // This counts the titles queued, not the rows the UPDATEs reported as changed.
            return filled.Count;
        }
    }
}
