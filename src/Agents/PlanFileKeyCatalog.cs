/*
 * Builds, once and on first use, a description of each record kind kept under `plan/`: for every
 * shape in the Records table it lists the JSON keys that the project-folder serializer stores.
 * Each key carries a type text, a meaning and a flag saying whether the app sets it. Build gives
 * every KeysOf call a map from each shape to its noun, which PlanFileTypeText receives when it
 * writes a key's type. Only the card record gets a sample. The real card serializer renders that
 * sample with fixed GUIDs, and each GUID is then swapped for a placeholder note.
 */
using System.Reflection;
using System.Text.Json.Serialization.Metadata;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.Agents;

/// Every record in the shape of `plan/` with the keys it carries.
public static class PlanFileKeyCatalog
{
    /// <summary>
    /// The key under which a record stores its own id. KeyOf describes it the same way for every
    /// shape, whatever its attributes, and KeysOf sorts it first.
    /// </summary>
    private const string IDName = "_id";

    /// <summary>
    /// Each example GUID is distinct, so CardExample can find each one's quoted text in the
    /// serialized card and replace it with its own note.
    /// </summary>
    private static readonly Guid ExampleCardID =
        Guid.Parse("00000000-0000-0000-0000-000000000001");
    private static readonly Guid ExampleSheetID =
        Guid.Parse("00000000-0000-0000-0000-000000000002");
    private static readonly Guid ExampleOutfitID =
        Guid.Parse("00000000-0000-0000-0000-000000000003");
    private static readonly Guid ExampleLocationID =
        Guid.Parse("00000000-0000-0000-0000-000000000004");
    private static readonly Guid ExampleViewID =
        Guid.Parse("00000000-0000-0000-0000-000000000005");
    private static readonly Guid ExampleMediaID =
        Guid.Parse("00000000-0000-0000-0000-000000000006");
    private static readonly Guid ExampleSourceCardID =
        Guid.Parse("00000000-0000-0000-0000-000000000007");
    private static readonly Guid ExamplePropID =
        Guid.Parse("00000000-0000-0000-0000-000000000008");
    private static readonly Guid ExamplePropStateID =
        Guid.Parse("00000000-0000-0000-0000-000000000009");

    /// <summary>
    /// The order of this table is the order of All and RecordTypes. A Shape listed twice would make
    /// the ToDictionary call in Build throw.
    /// </summary>
    private static readonly (Type Shape, string Noun, string File)[] Records =
    [
        (typeof(Keyframe), "card", "Card file `cards\\<id>.json`"),
        (typeof(Storyboard), "storyboard", "`storyboard.json`"),
        (typeof(CharacterSheet), "character sheet", "Character sheet, in `characterSheets`"),
        (typeof(CharacterVariant), "outfit", "Outfit, in a sheet's `variants`"),
        (typeof(Prop), "prop", "Prop, in `props`"),
        (typeof(PropState), "prop state", "State, in a prop's `states`"),
        (typeof(Location), "location", "Location, in `locations`"),
        (typeof(LocationView), "view", "View, in a location's `views`"),
        (typeof(Scene), "scene", "Scene, in `scenes`"),
        (typeof(BasePrompt), "base prompt", "`basePrompt`"),
        (typeof(NextStepMark), "mark", "Mark, in `nextStepMarks`"),
        (typeof(Presentation), "presentation", "`presentation.json`"),
        (typeof(PresentationStep), "step", "Step, in `steps` of `presentation.json`"),
        (typeof(MediaItem), "media row", "Media row `media\\<id>.json`"),
        (typeof(MediaTake), "take", "Take, in a media row's `take`"),
    ];

    /// <summary>
    /// Lazy&lt;T&gt; built from a factory runs Build at most once, even under concurrent first
    /// reads, so the reflection over serializer metadata is not repeated.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PlanFileRecordKeys>> Built =
        new(Build);

    public static IReadOnlyList<PlanFileRecordKeys> All => Built.Value;

    /// <summary>
    /// Reads the table directly, so it never triggers Build, and it returns a new array on each
    /// call.
    /// </summary>
    public static IReadOnlyList<Type> RecordTypes =>
        [.. Records.Select(record => record.Shape)];

