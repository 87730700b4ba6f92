using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The one JSON document shape a media take is persisted in, across every media-item row.
/// </summary>
/// <remarks>
/// An absent, empty, or unreadable document reads back as no take rather than failing the read.
/// </remarks>
internal static class MediaTakeJSON
{
    /// <summary>The document string for a take, or <c>null</c> when the item adopts none.</summary>
    public static string? Write(MediaTake? take)
    {
        // A null take writes a null cell rather than the JSON text "null".
        return take is null ? null : ContentJSON.Serialize(take);
    }

    /// <summary>The take the document carries, or <c>null</c> for an absent, empty, or unreadable document.</summary>
    public static MediaTake? Read(object? json)
    {
        string? document = json as string;

        // A whitespace-only document passes this check. It then throws JsonException below and
        // also reads as null.
        if (document is null || document.Length == 0)
        {
            return null;
        }

        try
        {
            // The JSON literal null deserializes to null, the same as no take.
            return JsonSerializer.Deserialize<MediaTake>(document, ContentJSON.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
