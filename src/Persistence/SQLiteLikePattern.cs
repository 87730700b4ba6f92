using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// Turns a user-typed search box into a SQL <c>LIKE</c> pattern safe to use as a parameter.
/// </summary>
public static class SQLiteLikePattern
{
	/// <summary>
	/// Wraps text as a substring match: <c>SQLiteLikePattern.Of("bathroom")</c> is
	/// <c>%bathroom%</c>. The text is trimmed of surrounding whitespace, then escaped,
	/// so a search box containing only spaces yields <c>%%</c> - which matches every row.
	/// </summary>
	public static string Of(string text)
	{
		// Trimmed before escaping, so "  a_b " becomes %a\_b%. The text must not be null.
		return "%" + Escape(text.Trim()) + "%";
	}

	/// <summary>
	/// Escapes <c>%</c>, <c>_</c> and the escape character itself, so the text matches
	/// literally instead of acting as a wildcard. The escape character is written out rather
	/// than named, because the generated queries declare it is <c>'\'</c>.
	/// </summary>
	public static string Escape(string text)
	{
		// Backslash goes first; escaping it last would double the backslashes just added before %
		// and _. For example, 50% becomes 50\%.
		return text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
	}

	/// <summary>
	/// A parenthesised OR across columns, each side folded with <c>vp_fold</c> on both
	/// operands, so the match ignores upper- and lower-case.
	/// </summary>
	public static string Clause(IEnumerable<string> columns, string parameterName = "@pattern")
	{
		// The parameter is folded too, so "kitchen" matches "KITCHEN". Upper-casing leaves the
		// backslashes from Escape intact.
		var terms = columns.Select(column => $"{SQLiteDatabase.FoldFunctionName}({column}) LIKE {SQLiteDatabase.FoldFunctionName}({parameterName}) ESCAPE '\\'");
		return "(" + string.Join(" OR ", terms) + ")";
	}
}
