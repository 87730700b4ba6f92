using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations;

/// <summary>
/// Reads the ProjectFolder store.
/// </summary>
public sealed class ProjectFolderPresentationQueries : IPresentationQueries
{
    /// <summary>
    /// The store itself.
    /// </summary>
    private readonly ProjectFolderStore _store;
    
    public ProjectFolderPresentationQueries(ProjectFolderStore store)
    {
        _store = store;
    }
    
    #region queries
    /// <summary>
    /// Matches the presentation's identity.
    /// </summary>
    public Task<Presentation?> ByID(Guid id, CancellationToken token = default)
    {
        // Returns the highest-numbered match, because Read orders by number descending.
        return Task.FromResult(Read(presentation => presentation._id == id).FirstOrDefault());
    }
    
    /// <summary>
    /// Ordered newest first, as the list page keeps shown.
    /// </summary>
    public Task<IReadOnlyList<Presentation>> All(CancellationToken token = default)
    {
        return Task.FromResult<IReadOnlyList<Presentation>>(Read(_ => true));
    }
    
    /// <summary>
    /// Every presentation whose <see cref="Presentation.Status"/> is the given one, newest first.
    /// </summary>
    public Task<IReadOnlyList<Presentation>> ByStatus(PresentationStatus status, CancellationToken token = default)
    {
        return Task.FromResult<IReadOnlyList<Presentation>>(Read(presentation => presentation.Status == status));
    }
    
    /// <summary>
    /// A folder holds one presentation. This compares without the case, so a copied address
    /// still opens its presentation.
    /// </summary>
    public Task<Presentation?> ByFolderName(string folderName, CancellationToken token = default)
    {
        // A name that differs only in letter case still finds the presentation. The comparison is
        // ordinal, so it uses no culture's casing rules.
        return Task.FromResult(Read(presentation =>
                string.Equals(presentation.FolderName, folderName, StringComparison.OrdinalIgnoreCase)).
            FirstOrDefault());
    }
    #endregion
    
    /// <summary>
    /// Reads the projections, translates each match through the presentation's own document and
    /// records it as the baseline at the store's current revision.
    /// </summary>
    private List<Presentation> Read(Func<Presentation, bool> matches)
    {
        // The lock covers filtering, reading and recording the baseline, so each baseline's
        // revision matches the text it was read from.
        return _store.Locked(() => _store.Projects()
            .Where(project => matches(project.Presentation!.Value))
            .OrderByDescending(project => project.Presentation!.Value.Number)
            .Select(project =>
            {
                Presentation presentation = ProjectFolderJson.ReadPresentation(project.Presentation!.Text,
                    _store.Dropbox);
                
                // The baseline records the text that this presentation writes back, not the raw
                // projection text.
                _store.Baselines.Record(presentation,
                    ProjectFolderJson.PresentationText(presentation, _store.Dropbox), _store.Revision);
                
                return presentation;
            }).ToList());
    }
}
