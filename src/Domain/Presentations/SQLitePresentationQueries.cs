using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations;

/// <summary>
/// Reads presentations out of the producer's own table. Readers only - never a writer.
/// </summary>
public sealed class SQLitePresentationQueries : IPresentationQueries
{
    /// <summary>
    /// Every reading query selects the same columns in the same order. The writer orders the
    /// insert's columns to match, so one glance checks all of them.
    /// </summary>
    private const string SelectColumns = """
                                         id, number, prospect, purpose, storyboard_id, status, folder_name, date_created, created_by, date_updated, updated_by, audience, hook, due_date, target_seconds, steps_json, content_root_path
                                         """;
    
    /// <summary>
    /// <see cref="Presentation.Number"/> descending - newest first.
    /// </summary>
    private const string NewestFirst = "ORDER BY number DESC";
    
    private readonly SQLiteDatabase _database;
    
    /// <summary>
    /// Optional: without one, warnings about unreadable columns go unlogged.
    /// </summary>
    private readonly IErrorLogger? _logger;
    
    public SQLitePresentationQueries(SQLiteDatabase database, IErrorLogger? logger = null)
    {
        _database = database;
        _logger = logger;
    }

    #region queries
    /// <summary>
    /// Matches the presentation's identity.
    /// </summary>
    public async Task<Presentation?> ByID(Guid id, CancellationToken token = default)
    {
        // The id is bound as a parameter. Only this class's constant fragments are spliced into
        // the SQL text.
        return (await Query("WHERE id = @id", token, ("@id", id))).FirstOrDefault();
    }
    
    /// <summary>
    /// Ordered newest first, as the list page keeps shown.
    /// </summary>
    public Task<IReadOnlyList<Presentation>> All(CancellationToken token = default)
    {
        return Query(NewestFirst, token);
    }
    
    /// <summary>
    /// Every presentation whose <see cref="Presentation.Status"/> column is the given one, newest first.
    /// </summary>
    public Task<IReadOnlyList<Presentation>> ByStatus(PresentationStatus status, CancellationToken token = default)
    {
        return Query($"WHERE status = @status {NewestFirst}", token, ("@status", status));
    }
    
    /// <summary>
    /// A folder holds one presentation. Both sides are compared through the database's
    /// <c>vp_fold</c> function.
    /// </summary>
    public async Task<Presentation?> ByFolderName(string folderName, CancellationToken token = default)
    {
        const string fold = SQLiteDatabase.FoldFunctionName;
        // SQLite rejects the query if no function by this name has been registered on the
        // connection.
        return (await Query($"WHERE {fold}(folder_name) = {fold}(@folderName)", token,
            ("@folderName", folderName))).FirstOrDefault();
    }
    #endregion
    
    #region helpers
    /// <summary>
    /// Builds and disposes its own command, binding the caller's parameters, and maps every row.
    /// </summary>
    private Task<IReadOnlyList<Presentation>> Query(string whereAndOrder, CancellationToken token,
        params (string Parameter, object? Value)[] parameters)
    {
        // This read runs with no transaction, as the null argument below shows.
        return _database.Read<IReadOnlyList<Presentation>>(connection =>
        {
            using SqliteCommand command = connection.Command(
                $"SELECT {SelectColumns} FROM presentations {whereAndOrder};", null, parameters);
            
            using SqliteDataReader reader = command.ExecuteReader();

            List<Presentation> presentations = new();

            while (reader.Read())
            {
                presentations.Add(Map(reader));
            }
            
            return presentations;
        }, token);
    }
    
    /// <summary>
    /// Column order follows <see cref="SelectColumns"/>, and every optional column reads through
    /// one of the <see cref="SQLiteValue"/> helpers.
    /// </summary>
    private Presentation Map(SqliteDataReader reader) => new()
    {
        _id = SQLiteValue.ReadGuid(reader[0]),
        Number = Convert.ToInt32(reader[1], CultureInfo.InvariantCulture),
        Prospect = SQLiteValue.ReadText(reader[2]),
        Purpose = SQLiteValue.ReadText(reader[3]),
        StoryboardID = SQLiteValue.ReadNullableGuid(reader[4]),
        Status = SQLiteValue.ReadEnum(reader[5], default(PresentationStatus)),
        FolderName = SQLiteValue.ReadText(reader[6]),
        DateCreated = SQLiteValue.ReadDateTimeOffset(reader[7]),
        CreatedBy = SQLiteValue.ReadText(reader[8]),
        DateUpdated = SQLiteValue.ReadDateTimeOffset(reader[9]),
        UpdatedBy = SQLiteValue.ReadText(reader[10]),
        Audience = SQLiteValue.ReadText(reader[11]),
        Hook = SQLiteValue.ReadText(reader[12]),
        DueDate = ReadDueDate(reader[13], reader[0]),
        TargetSeconds = ReadTargetSeconds(reader[14], reader[0]),
        Steps = ReadSteps(reader[15]),
        ContentRootPath = SQLiteValue.ReadNullableText(reader[16])
    };
    
    /// <summary>
    /// Stored as a <c>yyyy-MM-dd</c> string, read with the invariant culture. An empty column
    /// reads as not set; one that breaks the spelling is warned about and read as not set.
    /// </summary>
    private DateOnly? ReadDueDate(object? value, object? presentationID)
    {
        // Anything that is not a string, including DBNull, reads as not set without a warning.
        string? text = value as string;
        if (text is not { Length: > 0 })
        {
            return null;
        }
        
        // The format is exact, so a value such as 2024-3-5 fails to parse and is warned about.
        return DateOnly.TryParseExact(text, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly dueDate)
            ? dueDate
            : Warn<DateOnly?>($"The due_date column of presentation {presentationID} is not a yyyy-MM-dd date; it was read as not set.");
    }
    
    /// <summary>
    /// A REAL column - or a TEXT one. A value that will not read as a number: warned and read
    /// as not set.
    /// </summary>
    private double? ReadTargetSeconds(object? value, object? presentationID)
    {
        if (value == null || value is DBNull || value is string { Length: 0 })
        {
            return null;
        }
        
        // NaN marks an unreadable value. For example, "90.5" reads as 90.5, "abc" becomes NaN, and
        // an INTEGER 90 arrives as a long and reads as 90.0.
        double seconds = value switch
        {
            string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed : double.NaN,
            _ when value is long or double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            _ => double.NaN
        };
        
        // The finiteness test also turns infinities into a warning, for example the text "1e999",
        // which parses to infinity.
        return double.IsFinite(seconds)
            ? seconds
            : Warn<double?>($"The target_seconds column of presentation {presentationID} is not a number; it was read as not set.");
    }
    
    /// <summary>
    /// The recorded sequence, decoded through the shared serializer settings. Invalid JSON:
    /// warned and read as no steps at all.
    /// </summary>
    private List<PresentationStep> ReadSteps(object? json)
    {
        try
        {
            // Only JsonException is caught. Any other failure from the deserializer still fails
            // the whole query.
            return ContentJSON.Deserialize(json, new List<PresentationStep>());
        }
        catch (JsonException)
        {
            _logger?.AddWarningToErrorLog("The steps_json column of a presentation is not valid JSON; it was read as empty.");
            return new List<PresentationStep>();
        }
    }

    /// <summary>
    /// The one place a read that could not use its column says so and reads as nothing.
    /// </summary>
#pragma warning disable CS8603
    private TResult? Warn<TResult>(string warning)
    {
        _logger?.AddWarningToErrorLog(warning);
        return default;
    }
#pragma warning restore CS8603
    #endregion
}