    private static IReadOnlyList<PlanFileRecordKeys> Build()
    {
        // One shape-to-noun map is shared by every KeysOf call, so any record type referenced from
        // another record can be named by its noun.
        var names = Records.ToDictionary(record => record.Shape,
            record => record.Noun);
        // The Keyframe shape gets the rendered card sample, and every other record gets an empty
        // example string.
        return
        [
            .. Records.Select(record => new PlanFileRecordKeys(
                record.File, KeysOf(record.Shape, names),
                record.Shape == typeof(Keyframe) ? CardExample() : "")),
        ];
    }

    private static List<PlanFileKey> KeysOf(Type type,
        IReadOnlyDictionary<Type, string> names)
    {
        // OrderBy on a bool puts false before true, so the `_id` key comes first. Because OrderBy
        // is stable, the remaining keys keep the serializer's order.
        var keys =
            ProjectFolders.ProjectFolderJson.StoredProperties(
                    type)
                .Select(property => KeyOf(property, names))
                .OrderBy(key => key.Name != IDName)
                .ToList();
        // cardOrder is appended after the reflected keys, described as a list of GUIDs and not
        // marked as app-set.
        if (type == typeof(Storyboard))
            keys.Add(new PlanFileKey("cardOrder", "list of GUID",
                "the card ids in shot order", false));
        return keys;
    }

    private static PlanFileKey KeyOf(JsonPropertyInfo property,
        IReadOnlyDictionary<Type, string> names)
    {
        if (property.Name == IDName)
            return new PlanFileKey(IDName, "GUID", "its own id", false);
        // When the attribute provider is not a PropertyInfo, the cast yields null, so the key gets
        // an empty meaning and is not flagged as app-set.
        var info = property.AttributeProvider as PropertyInfo;
        return new PlanFileKey(property.Name, PlanFileTypeText.Of(property, names),
            info?.GetCustomAttribute<PlanFileMeaningAttribute>()?.Meaning ?? "",
            info?.GetCustomAttribute<SetByAppAttribute>() is not null);
    }

    /// A sample card with placeholder ids, each then replaced by a note on
    /// what belongs there.
    private static string CardExample() =>
        ProjectFolders.ProjectFolderJson.CardText(new Keyframe
        {
            _id = ExampleCardID,
            Making = KeyframeMaking.StartFromEnd,
            LocationID = ExampleLocationID,
            LocationViewID = ExampleViewID,
            ImageMediaItemID = ExampleMediaID,
            AssetMediaItemID = ExampleMediaID,
            CardImageMediaItemID = ExampleMediaID,
            MadeFromKeyframeID = ExampleSourceCardID,
            ChangeFromSource = "the house is built of blocks instead of paper",
            Characters = { new KeyframeCharacter(ExampleSheetID, ExampleOutfitID) },
            Props = { new KeyframeProp(ExamplePropID, ExamplePropStateID) },
        }).Replace(Quoted(ExampleCardID),
            "\"<this card's own id, never changed>\"")
          .Replace(Quoted(ExampleSheetID), "\"<a sheet's id>\"")
          .Replace(Quoted(ExampleOutfitID),
            "\"<one of its outfit ids, or null>\"")
          .Replace(Quoted(ExamplePropID), "\"<a prop's id>\"")
          .Replace(Quoted(ExamplePropStateID),
            "\"<one of its state ids, or null>\"")
          .Replace(Quoted(ExampleLocationID), "\"<a location's id>\"")
          .Replace(Quoted(ExampleViewID),
            "\"<one of that location's view ids, or null>\"")
          .Replace(Quoted(ExampleSourceCardID),
            "\"<another card's id whose start image this one is edited from, or null; never together with madeFromMediaItemID>\"")
          .Replace(Quoted(ExampleMediaID),
            "\"<a media item's id from the Media list, or null>\"");

    /// <summary>
    /// The "D" form is hyphenated without braces. CardExample's Replace calls only take effect
    /// where the serialized card spells each id exactly this way, quotes included.
    /// </summary>
    private static string Quoted(Guid id) => $"\"{id:D}\"";
}
