namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>The checks a store path passes before it is used as a key.</summary>
public static class FileKeys
{
    /// <summary>The path's plain form; a rooted path or one that climbs out with ".." is refused.</summary>
    public static string RequirePlainRelativePath(string? path, string paramName)
    {
        var value = path ?? "";
        if (value.StartsWith('/') || value.StartsWith('\\') || Path.IsPathRooted(value) || (value.Length >= 2 && value[1] == ':'))
            throw new ArgumentException($"The path '{value}' must be relative to the store root.", paramName);
        if (RelativePath.Segments(value).Contains(".."))
            throw new ArgumentException($"The path '{value}' must not climb out of its folder.", paramName);
        return RelativePath.Normalize(value);
    }
}
