using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

internal static class LenientJson
{
    /// <summary>
    /// Keys listed here are never reported as unknown, matched ignoring case.
    /// </summary>
    private static readonly string[] RetiredKeys = ["pictureStamp"];
    private const int MaxRemovals = 20;

    /// <summary>
    /// Reads the record as <typeparamref name="T"/> field by field instead of refusing it: a value
    /// that does not read is noted and left out, and the rest is read again.
    /// </summary>
    public static T Deserialize<T>(JsonObject node, JsonSerializerOptions options, List<JsonNote>? notes, string emptyMessage)
    {
        // An empty record is refused, because reading it would give an entity of defaults that the
        // file never said anything about.
        if (node.Count == 0) throw new JsonException(emptyMessage);
        // Notes are optional so a later re-read of the same text stays quiet; nothing below depends
        // on them, so what is read is the same either way.
        if (notes != null) AddUnknownKeys(node, options, typeof(T), notes);
        // Values are removed as they fail, so the work is done on a copy and the caller's node stays
        // as the file holds it.
        JsonObject copy = (JsonObject)node.DeepClone();
        for (int removals = 0; ; removals++)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(copy, options)!;
            }
            // Only a value the path leads to can be left out. The root, a path that leads nowhere and
            // a record past MaxRemovals are rethrown for the reader to report as unreadable.
            catch (JsonException error) when (removals < MaxRemovals && error.Path != null && Locate(copy, error.Path) is Target target)
            {
                ProjectFileProblemKind kind = target.Segments.Count == 1 ? ProjectFileProblemKind.ValueNotUnderstood : ProjectFileProblemKind.NestedValueNotUnderstood;
                notes?.Add(new JsonNote(kind, $"The value {target.ValueText} of `{target.DisplayPath}` is not one the app understands, so the app reads the file without it. It should be {AllowedValues(options, typeof(T), target.Segments)}."));
                // One value per pass: removing an array item shifts the items after it, so the next
                // failure is located afresh in the changed copy.
                target.Remove();
            }
        }
    }

    /// <summary>Names a JSON key the app does not know, and says what happens to it next time the app saves — which is that the key is gone.</summary>
    private static void AddUnknownKeys(JsonObject node, JsonSerializerOptions options, Type type, List<JsonNote> notes)
    {
        // Checks the top-level keys, then each object inside a property typed as a List of a
        // class; objects held in plain properties are not walked.
        AddUnknownKeysOf(node, options.GetTypeInfo(type), "", notes);
        foreach (JsonPropertyInfo property in options.GetTypeInfo(type).Properties)
        {
            Type? element = ElementObjectType(property.PropertyType);
            if (element != null && Child(node, property.Name).node is JsonArray items)
            {
                JsonTypeInfo info = options.GetTypeInfo(element);
                for (int index = 0; index < items.Count; index++)
                    if (items[index] is JsonObject item) AddUnknownKeysOf(item, info, $"{property.Name}[{index}].", notes);
            }
        }
    }

    private static void AddUnknownKeysOf(JsonObject node, JsonTypeInfo info, string prefix, List<JsonNote> notes)
    {
        List<string> known = info.Properties.Select(property => property.Name).ToList();
        // Ignoring case means `Title` against a known `title` is not reported.
        foreach (string key in node.Select(pair => pair.Key).Where(key => !known.Contains(key, StringComparer.OrdinalIgnoreCase) && !RetiredKeys.Contains(key, StringComparer.OrdinalIgnoreCase)))
        {
            string? suggestion = Closest(key, known);
            string hint = suggestion == null ? "" : $" Did you mean `{suggestion}`?";
            notes.Add(new JsonNote(ProjectFileProblemKind.UnknownKeyWillBeDroppedOnSave, $"The key `{prefix}{key}` is not one the app knows, so the next save from the app drops it.{hint}"));
        }
    }

    /// <summary>
    /// Only List&lt;T&gt; with a class element other than string counts; arrays and other
    /// collections return null.
    /// </summary>
    private static Type? ElementObjectType(Type type)
    {
        if (type == typeof(string) || !type.IsGenericType || type.GetGenericTypeDefinition() != typeof(List<>)) return null;
        Type element = type.GetGenericArguments()[0];
        return element.IsClass && element != typeof(string) ? element : null;
    }

    private static string? Closest(string key, List<string> known)
    {
        // A prefix match in either direction wins before edit distance, so `dur` suggests
        // `duration` and `durationMs` suggests `duration`.
        string? prefixMatch = known.FirstOrDefault(name => name.StartsWith(key, StringComparison.OrdinalIgnoreCase) || key.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        if (prefixMatch != null) return prefixMatch;
        (string? name, int distance) best = known.Select(name => (name, distance: Distance(key.ToLowerInvariant(), name.ToLowerInvariant()))).OrderBy(pair => pair.distance).FirstOrDefault();
        // Allowed edits are max(2, length/4): a 12-character key may differ by 3, anything under
        // 12 by 2. An empty known list gives a null name and no suggestion.
        return best.name != null && best.distance <= Math.Max(2, key.Length / 4) ? best.name : null;
    }

    /// <summary>
    /// Case-sensitive edit distance kept in one row: `above` saves the old previous[j] as the next
    /// diagonal. Example: "colour" to "color" is 1.
    /// </summary>
    private static int Distance(string first, string second)
    {
        int[] previous = Enumerable.Range(0, second.Length + 1).ToArray();
        for (int i = 1; i <= first.Length; i++)
        {
            int diagonal = previous[0];
            previous[0] = i;
            for (int j = 1; j <= second.Length; j++)
            {
                int above = previous[j];
                previous[j] = Math.Min(Math.Min(previous[j] + 1, previous[j - 1] + 1), diagonal + (first[i - 1] == second[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return previous[second.Length];
    }

    /// <summary>Names the shape a value must have to read back.</summary>
    private static string AllowedValues(JsonSerializerOptions options, Type root, IReadOnlyList<object> segments)
    {
        Type? type = TypeAt(options, root, segments);
        if (type == null) return "a value of the right kind";
        // Reference types count as nullable, but enums are value types, so ", or null" appears
        // only for Nullable<enum>.
        bool nullable = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsEnum) return "one of " + string.Join(", ", Enum.GetNames(type)) + (nullable ? ", or null" : "");
        if (type == typeof(Guid)) return "a GUID in quotes";
        // Must come before the primitive check, because bool is primitive and would read as "a
        // number".
        if (type == typeof(bool)) return "true or false";
        if (type.IsPrimitive || type == typeof(decimal)) return "a number";
        if (type == typeof(DateTimeOffset) || type == typeof(DateTime)) return "a date and time in quotes";
        return "a value of the right kind";
    }

    private static Type? TypeAt(JsonSerializerOptions options, Type root, IReadOnlyList<object> segments)
    {
        Type? type = root;
        foreach (object segment in segments)
        {
            Type inner = Nullable.GetUnderlyingType(type) ?? type;
            // An index segment takes the first generic argument; a name segment matches a property
            // ignoring case. An unmatched step makes the whole lookup null.
            type = segment is int ? inner.IsGenericType ? inner.GetGenericArguments()[0] : null :
                options.GetTypeInfo(inner).Properties.FirstOrDefault(candidate => string.Equals(candidate.Name, (string)segment, StringComparison.OrdinalIgnoreCase))?.PropertyType;
            if (type == null) return null;
        }
        return type;
    }

    /// <summary>
    /// Keeps the parent and key so the value can be removed from the container it sits in.
    /// </summary>
    private sealed class Target(JsonNode? parent, object? key, JsonNode? value, List<object> path)
    {
        public List<object> Segments => path;
        public string ValueText => value?.ToJsonString() ?? "null";
        /// <summary>
        /// Example: ["cards", 2, "name"] shows as "cards[2].name"; the first name gets no leading
        /// dot.
        /// </summary>
        public string DisplayPath => string.Concat(path.Select((segment, index) => segment is int number ? $"[{number}]" : (index == 0 ? "" : ".") + segment));
        public void Remove()
        {
            // Looks up the stored spelling first, because the match that found this key ignored
            // case.
            if (parent is JsonObject node) { KeyValuePair<string, JsonNode?> pair = node.First(candidate => string.Equals(candidate.Key, (string)key!, StringComparison.OrdinalIgnoreCase)); node.Remove(pair.Key); return; }
            // Later items shift down, so other targets in the same array then point one place off.
            if (parent is JsonArray items) items.RemoveAt((int)key!);
        }
    }

    /// <summary>
    /// A path "$" alone gives no segments and returns null, so the root itself is never a target.
    /// </summary>
    private static Target? Locate(JsonObject root, string path)
    {
        List<object>? segments = Segments(path);
        if (segments == null || segments.Count == 0) return null;
        JsonNode? parent = root;
        // A missing step yields null, and Child on null is never found, so the miss carries
        // through.
        for (int index = 0; index < segments.Count - 1; index++) parent = Child(parent, segments[index]).node;
        if (parent == null) return null;
        var child = Child(parent, segments[^1]);
        return child.found ? new Target(parent, segments[^1], child.node, segments) : null;
    }

    private static (bool found, JsonNode? node) Child(JsonNode? parent, object segment)
    {
        if (parent is JsonObject node && segment is string key)
        {
            KeyValuePair<string, JsonNode?> pair = node.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
            // A default pair has a null Key, which is how no match is told apart from a null
            // value.
            if (pair.Key != null) return (true, pair.Value);
        }
        if (parent is JsonArray items && segment is int index && index >= 0 && index < items.Count) return (true, items[index]);
        return (false, null);
    }

    private static List<object>? Segments(string path)
    {
        if (string.IsNullOrEmpty(path) || path[0] != '$') return null;
        List<object> segments = new();
        int offset = 1;
        while (offset < path.Length)
        {
            if (path[offset] == '.')
            {
                int start = ++offset;
                while (offset < path.Length && path[offset] != '.' && path[offset] != '[') offset++;
                segments.Add(path[start..offset]);
            }
            else if (path[offset] == '[')
            {
                int close = path.IndexOf(']', offset);
                if (close < 0) return null;
                string text = path[(offset + 1)..close];
                // Non-numeric bracket text is a quoted name: "$['my key']" gives "my key".
                segments.Add(int.TryParse(text, out int number) ? number : text.Trim('\''));
                offset = close + 1;
            }
            else return null;
        }
        return segments;
    }
}
