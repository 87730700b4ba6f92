using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>Reading and writing the domain entities as the project files store them. A file that cannot be read whole is
/// read field by field instead of being refused.</summary>
internal static class ProjectFolderJson
{
	/// <summary>The name of an entity's id, written first in every record.</summary>
	private const string IDName = "_id";

	/// <summary>The order of a storyboard's cards, which is the file's to keep and none of the entity's to carry.</summary>
	private const string CardOrderName = "cardOrder";

	/// <summary>A card with no quality settles on Full.</summary>
	private const string ClipQualityName = "clipQuality";

	/// <summary>Dropbox's one platform-dependent field: the write turns the computer's folder into the placeholder the other
	/// computers expand on their side (<see cref="DropboxRoots.ToStored"/>), and the read expands that placeholder into this
	/// computer's folder (<see cref="DropboxRoots.ToLocal"/>).</summary>
	private const string ContentRootPathName = "contentRootPath";

	/// <summary>One serializer for everything the project-folder back end writes, so no two parents spell a name differently: camelCase, two
	/// spaces, a line feed, and the characters written through unescaped.</summary>
	private static readonly JsonSerializerOptions Options = Build();

	/// <summary>The presentation file's text, ready to write.</summary>
	public static string PresentationText ( Presentation presentation , DropboxRoots dropbox )
	{
		var node = ToObject(presentation);
		// Only a string value is turned into the placeholder; a missing or non-string field is
		// written as it is.
		if (node[ContentRootPathName] is JsonValue value && value.TryGetValue<string>(out var path))
			node[ContentRootPathName] = dropbox.ToStored(path);
		return Text(node);
	}

	/// <summary>Reads the presentation file's text, where a field that does not read is noted in the
	/// <paramref name="notes"/> handed over instead of refusing the whole file.</summary>
	public static Presentation ReadPresentation ( string text , DropboxRoots dropbox , List<JsonNote>? notes = null )
	{
		var node = Parse(text);
		// The placeholder is expanded on the node, so the entity only ever holds this computer's
		// folder.
		if (node[ContentRootPathName] is JsonValue value && value.TryGetValue<string>(out var stored))
			node[ContentRootPathName] = dropbox.ToLocal(stored);
		return LenientJson.Deserialize<Presentation>(node, Options, notes, "The presentation file is empty.");
	}

	/// <summary>The storyboard file's text, with the cards as their own ids in order, which is what the entity does not keep.</summary>
	public static string StoryboardText ( Storyboard storyboard , IEnumerable<Guid> cardOrder )
	{
		var node = ToObject(storyboard);
		// Added after the entity's properties, so the card order is always the file's last key.
		node[CardOrderName] = new JsonArray(cardOrder.Select(id => JsonValue.Create(id)).ToArray());
		return Text(node);
	}

	/// <summary>
	/// A storyboard's values and the order of its cards, each card id taken once.
	/// </summary>
	public static (Storyboard Storyboard, IReadOnlyList<Guid> CardOrder) ReadStoryboard ( string text , List<JsonNote>? notes = null )
	{
		var node = Parse(text);
		var order = new List<Guid>();
		// Entries that are not GUIDs are skipped and a repeated id keeps its first place: [a, b,
		// a, "x"] reads as [a, b].
		if (node[CardOrderName] is JsonArray cards)
			foreach (var item in cards)
				if (item is JsonValue value && value.TryGetValue<Guid>(out var cardID) && !order.Contains(cardID))
					order.Add(cardID);

		// Removed so the storyboard's deserialization sees only its own fields.
		node.Remove(CardOrderName);

		return (LenientJson.Deserialize<Storyboard>(node, Options, notes, "The storyboard file is empty."), order);
	}

	/// <summary>One card's file text, ready to write.</summary>
	public static string CardText ( Keyframe card ) => Text(ToObject(card));

	/// <summary>Reads one card's file text, a card with no quality settling on Full.</summary>
	public static Keyframe ReadCard ( string text , List<JsonNote>? notes = null )
	{
		// The default goes on the node before deserializing, so the entity never sees a missing
		// quality.
		return LenientJson.Deserialize<Keyframe>(ParseCard(text), Options, notes, "The card file is empty.");
	}

	/// <summary>
	/// Reads a card's file text as a read-only card, without notes.
	/// </summary>
	public static Keyframe ReadHandedOutCard ( string text ) => LenientJson.Deserialize<ReadKeyframe>(ParseCard(text), Options, null, "The card file is empty.");

	/// <summary>One media item's entry, ready to write.</summary>
	public static string MediaText ( MediaItem item ) => Text(ToObject(item));

	/// <summary>Reads one media item's entry, leniently.</summary>
	public static MediaItem ReadMedia(string text, List<JsonNote>? notes = null) =>LenientJson.Deserialize<MediaItem>(Parse(text), Options, notes, "The media file is empty.");

	/// <summary>The same record with this id written first in place of any it had.</summary>
	public static string WithID ( string text , Guid id )
	{
		var node = Parse(text);
		var result = new JsonObject { [IDName] = id.ToString("D") };
		// The match ignores case, so "_ID" or "_Id" are dropped as well and the record holds
		// exactly one id.
		foreach (var property in node.ToList().Where(property => !string.Equals(property.Key, IDName, StringComparison.OrdinalIgnoreCase)))
		{
			// A JSON node can have only one parent; it must leave the old object before another
			// takes it.
			node.Remove(property.Key);
			result.Add(property.Key, property.Value);
		}
		return Text(result);
	}

	/// <summary>True when a card's record holds a "title".</summary>
	public static bool HasTitle ( string cardText ) => Parse(cardText)["title"] is not null;

