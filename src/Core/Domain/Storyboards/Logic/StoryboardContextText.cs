/*
 * Writes the text an agent is given about one storyboard. It gives a heading, id and bin, then
 * each card with its title, id, scene and duration, followed by its non-blank prompt, reasoning,
 * narration, motion and notes, trimmed.
 */
using System.Text;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>The text an agent is given about a storyboard: its bin and its cards in order.</summary>
public static class StoryboardContextText
{
    public static string Document(Storyboard storyboard)
    {
        var text = new StringBuilder();
        text.AppendLine($"# Storyboard {storyboard.FriendlyID}: {storyboard.Title}");
        text.AppendLine($"id: {storyboard._id}");
        text.AppendLine($"bin: {storyboard.BinFolder}");
        text.AppendLine();
        text.AppendLine($"## Cards ({storyboard.Keyframes.Count})");
        // OrderBy is stable, so cards sharing a Sequence keep their list order.
        foreach (var card in storyboard.Keyframes.OrderBy(card => card.Sequence))
        {
            // A null title falls back to one derived from the card's text, while a title chosen
            // empty stays empty. A 2.5 second card shows "2.5 s".
            text.AppendLine($"{card.Sequence}. {card.Title ?? KeyframeTitles.Derive(card)} (id {card._id}, scene {card.SceneNumber}, {KeyframePromptComposer.Seconds(card.DurationSeconds)} s)");
            foreach (var (name, value) in new[] { ("prompt", card.Prompt), ("why", card.Why), ("narration", card.Narration), ("motion", card.Motion), ("notes", card.Notes) })
                if (!string.IsNullOrWhiteSpace(value))
                    text.AppendLine($"   - {name}: {value.Trim()}");
        }
        return text.ToString();
    }
}
