namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>Full folder paths of this computer or another: a Windows-shaped path (C:\...) keeps its backslashes on any platform.</summary>
public static class FolderPaths
{
    /// <summary>A drive letter, a colon and a separator, or a UNC share.</summary>
    public static bool IsWindowsShaped(string path) =>
        path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\");

    public static bool IsFullPath(string path) => IsWindowsShaped(path) || Path.IsPathFullyQualified(path);

    /// <summary>The path without a trailing separator (a root keeps its own).</summary>
    public static string Normalize(string path)
    {
        var trimmed = path.Trim();
        var separators = IsWindowsShaped(trimmed) ? new[] { '\\', '/' } : new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        var rootLength = IsWindowsShaped(trimmed) && !trimmed.StartsWith(@"\\") ? 3 : 1;
        while (trimmed.Length > rootLength && separators.Contains(trimmed[^1]))
            trimmed = trimmed[..^1];
        return trimmed;
    }

    /// <summary>The folder and the rest with one separator between, in the folder's shape.</summary>
    public static string Combine(string folder, string rest)
    {
        var separator = IsWindowsShaped(folder) ? '\\' : Path.DirectorySeparatorChar;
        return Normalize(folder).TrimEnd('\\', '/') + separator + rest.TrimStart('\\', '/');
    }
}
