/*
 * Holds the store's record for one project folder: its path, its status and any failure details,
 * and the loaded project when there is one.
 */
namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

internal sealed class ProjectFolderEntry
{
	public ProjectFolderEntry ( string path )
	{
		Path = path;
	}

	public string Path { get; }
	public ProjectFolderStatus Status { get; set; }
	public string Reason { get; set; } = "";
	public string ClashingFolderName { get; set; } = "";
	public IReadOnlyList<ProjectFileProblem> FailureProblems { get; set; } = Array.Empty<ProjectFileProblem>();
	public bool HasMergeConflict { get; set; }
	public LoadedProject? Project { get; set; }

	public ProjectFolderState ToState ()
	{
		// Takes the id, folder name, problems and merge-conflict flag from the loaded project when
		// there is one. Without a project it falls back to the clashing folder name, the failure
		// problems and the entry's own flag.
		return new
			ProjectFolderState
				( Path
				, Status, Reason
				, Project?.Presentation.Value._id
				, Project?.Presentation.Value.FolderName ?? ClashingFolderName
				, Project?.Problems ?? FailureProblems
				)
			{ HasMergeConflict = Project?.HasMergeConflict ?? HasMergeConflict };
	}
}
