namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>Store-relative paths: "/"-separated, "" is the store root.</summary>
public static class RelativePath
{
    /// <summary>The path's segments; backslashes count as separators and empty and "." segments are dropped, ".." is kept.</summary>
    public static string[] Segments(string? path) =>
        (path ?? "").Split('/', '\\').Where(segment => segment.Length > 0 && segment != ".").ToArray();

    /// <summary>The path in its plain form: "/"-separated, no leading, trailing or doubled separator.</summary>
    public static string Normalize(string? path) => string.Join('/', Segments(path));

    /// <summary>The folder holding the path; "" for a path at the root.</summary>
    public static string Parent(string? path)
    {
        var segments = Segments(path);
        return segments.Length <= 1 ? "" : string.Join('/', segments[..^1]);
    }

    /// <summary>The child below the folder; the root folder gives the child itself.</summary>
    public static string Join(string? folder, string? child) => Normalize(Normalize(folder) + "/" + Normalize(child));
}
