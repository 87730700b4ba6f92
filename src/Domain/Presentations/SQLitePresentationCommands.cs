using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations;

/// <summary>
/// Writes presentations to the producer's own table and tells the followers of each save and
/// delete.
/// </summary>
public sealed class SQLitePresentationCommands : IPresentationCommands, IPresentationChanges
{
    /// <summary>
    /// The table the number mints from.
    /// </summary>
    private const string PresentationsTable = "presentations";
    
    private readonly SQLiteDatabase _database;
    
    /// <summary>
    /// Stamped onto every save, created and updated alike.
    /// </summary>
    private readonly TimeProvider _clock;
    
    /// <summary>
    /// Names a follower's failure after the write has committed.
    /// </summary>
    private readonly IErrorLogger _logger;
    
    public SQLitePresentationCommands(SQLiteDatabase database, TimeProvider clock, IErrorLogger logger)
    {
        _database = database;
        _clock = clock;
        _logger = logger;
    }
    
    #region IPresentationChanges
    /// <summary>
    /// Raised once per save, after the write.
    /// </summary>
    public event Action<Presentation>? Saved;
    
    /// <summary>
    /// Raised once per delete, after the write. See <see cref="Saved"/>.
    /// </summary>
    public event Action<Guid>? Deleted;
    #endregion
    
    #region IPresentationCommands
    /// <summary>
    /// Saving a presentation whose row exists updates that row and restores the columns written
    /// once at creation: number, folder name, creation date and creator.<br />
    /// Anything else inserts: a number is minted from the table, a folder name is minted for the
    /// presentation, and a presentation without steps gets the default steps.<br />
    /// Any step without an identity gets one.
    /// </summary>
    /// <returns>The presentation, now carrying its number, folder name and identities.</returns>
    public async Task<Presentation> Save(Presentation presentation, CancellationToken token = default)
    {
        Presentation saved = await _database.Write(
            (connection, transaction) => Write(connection, transaction, presentation), token).
            ConfigureAwait(false);
        
        // This is raised only after the write has completed. A failed write throws out of the
        // await above and raises nothing.
        RaiseEach(Saved, saved, "Saved");
        
        return saved;
    }

    /// <returns>The presentation, carrying its number and identities too.</returns>
    private Presentation Write(SqliteConnection connection, SqliteTransaction transaction,
        Presentation presentation)
    {
        (int Number, string FolderName, DateTimeOffset DateCreated, string CreatedBy)? existing =
            presentation._id == Guid.Empty ? null : ReadWriteOnceColumns(connection, transaction, presentation._id);
        
        // This runs before the write-once columns are restored. On an update, whatever it set on
        // DateCreated or CreatedBy is replaced by the stored values just below.
        AuditStamp.Apply(presentation, existing == null, _clock);
        
        if (existing == null)
        {
            // The number is minted inside this write's transaction. It is set before the folder
            // name, so MintFolderName receives the presentation already carrying its number.
            presentation.Number = NextNumber.For(connection, transaction, PresentationsTable);
            presentation.FolderName = PresentationBins.MintFolderName(presentation);
            
            // Default steps go only to new presentations. An update that saves an empty step list
            // keeps it empty.
            if (presentation.Steps.Count == 0)
            {
                presentation.Steps = VideoProjectSteps.Defaults();
            }
        }
        else
        {
            presentation.Number = existing.Value.Number;
            presentation.FolderName = existing.Value.FolderName;
            presentation.DateCreated = existing.Value.DateCreated;
            presentation.CreatedBy = existing.Value.CreatedBy;
        }
        
        // This runs on inserts and updates alike, so steps added later also get identities before
        // they are serialized.
        foreach (PresentationStep step in presentation.Steps.Where(step => step._id == Guid.Empty))
        {
            step._id = Guid.NewGuid();
        }
        
        using SqliteCommand command = connection.Command(
            """
            INSERT INTO presentations (id, number, prospect, purpose, storyboard_id, status, folder_name, date_created, created_by, date_updated, updated_by, audience, hook, due_date, target_seconds, steps_json, content_root_path)
            VALUES (@id, @number, @prospect, @purpose, @storyboardID, @status, @folderName, @dateCreated, @createdBy, @dateUpdated, @updatedBy, @audience, @hook, @dueDate, @targetSeconds, @stepsJSON, @contentRootPath)
            ON CONFLICT(id) DO UPDATE SET prospect = excluded.prospect, purpose = excluded.purpose, storyboard_id = excluded.storyboard_id, status = excluded.status,
                audience = excluded.audience, hook = excluded.hook, due_date = excluded.due_date, target_seconds = excluded.target_seconds, steps_json = excluded.steps_json, content_root_path = excluded.content_root_path, date_updated = excluded.date_updated, updated_by = excluded.updated_by;
            """, transaction,
            ("@id", presentation._id),
            ("@number", presentation.Number),
            ("@prospect", presentation.Prospect),
            ("@purpose", presentation.Purpose),
            ("@storyboardID", presentation.StoryboardID),
            ("@status", presentation.Status),
            ("@folderName", presentation.FolderName),
            ("@dateCreated", presentation.DateCreated),
            ("@createdBy", presentation.CreatedBy),
            ("@dateUpdated", presentation.DateUpdated),
            ("@updatedBy", presentation.UpdatedBy),
            ("@audience", presentation.Audience),
            ("@hook", presentation.Hook),
            ("@dueDate", presentation.DueDate),
            ("@targetSeconds", presentation.TargetSeconds),
            ("@stepsJSON", ContentJSON.Serialize(presentation.Steps)),
            ("@contentRootPath", presentation.ContentRootPath));
        
        // The ON CONFLICT branch leaves number, folder_name, date_created and created_by out of
        // its SET list. The database keeps the write-once columns even if the values restored
        // above were different.
        command.ExecuteNonQuery();
        
        return presentation;
    }
    
