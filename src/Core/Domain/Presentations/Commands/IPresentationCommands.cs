/*
 * Declares writes on presentations: save and delete, events for saves and deletes, commands that
 * open, create, remove and recheck linked project folders, and repairs chosen from
 * ProjectFileRepair. A repair is addressed by presentation ID or by folder path.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;

public interface IPresentationCommands
{
    Task<Presentation> Save(Presentation presentation, CancellationToken token = default);
    Task Delete(Guid id, CancellationToken token = default);
}

/// <summary>Told when a presentation is saved or deleted.</summary>
public interface IPresentationChanges
{
    event Action<Presentation>? Saved;
    event Action<Guid>? Deleted;
}

public interface IProjectFolderCommands
{
    /// <summary>
    /// The returned state's PresentationID is nullable; the example dereferences it only after
    /// seeing a presentation file in the folder.
    /// </summary>
    Task<ProjectFolderState> Open(string folder, CancellationToken token = default);
    Task<Presentation> Create(Presentation presentation, string folder, CancellationToken token = default);
    Task Remove(string folder, CancellationToken token = default);
    Task Recheck(CancellationToken token = default);
}

public interface IProjectFileRepairCommands
{
    Task Repair(Guid presentationID, string file, ProjectFileRepair repair, CancellationToken token = default);
    Task RepairFolder(string folder, string file, ProjectFileRepair repair, CancellationToken token = default);
}
