using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The options and the null-safe round trip the storyboard persistence writes its intent
/// columns with.
/// </summary>
/// <remarks>
/// Every intent payload is written as one self-contained text cell: the whole object, no
/// cross-table references or columns, so a card or a panel never carries a dangling identifier
/// when any entity around it is removed.
/// </remarks>
public static class ContentJSON
{
    /// <summary>
    /// The options the payloads are written with: case-insensitive property names (an export
    /// survives a case change in the model), and enumeration members written as their names
    /// rather than their numeric values.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new ()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Serializes a payload to its one self-contained JSON text.</summary>
    /// <typeparam name="T">The payload type.</typeparam>
    /// <param name="value">The payload.</param>
    /// <returns>The JSON text.</returns>
    public static string Serialize<T>(T value)
    {
        // Property names are written as declared, with no naming policy. Case-insensitivity only
        // affects reading; enum names round-trip through the shared converter.
        return JsonSerializer.Serialize(value, Options);
    }

    /// <summary>
    /// Reads a cell back into its payload, falling back where the cell carries nothing: a
    /// missing or empty cell (and JSON <c>null</c>) yields <paramref name="fallback"/> rather
    /// than a null payload.
    /// </summary>
    /// <typeparam name="T">The payload type.</typeparam>
    /// <param name="json">The raw cell value.</param>
    /// <param name="fallback">The value an absent or empty cell deserializes to.</param>
    /// <returns>The payload, or the fallback when the cell carries nothing.</returns>
    public static T Deserialize<T>(object? json, T fallback)
    {
        // A non-string cell, such as a database null, or a whitespace-only string yields the
        // fallback.
        if (json is not string cell || string.IsNullOrWhiteSpace(cell))
        {
            return fallback;
        }

        // Malformed JSON throws JsonException to the caller here; only the JSON literal null
        // yields the fallback.
        return JsonSerializer.Deserialize<T>(cell, Options) ?? fallback;
    }
}
