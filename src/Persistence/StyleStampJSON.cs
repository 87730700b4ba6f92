using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The one way a <see cref="StyleStamp"/> crosses the persistence boundary. The stamp is a
/// nested value, so it is stored as JSON text rather than grown into columns. A <c>NULL</c>
/// means no stamp; an empty <i>string</i> is corrupt and reads as "no stamp" rather than as a
/// stamp of kind <c>""</c>, and so does text that is not valid JSON.
/// </summary>
internal static class StyleStampJSON
{
	public static string Write(StyleStamp stamp)
	{
		// A null stamp yields a null string, not the JSON text "null", so the optional column can
		// stay NULL.
		return stamp is null ? null : ContentJSON.Serialize(stamp);
	}

	public static StyleStamp Read(object json)
	{
		// A DBNull or any other non-string value also reads as no stamp.
		if (json is not string text || text.Length == 0)
			return null;

		try
		{
			return JsonSerializer.Deserialize<StyleStamp>(text, ContentJSON.Options);
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
