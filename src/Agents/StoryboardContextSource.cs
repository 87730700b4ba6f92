using TELTATRO.Agents.Drivers.Context;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.Agents;

/// <summary>
/// Resolves a storyboard's context for the agents of a
/// script running against it.  The bin folder is the
/// storyboard's own, resolved to a path this machine reads
/// off its disk, and the document is the context builder's
/// render of the stored storyboard.
/// </summary>
public sealed class StoryboardContextSource : IAgentOwnerContextSource
{
    private readonly IStoryboardQueries _storyboards;
    private readonly IFileLocalPaths _localPaths;

    public StoryboardContextSource(
        IStoryboardQueries storyboards,
        IFileLocalPaths localPaths) {
        _storyboards = storyboards;
        _localPaths = localPaths;
    }

    public string OwnerKind => "Storyboard";

    public async Task<AgentOwnerContext> Resolve(Guid ownerID, CancellationToken token) {
        // An unknown ID throws rather than giving an empty context.
        var storyboard = await _storyboards.ByID(ownerID, token).ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                $"No storyboard with id {ownerID} exists.");

        // This can create the bin folder on disk, and its "not chosen" or "not found" errors pass
        // straight to the caller.
        string? binFolder = LocalBinFolder.Ensure(_localPaths, storyboard.BinFolder);
        // The document comes from the stored storyboard, not from the folder's files.
        string document = StoryboardContextText.Document(storyboard);

        return new AgentOwnerContext(binFolder, document);
    }
}