	/// <summary>
	/// The same record with the title supplied.
	/// </summary>
	public static string WithTitle ( string cardText , string title )
	{
		var node = Parse(cardText);
		// Any existing title is overwritten.
		node["title"] = title; 
		return Text(node);
	}

	/// <summary>
	/// The properties the serializer stores for a type, in their order.
	/// </summary>
	public static IReadOnlyList<JsonPropertyInfo> StoredProperties ( Type type ) => Options.GetTypeInfo(type).Properties.ToList();

	/// <summary>The names a file of the <paramref name="type"/> may hold: its stored properties, and
	/// <see cref="CardOrderName"/> for a storyboard.</summary>
	public static IReadOnlyList<string> KnownKeys ( Type type )
	{
		var keys = StoredProperties(type).Select(property => property.Name).ToList();
		// The card order is not a property of the entity, so without this a storyboard file's own
		// key would look unknown.
		if (type == typeof(Storyboard))
			keys.Add(CardOrderName);
		return keys;
	}

	/// <summary>The record exactly as the text holds it.</summary>
	public static JsonObject Node ( string text ) => Parse(text);

	/// <summary>The record's text, ready to write.</summary>
	public static string NodeText ( JsonObject node ) => Text(node);

	// MARK: storyboard

	/// <summary>The entity as values only, id property first.</summary>
	public static JsonObject StoryboardRecord ( Storyboard storyboard ) => ToObject(storyboard);

	/// <summary>The storyboard file's record without its card order.</summary>
	public static JsonObject StoryboardRecord ( string text )
	{
		var node = Parse(text);
		node.Remove(CardOrderName);
		return node;
	}

	/// <summary>The record's text with the card order supplied.</summary>
	public static string StoryboardText ( JsonObject record , IEnumerable<Guid> cardOrder )
	{
		// The clone leaves the caller's record unchanged and free of a new parent.
		var node = (JsonObject)record.DeepClone();
		node[CardOrderName] = new JsonArray(cardOrder.Select(id => JsonValue.Create(id)).ToArray());
		return Text(node);
	}

	// MARK: text

	/// <summary>The entity's values, the "_id" property first.</summary>
	private static JsonObject ToObject<T>(T value)
	{
		var node = (JsonObject)JsonSerializer.SerializeToNode(value, Options)!;
		var ordered = new JsonObject();
		// The id goes first whatever order the serializer produced; a type without "_id" keeps its
		// order.
		if (node.Remove(IDName, out var id))
			ordered.Add(IDName, id);
		foreach (var property in node.ToList())
		{
			node.Remove(property.Key);
			ordered.Add(property.Key, property.Value);
		}
		return ordered;
	}

	/// <summary>The record's text, ending in a line feed.</summary>
	private static string Text(JsonObject node) => node.ToJsonString(Options) + "\n";

	/// <summary>A card's record, with Full as its quality when it has none.</summary>
	private static JsonObject ParseCard(string text)
	{
		var node = Parse(text);
		// The indexer gives null for a missing key and for JSON null alike, so both settle on
		// Full.
		if (node[ClipQualityName] is null)
			node[ClipQualityName] = "Full";
		return node;
	}

	/// <summary>The text as a JSON object; anything else is refused.</summary>
	private static JsonObject Parse(string text) => JsonNode.Parse(text) as JsonObject ?? throw new JsonException("The file does not hold a JSON object.");

	/// <summary>
	/// The serializer: camelCase names read case-insensitively, two-space indentation, line feeds, unescaped characters,
	/// enums as their names, and without the properties the files do not store.
	/// </summary>
	private static JsonSerializerOptions Build ()
	{
		var resolver = new DefaultJsonTypeInfoResolver();
		resolver.Modifiers.Add(RemoveUnstoredProperties);
		return
			new JsonSerializerOptions
				{
					TypeInfoResolver = resolver,
					PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
					PropertyNameCaseInsensitive = true,
					WriteIndented = true,
					IndentSize = 2,
					NewLine = "\n",
					Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
					Converters = { new JsonStringEnumConverter() }
				};
	}

	/// <summary>Puts the id first and drops the properties that belong to the store rather than to the files.</summary>
	private static void RemoveUnstoredProperties(JsonTypeInfo typeInfo)
	{
		// Only object contracts have properties to order or drop.
		if (typeInfo.Kind != JsonTypeInfoKind.Object)
			return;
		// Walking backward keeps RemoveAt from shifting the properties still to be visited.
		for (var index = typeInfo.Properties.Count - 1; index >= 0; index--)
		{
			var name = typeInfo.Properties[index].Name;
			if (name == IDName)
				typeInfo.Properties[index].Order = -1;
			// && binds tighter than ||, so each type pairs with its own names, while friendlyID is
			// dropped from every type. Keyframe covers any type derived from it, and names are the
			// camelCase JSON names, compared ignoring case.
			if (name.Equals("friendlyID", StringComparison.OrdinalIgnoreCase)
				|| typeof(Keyframe).IsAssignableFrom(typeInfo.Type)
				&& (name.Equals("sequence", StringComparison.OrdinalIgnoreCase) || name.Equals("storyboardID", StringComparison.OrdinalIgnoreCase))
				|| typeInfo.Type == typeof(Storyboard) && name.Equals("keyframes", StringComparison.OrdinalIgnoreCase)
				|| typeInfo.Type == typeof(MediaItem)
				&& (name.Equals("isMissing", StringComparison.OrdinalIgnoreCase) || name.Equals("sizeBytes", StringComparison.OrdinalIgnoreCase)
					|| name.Equals("dateModified", StringComparison.OrdinalIgnoreCase)))
			{
				typeInfo.Properties.RemoveAt(index);
			}
		}
	}
}
