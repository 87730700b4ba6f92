using TELTATRO.FilesContext.Core.Keys;

using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;

/// <summary>
/// Storyboard queries over <c>Presentations/</c> project folders: every storyboard in the
/// tree, newest number first, keyframes in card order, each keyframe stamped with its
/// storyboard and sequence. Baselines are recorded from the texts read here.
/// </summary>
public sealed class ProjectFolderStoryboardQueries : IStoryboardQueries
{
    private readonly ProjectFolderStore _store;

    /// <summary>Queries over <paramref name="store"/>.</summary>
    public ProjectFolderStoryboardQueries(ProjectFolderStore store) => _store = store;

    /// <summary>The storyboard with the requested id; null when unknown.</summary>
    public Task<Storyboard?> ByID(Guid id, CancellationToken token = default) =>
        Task.FromResult(Read(project => project.Storyboard.Value._id == id).FirstOrDefault());

    /// <summary>Every storyboard with its keyframes, newest number first.</summary>
    public Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default) =>
        Task.FromResult((IReadOnlyList<Storyboard>)Read(_ => true));

    /// <summary>The storyboard at a relative (slash-shaped) bin folder; null for an empty route.</summary>
    public Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default)
    {
        // A route that normalises to empty returns null without reading any project.
        string normalized = RelativePath.Normalize(binFolder);
        return normalized.Length == 0
            ? Task.FromResult((Storyboard?)null)
            : Task.FromResult(Read(
                    project => string.Equals(project.Storyboard.Value.BinFolder, normalized, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault());
    }

    /// <summary>
    /// The read runs under the store lock; the null check runs before the filter, and results are
    /// sorted by Number from highest to lowest.
    /// </summary>
    private List<Storyboard> Read(Func<LoadedProject, bool> matches) => _store.Locked(() =>
        _store.Projects()
            .Where(project => project.Storyboard != null && matches(project))
            .OrderByDescending(project => project.Storyboard!.Value.Number)
            .Select(project => StoryboardOf(_store, project))
            .ToList());

    // Keyframes in the project's card order; each card read records its baseline.
    internal static Storyboard StoryboardOf(ProjectFolderStore store, LoadedProject project)
    {
        Storyboard storyboard = ProjectFolderJson.ReadStoryboard(project.Storyboard!.Text).Storyboard;
        List<Guid> order = project.EffectiveCardOrder();
        for (int i = 0; i < order.Count; i++)
        {
            // Every id in the effective order is expected to have a loaded card.
            Keyframe keyframe = ProjectFolderJson.ReadHandedOutCard(project.Cards[order[i]].Text);
            keyframe.StoryboardID = storyboard._id;
            // Sequence is the 1-based position in the card order, not a value read from the card
            // file.
            keyframe.Sequence = i + 1;
            // Each card's baseline is recorded from the text as handed out, at the current store
            // revision.
            store.Baselines.Record(keyframe, ProjectFolderJson.CardText(keyframe), store.Revision);
            storyboard.Keyframes.Add(keyframe);
        }

        // The storyboard's baseline records the card order it was read with.
        store.Baselines.Record(storyboard,
            ProjectFolderJson.NodeText(ProjectFolderJson.StoryboardRecord(storyboard)),
            store.Revision,
            order);
        return storyboard;
    }
}