    /// <summary>
    /// Deletes the row outright. Deleting an id that matches nothing deletes nothing.
    /// </summary>
    public async Task Delete(Guid id, CancellationToken token = default)
    {
        await _database.Write(
            (connection, transaction) =>
            {
                using SqliteCommand command = connection.Command(
                    "DELETE FROM presentations WHERE id = @id;", transaction, ("@id", id));
                
                command.ExecuteNonQuery();
            }, token).ConfigureAwait(false);
        
        // Raised even when no row matched the id.
        RaiseEach(Deleted, id, "Deleted");
    }
    #endregion
    
    #region events
    /// <summary>
    /// Calls each follower of a multicast event and logs its failure, so one follower's error
    /// neither stops the others nor reads as a lost write.
    /// </summary>
    private void RaiseEach<TArgument>(Action<TArgument>? handlers, TArgument argument, string eventName)
    {
        if (handlers == null)
        {
            return;
        }
        
        // Each handler is called on its own. A plain multicast invoke would stop at the first
        // handler that throws and skip the rest.
        foreach (Action<TArgument> handler in handlers.GetInvocationList().Cast<Action<TArgument>>())
        {
            try
            {
                handler(argument);
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so Save and Delete still complete after
                // a follower fails.
                _logger.AddToErrorLog(ex,
                    $"A follower of the presentation {eventName} event failed after the write had committed.");
            }
        }
    }
    #endregion
    
    #region helpers
    /// <summary>
    /// The columns of the row being updated that are written once at creation - null when there
    /// is no such row.
    /// </summary>
    private static (int Number, string FolderName, DateTimeOffset DateCreated, string CreatedBy)? ReadWriteOnceColumns(
        SqliteConnection connection, SqliteTransaction transaction, Guid id)
    {
        using SqliteCommand command = connection.Command(
            "SELECT number, folder_name, date_created, created_by FROM presentations WHERE id = @id;",
            transaction, ("@id", id));
        
        using SqliteDataReader reader = command.ExecuteReader();
        // SQLite returns integers as 64-bit values, so the number is converted down to int.
        return reader.Read()
            ? (Convert.ToInt32(reader[0]), SQLiteValue.ReadText(reader[1]),
                SQLiteValue.ReadDateTimeOffset(reader[2]), SQLiteValue.ReadText(reader[3]))
            : null;
    }
    #endregion
}
