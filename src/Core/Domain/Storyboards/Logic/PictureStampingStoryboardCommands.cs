using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Where a change to a card's picture comes from, as its picture baseline records it.</summary>
public interface IPictureChangeSource
{
    string Name { get; }
}

public sealed class PictureChangeSource(string name) : IPictureChangeSource
{
    /// <summary>A picture changed by a person on the screen: the default where no other source is registered.</summary>
    public static readonly PictureChangeSource Screen = new("screen");

    public string Name { get; } = name;
}

/// <summary>
/// The storyboard commands a caller is given: a card whose picture changed against the stored copy has its
/// picture baseline stamped (a card without a baseline keeps none), then the caller's own instance goes to the
/// inner commands once and their result comes back.
/// </summary>
public sealed class PictureStampingStoryboardCommands(IStoryboardCommands inner, IStoryboardQueries queries,
    IPictureChangeSource source, TimeProvider clock) : IStoryboardCommands
{
    public async Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
    {
        var stored = storyboard._id == Guid.Empty ? null : await queries.ByID(storyboard._id, token).ConfigureAwait(false);
        foreach (var card in storyboard.Keyframes)
            Stamp(card, stored?.Keyframes.FirstOrDefault(candidate => candidate._id == card._id));
        return await inner.Save(storyboard, token).ConfigureAwait(false);
    }

    public async Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
    {
        var stored = keyframe._id == Guid.Empty ? null : await queries.ByID(keyframe.StoryboardID, token).ConfigureAwait(false);
        Stamp(keyframe, stored?.Keyframes.FirstOrDefault(candidate => candidate._id == keyframe._id));
        return await inner.SaveKeyframe(keyframe, token).ConfigureAwait(false);
    }

    public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default) => inner.MoveKeyframe(keyframeID, newIndex, token);

    public Task Delete(Guid id, CancellationToken token = default) => inner.Delete(id, token);

    private void Stamp(Keyframe card, Keyframe? stored)
    {
        if (card.PictureBaseline is null || card.ImageMediaItemID == stored?.ImageMediaItemID)
            return;
        card.PictureBaseline = new PictureBaseline(card.ImageMediaItemID, source.Name, clock.GetUtcNow());
    }
}
