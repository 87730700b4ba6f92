/*
 * Declares read lookups: presentations by ID, all, by status or by folder name, where the single
 * lookups may return null. It also declares the state of every listed project folder and the file
 * problems found for one presentation.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

public interface IPresentationQueries
{
    Task<Presentation?> ByID(Guid id, CancellationToken token = default);
    Task<IReadOnlyList<Presentation>> All(CancellationToken token = default);
    Task<IReadOnlyList<Presentation>> ByStatus(PresentationStatus status, CancellationToken token = default);
    Task<Presentation?> ByFolderName(string folderName, CancellationToken token = default);
}

public interface IProjectFolderQueries
{
    Task<IReadOnlyList<ProjectFolderState>> All(CancellationToken token = default);
}

public interface IProjectFileProblemQueries
{
    Task<IReadOnlyList<ProjectFileProblem>> ForPresentation(Guid presentationID, CancellationToken token = default);
}
