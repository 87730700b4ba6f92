/*
 * A list of project folder paths that callers can read, add to, and remove from.
 */
using System.Collections.Generic;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

public interface IProjectFolderList
{
    IReadOnlyList<string> Paths { get; }

    void Add(string projectFolder);
    void Remove(string projectFolder);
}
