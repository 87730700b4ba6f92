using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

public static class StoryboardBins
{
    /// <summary>The bin of a storyboard saved without one, once its number is set: Storyboards/SB-01.</summary>
    public static string Default(Storyboard storyboard) => "Storyboards/" + storyboard.FriendlyID;
}

public static class NextStepMarks
{
    /// <summary>Drops the marks whose card is no longer on the storyboard.</summary>
    public static void Prune(Storyboard storyboard)
    {
        var cards = storyboard.Keyframes.Select(card => card._id).Where(id => id != Guid.Empty).ToHashSet();
        storyboard.NextStepMarks.RemoveAll(mark => !cards.Contains(mark.KeyframeID));
    }
}

public static class SceneRecords
{
    /// <summary>A scene's name in messages: its name, else its number.</summary>
    public static string Heading(Scene scene) =>
        string.IsNullOrWhiteSpace(scene.Name) ? $"Scene {scene.Number}" : scene.Name.Trim();
}

public static class KeyframeLocation
{
    /// <summary>The card's view among the views of the card's location; null when either is not there.</summary>
    public static LocationView? ViewOf(Storyboard storyboard, Keyframe card) =>
        storyboard.Locations.FirstOrDefault(location => location._id == card.LocationID)?
            .Views.FirstOrDefault(view => view._id == card.LocationViewID);
}
