using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
/// <summary>
/// Reads the problems `ProjectFolderStore` has already gathered for a presentation, under the store's lock.
/// </summary>
public sealed class ProjectFolderProblemQueries(ProjectFolderStore store) : IProjectFileProblemQueries
{
 /// <summary>
 /// The list is built inside the lock so it is not enumerated after the lock is released.
 /// </summary>
 public Task<IReadOnlyList<ProjectFileProblem>> ForPresentation(Guid presentationID, CancellationToken token = default)
  => Task.FromResult<IReadOnlyList<ProjectFileProblem>>(store.Locked(() => store.ProblemsOfPresentation(presentationID).ToList()));
}
/// <summary>
/// Reads the state of every project folder the store holds.
/// </summary>
public sealed class ProjectFolderQueries(ProjectFolderStore store) : IProjectFolderQueries
{
 public Task<IReadOnlyList<ProjectFolderState>> All(CancellationToken token = default)
  => Task.FromResult(store.States());
}
