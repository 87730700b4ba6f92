/*
 * Builds the agent context for a presentation: it loads the presentation, the selected storyboard,
 * and, when project folder queries were supplied, a project files summary, then pairs a local bin
 * folder with text composed from all three. Resolve is the entry point. FilesOf returns null when
 * project folder support is not wired in or no loaded folder belongs to the presentation; that
 * null is passed to Compose and leaves AdditionalDirectories empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Agents.Drivers.Context;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.Agents;

public sealed class PresentationContextSource : IAgentOwnerContextSource
{
    private readonly IPresentationQueries _presentations;
    private readonly IStoryboardQueries _storyboards;
    private readonly IFileLocalPaths _localPaths;
    private readonly IMediaItemQueries _media;
    /// <summary>
    /// This field and _problems default to null in the constructor; if either is null, no project
    /// files are added to the context.
    /// </summary>
    private readonly IProjectFolderQueries _projectFolders;
    private readonly IProjectFileProblemQueries _problems;

    public PresentationContextSource(
        IPresentationQueries presentations,
        IStoryboardQueries storyboards,
        IFileLocalPaths localPaths,
        IMediaItemQueries media,
        IProjectFolderQueries projectFolders = null,
        IProjectFileProblemQueries problems = null)
    {
        _presentations = presentations;
        _storyboards = storyboards;
        _localPaths = localPaths;
        _media = media;
        _projectFolders = projectFolders;
        _problems = problems;
    }

    public string OwnerKind => "Presentation";

    public async Task<AgentOwnerContext> Resolve(System.Guid ownerID, CancellationToken token)
    {
        // An unknown ID throws KeyNotFoundException instead of producing an empty context.
        var presentation = await _presentations.ByID(ownerID, token).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No presentation with id {ownerID} exists.");
        // The storyboard is looked up only when the presentation has one selected; otherwise
        // Compose receives null.
        var storyboard = presentation.StoryboardID is { } selected
            ? await _storyboards.ByID(selected, token).ConfigureAwait(false)
            : null;
        var projectFiles = await FilesOf(presentation, token).ConfigureAwait(false);
        // The bin folder is derived from the presentation's FolderName and passed through
        // LocalBinFolder.Ensure before the context is built.
        var context = new AgentOwnerContext(
            LocalBinFolder.Ensure(
                _localPaths,
                PresentationBins.Folder(presentation.FolderName)),
            PresentationContextText.Compose(presentation, storyboard, projectFiles));
        // Only a loaded project folder is exposed to the agent as an extra directory.
        context.AdditionalDirectories = projectFiles is not null
            ? [projectFiles.Folder]
            : System.Array.Empty<string>();

        return context;
    }

    private async Task<ProjectFilesContext> FilesOf(Presentation presentation, CancellationToken token)
    {
        if (_projectFolders is null || _problems is null) return null;
        var folders = await _projectFolders.All(token).ConfigureAwait(false);
        // Only the first folder that is linked to this presentation and has Loaded status counts;
        // folders in any other status are ignored.
        var state = folders.FirstOrDefault(candidate =>
            candidate.PresentationID == presentation._id
            && candidate.Status == ProjectFolderStatus.Loaded);
        if (state is null) return null;
        var problems = await _problems.ForPresentation(presentation._id, token).ConfigureAwait(false);
        // ToList makes the result mutable so that storyboard media can be appended after the
        // presentation's own media.
        var media = (await _media.ForOwner("Presentation", presentation._id, token).ConfigureAwait(false))
            .ToList();
        if (presentation.StoryboardID is { } storyboardID)
            media.AddRange(await _media.ForOwner("Storyboard", storyboardID, token).ConfigureAwait(false));
        // The context carries the folder path, problems, media and bin folder, with RecordKeys set
        // to the full key catalog.
        return new(state.Path, problems, media, PresentationBins.Folder(presentation.FolderName))
        {
            RecordKeys = PlanFileKeyCatalog.All
        };
    }
}
