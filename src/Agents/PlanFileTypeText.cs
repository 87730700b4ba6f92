/*
 * Describes a JSON property's type in short plain words, such as "number or null" or "list of
 * text". The public Of settles nullability and hands the bare type to the private Of, which
 * recurses into list element types and the stored properties of nested types. Types listed in
 * recordNames print as their given name, so they are never expanded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization.Metadata;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Agents;

internal static class PlanFileTypeText
{
    public static string Of(JsonPropertyInfo property, IReadOnlyDictionary<System.Type, string> recordNames)
    {
        var info = property.AttributeProvider as PropertyInfo;
        // Optional means either a Nullable<T> value type or a reference property whose nullable
        // annotation reads as Nullable, which can only be checked when AttributeProvider is a
        // PropertyInfo.
        var optional = System.Nullable.GetUnderlyingType(property.PropertyType) is not null
            || (info is not null && new NullabilityInfoContext().Create(info).ReadState == NullabilityState.Nullable);
        // Unwrapping first makes an int? print as "number or null" rather than being described as
        // a struct.
        var text = Of(System.Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, recordNames);
        return optional ? text + " or null" : text;
    }

    private static string Of(System.Type type, IReadOnlyDictionary<System.Type, string> recordNames)
    {
        if (recordNames.TryGetValue(type, out var name))
            return name;
        if (type == typeof(string)) return "text";
        if (type == typeof(System.Guid)) return "GUID";
        if (type == typeof(bool)) return "true/false";
        if (type == typeof(int) || type == typeof(long) || type == typeof(double)) return "number";
        if (type == typeof(System.DateOnly)) return "date YYYY-MM-DD";
        if (type == typeof(System.DateTimeOffset)) return "date and time";
        if (type.IsEnum) return string.Join(" | ", System.Enum.GetNames(type));
        if (type == typeof(Dictionary<string, string>)) return "{ name: text }";
        // Matches a generic type assignable to IEnumerable of its first type argument, so
        // List<int> gives "list of number"; a dictionary other than Dictionary<string, string>
        // fails this test and falls through.
        if (type.IsGenericType && typeof(IEnumerable<>).MakeGenericType(type.GetGenericArguments()[0]).IsAssignableFrom(type))
            return "list of " + Of(type.GetGenericArguments()[0], recordNames);
        // Any other type is shown as braces of its stored properties, each going through the
        // public Of so nested fields also get "or null".
        var fields = ProjectFolderJson.StoredProperties(type)
            .Select(member => member.Name + ": " + Of(member, recordNames));
        return "{ " + string.Join(", ", fields) + " }";
    }
}
