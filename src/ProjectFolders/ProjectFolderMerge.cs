using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
/// <summary>
/// A three-way merge of a project document, computed from what was on disk when the caller opened the file, what the caller now asks for, and what the file holds now. Nothing is written here.
/// <para>
/// A field the caller left as it was at open takes what the file holds now; a field the caller changed while the file kept it takes the caller's value. Where both changed it, objects are merged field by field and arrays whose elements all carry a distinct <c>_id</c> are merged element by element; anything else takes the caller's value. Fields named in <c>heldOnly</c> always take what the file holds.
/// </para>
/// </summary>
internal static class ProjectFolderMerge
{
 private const string IDName = "_id";

 private static readonly string[] Stamps = [ "number", "dateCreated", "createdBy", "dateUpdated", "updatedBy" ];

 public static readonly string[] PresentationOwned = [ .. Stamps, "folderName" ];

 public static readonly string[] StoryboardOwned = [ .. Stamps, "binFolder" ];

 public static readonly string[] MediaOwned = Stamps;

 private static readonly string[] WholeValues = [ "take", "styleStamp" ];

 public static string Text(String baselineText, String callerText, String heldText, IReadOnlyCollection<String> heldOnly)
  => ProjectFolderJson.NodeText(Object(ProjectFolderJson.Node(baselineText), ProjectFolderJson.Node(callerText), ProjectFolderJson.Node(heldText), heldOnly));

 public static JsonObject Object(JsonObject? baseline, JsonObject caller, JsonObject held, IReadOnlyCollection<String> heldOnly)
 {
  JsonObject result = [];
  // Keys from all three copies are visited, so a field present only in the baseline is still
  // considered, and dropped if the merge leaves it absent.
  foreach (var key in held.Select(pair => pair.Key).Union(caller.Select(pair => pair.Key)).Union(baseline.Select(pair => pair.Key)))
  {
   // Records whose copy decides between absent and JSON null: the file's when the caller left the
   // field untouched or it is held-only, otherwise the caller's.
   bool heldDecides = heldOnly.Contains(key) || JsonNode.DeepEquals(caller[key], baseline[key]);
   JsonNode? value = heldOnly.Contains(key) ? held[key]
    : WholeValues.Contains(key) ? Whole(baseline[key], caller[key], held[key])
    : Value(baseline[key], caller[key], held[key]);
   // A null result stays out of the output when the deciding side has no such key, so a field that
   // was removed is not written back as an explicit null.
   if (value is null && !(heldDecides? held: caller).ContainsKey(key)) continue;
   // A JsonNode can belong to only one parent, so the value is cloned out of its source tree
   // before being attached here.
   result[key] = value?.DeepClone();
  }
  return result;
 }

 /// <remarks>
 /// Keeps every element from either copy except those the caller removed. When the caller changed the order of the elements it shares with the baseline, the caller's order stands and the file's new elements are placed after their nearest preceding neighbour; otherwise the file's order stands and the caller's new elements are placed the same way.
 /// </remarks>
 public static List<T> Order<T>(IReadOnlyList<T> baseline, IReadOnlyList<T> caller, IReadOnlyList<T> held)
 {
  HashSet<T> origin = [.. baseline];
  var callerSet = caller.ToHashSet();
  var removedByCaller = origin.Where(id => !callerSet.Contains(id)).ToHashSet();
  // True when the caller reordered the elements it shares with the baseline. With baseline [a,b,c]
  // and caller [c,a,b], the shared elements read [c,a,b] against [a,b,c], so the caller's order
  // stands.
  bool callerKeepsOrder = !caller.Where(origin.Contains).SequenceEqual(baseline.Where(callerSet.Contains));
  IReadOnlyList<T> preferred = callerKeepsOrder ? caller : held;
  IReadOnlyList<T> incorporated = callerKeepsOrder ? held : caller;
  // Elements the caller removed are dropped even when the file still lists them, and duplicates
  // are collapsed.
  List<T> merged = [.. preferred.Where(id => !removedByCaller.Contains(id)).Distinct()];
  for (int index = 0; index < incorporated.Count; index++)
  {
   var element = incorporated[index];
   if (removedByCaller.Contains(element) || merged.Contains(element)) continue;
   // An element with no earlier neighbour already placed goes to the front. With merged [a,b,c]
   // and caller [a,x,b], x follows a and is inserted at 1, giving [a,x,b,c].
   int after = 0;
   for (int preceding = index - 1; preceding >= 0; preceding--)
   {
    int placed = merged.IndexOf(incorporated[preceding]);
    if (placed >= 0) { after = placed + 1; break; }
   }
   merged.Insert(after, element);
  }
  return merged;
 }

