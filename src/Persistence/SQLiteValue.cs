using System;
using System.Globalization;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// Converts between .NET values and the column formats the generated tables use: text as-is,
/// booleans as <c>0</c>/<c>1</c>, dates as ISO 8601 text, and enums as their name. Text and Json
/// columns are read with <c>ReadText</c>, which turns a stored <c>NULL</c> back into <c>""</c> - the
/// schema declares them <c>NOT NULL DEFAULT ''</c>, so a stored null is bad data and reads back as
/// empty. Nullable references read back via <c>ReadNullableText</c>, which keeps null distinct
/// from a real empty string.
/// Invariant culture throughout, so a value written on one machine reads back on another.
/// </summary>
public static class SQLiteValue
{
	/// <summary>
	/// Shared by ToParameter and ReadDateOnly. Changing it makes ParseExact reject every row
	/// already written.
	/// </summary>
	private const string DateOnlyFormat = "yyyy-MM-dd";

	/// <summary>
	/// Converts a value for use as a command parameter. Enums are written by name, not by
	/// number, so the stored text stays meaningful if a member is ever reordered and stays
	/// queryable from any SQLite browser.
	/// </summary>
	public static object ToParameter(object value)
	{
		// Null becomes DBNull, so the column stores SQL NULL.
		if (value == null)
			return DBNull.Value;
		
		// Guids use the hyphenated "D" form, DateTimeOffset the round-trip "o" form, and bool a
		// long 1 or 0. Any other value passes through unchanged.
		return value switch
		{
			Guid guid => guid.ToString("D"),
			DateTimeOffset offset => offset.ToString("o", CultureInfo.InvariantCulture),
			DateOnly date => date.ToString(DateOnlyFormat, CultureInfo.InvariantCulture),
			bool flag => flag ? 1L : 0L,
			Enum enumValue => enumValue.ToString(),
			_ => value
		};
	}

	/// <summary>Reads a Guid column; null or empty text reads as <see cref="Guid.Empty"/>.</summary>
	public static Guid ReadGuid(object value)
	{
		// The cast assumes text. A non-empty string that is not a Guid makes Guid.Parse throw
		// rather than read as Empty.
		return IsEmpty(value) ? Guid.Empty : Guid.Parse((string)value);
	}

	/// <summary>Reads a Guid column that may be null. Null reads as null, not as Guid.Empty.</summary>
	public static Guid? ReadNullableGuid(object value)
	{
		return IsEmpty(value) ? null : Guid.Parse((string)value);
	}

	/// <summary>Reads a DateTimeOffset column; null reads as <c>default</c>.</summary>
	public static DateTimeOffset ReadDateTimeOffset(object value)
	{
		// RoundtripKind keeps the offset the "o" format wrote, so the value reads back with the
		// same offset.
		return IsEmpty(value)
			? default
			: DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
	}

	/// <summary>Reads a DateTimeOffset column that can legitimately hold no value.</summary>
	public static DateTimeOffset? ReadNullableDateTimeOffset(object value)
	{
		return IsEmpty(value)
			? null
			: DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
	}

	/// <summary>Reads a DateOnly column; null or empty text reads as <c>default</c>.</summary>
	public static DateOnly ReadDateOnly(object value)
	{
		return IsEmpty(value)
			? default
			: DateOnly.ParseExact((string)value, DateOnlyFormat, CultureInfo.InvariantCulture, DateTimeStyles.None);
	}

	/// <summary>Reads a boolean column stored as 0 or 1; null or empty text reads as false.</summary>
	public static bool ReadBool(object value)
	{
		// Any non-zero integer reads as true, not only 1. Text that is not a number throws.
		return !IsEmpty(value) && Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
	}

	/// <summary>Reads a column a model supplies its own default for (never null in the schema).</summary>
	public static string ReadText(object value)
	{
		return IsEmpty(value) ? "" : (string)value;
	}

	/// <summary>
	/// Reads a <c>TEXT</c> column that can be null - a foreign key with no target, a nullable title,
	/// an asset or card path. It returns null rather than <c>""</c>, so null and an empty string
	/// stay distinct across a reload.
	/// </summary>
	public static string ReadNullableText(object value)
	{
		return value is null or DBNull ? null : (string)value;
	}

	/// <summary>
	/// Reads an enum column stored by name; null, empty, or unrecognised text reads as
	/// <paramref name="fallback"/>.
	/// </summary>
	public static TEnum ReadEnum<TEnum>(object value, TEnum fallback = default) where TEnum : struct, Enum
	{
		// Case-insensitive, so "planned" reads as Planned. Enum.TryParse also accepts a numeric
		// string, even one no member has.
		return IsEmpty(value) || !Enum.TryParse((string)value, ignoreCase: true, out TEnum parsed)
			? fallback
			: parsed;
	}

	private static bool IsEmpty(object value)
	{
		// Covers the three shapes an absent value arrives in: a null reference, DBNull from a
		// reader, and zero-length text.
		return value is null || value is DBNull || (value is string text && text.Length == 0);
	}
}
