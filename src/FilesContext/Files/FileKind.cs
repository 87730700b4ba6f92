namespace TELTATRO.FilesContext.Core.Files;

/// <summary>What kind of file a path names, from its extension.</summary>
public enum FileKind { Other, Video, Image, Audio, Text }

public static class FileKindByExtension
{
    private static readonly Dictionary<string, FileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = FileKind.Video, [".mov"] = FileKind.Video, [".m4v"] = FileKind.Video, [".webm"] = FileKind.Video,
        [".mkv"] = FileKind.Video, [".avi"] = FileKind.Video,
        [".png"] = FileKind.Image, [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".webp"] = FileKind.Image,
        [".gif"] = FileKind.Image,
        [".mp3"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".m4a"] = FileKind.Audio, [".aac"] = FileKind.Audio,
        [".md"] = FileKind.Text, [".txt"] = FileKind.Text,
    };

    public static FileKind Of(string? path) => Kinds.GetValueOrDefault(Path.GetExtension(path ?? ""), FileKind.Other);
}

public static class SafeName
{
    /// <summary>What no platform allows in a file name.</summary>
    private static readonly HashSet<char> Invalid = [.. Path.GetInvalidFileNameChars(), .. "<>:\"/\\|?*"];

    /// <summary>A name safe for a file on any platform: an already-safe name comes back unchanged.</summary>
    public static string ForFile(string? name)
    {
        var safe = new string((name ?? "").Select(character => Invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray())
            .TrimEnd(' ', '.').TrimStart(' ');
        return safe.Length == 0 ? "_" : safe;
    }
}