 /// <summary>
 /// "take" and "styleStamp" are never merged inside, so a changed value replaces the file's copy
 /// entirely.
 /// </summary>
 private static JsonNode? Whole(JsonNode? baseline, JsonNode? caller, JsonNode? held)
  => JsonNode.DeepEquals(caller, baseline) ? held : caller;

 private static JsonNode? Value(JsonNode? baseline, JsonNode? caller, JsonNode? held)
 {
  if (JsonNode.DeepEquals(caller, baseline)) return held;
  // This covers a file that is unchanged since open and both sides making the same change.
  if (JsonNode.DeepEquals(held, baseline) || JsonNode.DeepEquals(caller, held)) return caller;
  // Nested objects never carry held-only fields, and a missing baseline counts as an empty object.
  if (caller is JsonObject callerObject && held is JsonObject heldObject && (baseline is null || baseline is JsonObject))
   return Object(baseline as JsonObject ?? new(), callerObject, heldObject, []);
  if (caller is JsonArray callerArray && held is JsonArray heldArray && (baseline is null || baseline is JsonArray)
   && Keyed(callerArray) is { } callerElements && Keyed(heldArray) is { } heldElements
   && (baseline is null ? new Dictionary<String, JsonObject>() : Keyed((JsonArray)baseline)) is { } baselineElements)
   return Elements(baselineElements, callerElements, heldElements);
  return caller;
 }

 private static JsonArray Elements(Dictionary<String, JsonObject> baseline, Dictionary<String, JsonObject> caller, Dictionary<String, JsonObject> held)
 {
  JsonArray result = [];
  foreach (var id in Order(baseline.Keys.ToList(), caller.Keys.ToList(), held.Keys.ToList()))
  {
   bool inCaller = caller.TryGetValue(id, out var callerElement);
   bool inHeld = held.TryGetValue(id, out var heldElement);
   baseline.TryGetValue(id, out var baselineElement);
   // An element only the caller has is dropped when the file deleted it and the caller left it as
   // it was, but kept when the caller edited it. An element only the file has is kept only when it
   // is new since open.
   JsonNode? value = inCaller
    ? (inHeld ? Value(baselineElement, callerElement, heldElement)
     : baselineElement is not null && JsonNode.DeepEquals(callerElement, baselineElement) ? null : callerElement)
    : (inHeld ? (baselineElement is null ? heldElement : null) : null);
   if (value is not null) result.Add(value.DeepClone());
  }
  return result;
 }

 /// <remarks>
 /// Null when there is no <c>_id</c> to say which element is which (or two say the same), which falls back to taking the caller's array whole rather than guessing.
 /// </remarks>
 private static Dictionary<String, JsonObject>? Keyed(JsonArray array)
 {
  Dictionary<String, JsonObject> result = [];
  foreach (var node in array)
  {
   // The id must be a non-empty JSON string. Numbers, duplicates or any non-object element reject
   // the whole array, while an empty array gives an empty map and is still merged by id.
   if (node is not JsonObject element || element[IDName] is not JsonValue id || !id.TryGetValue<String>(out var key) || String.IsNullOrEmpty(key) || !result.TryAdd(key, element)) return null;
  }
  return result;
 }
}
