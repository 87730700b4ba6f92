using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>A card's title when none was chosen: the first line of the first of its prompt, reasoning, narration and label that says anything.</summary>
public static class KeyframeTitles
{
    /// <summary>A longer line is cut to this many characters at most, at a word where one ends before it, and marked with an ellipsis.</summary>
    private const int MaxLength = 60;

    public static string Derive(string? prompt, string? why, string? narration, string? label)
    {
        var text = new[] { prompt, why, narration, label }.FirstOrDefault(part => !string.IsNullOrWhiteSpace(part));
        if (text is null)
            return "";
        var line = text.Trim().Split('\n')[0].Trim();
        if (line.Length <= MaxLength)
            return line;
        var cut = line.LastIndexOf(' ', MaxLength);
        return (cut > 0 ? line[..cut] : line[..MaxLength]).TrimEnd(' ', ',', ';', ':', '.') + "…";
    }

    /// <summary>The card's current title plays no part.</summary>
    public static string Derive(Keyframe card) => Derive(card?.Prompt, card?.Why, card?.Narration, card?.Label);
}
