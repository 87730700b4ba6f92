/*
 * Reads storyboards in three ways: one by its id, all of them, or one by its bin folder.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

public interface IStoryboardQueries
{
    Task<Storyboard?> ByID(Guid id, CancellationToken token = default);
    Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default);
    Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default);
}
