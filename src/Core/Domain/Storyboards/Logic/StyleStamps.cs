using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

public static class StyleStamps
{
    /// <summary>Words that say nothing about what made a file.</summary>
    private static readonly string[] Placeholders = ["-", "?", "n/a", "none", "unknown"];

    /// <summary>The stamp carrying what made the file, trimmed; a blank or placeholder stamps nothing, so no stamp at all.</summary>
    public static StyleStamp? WithMadeWith(StyleStamp? stamp, string? madeWith)
    {
        var value = madeWith?.Trim() ?? "";
        if (value.Length == 0 || Placeholders.Contains(value, StringComparer.OrdinalIgnoreCase))
            return null;
        return (stamp ?? new StyleStamp()) with { MadeWith = value };
    }
}
