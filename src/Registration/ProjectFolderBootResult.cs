/*
 * Holds the folder states from boot and turns them into one trace line counting loaded folders
 * against all others.
 */
using System.Collections.Generic;
using System.Linq;

using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.Registration;

public sealed record ProjectFolderBootResult(IReadOnlyList<ProjectFolderState> Folders)
{
	public string TraceLine
	{
		get
		{
			int loaded = Folders.Count(folder => folder.Status is ProjectFolderStatus.Loaded);
			// Any non-Loaded status counts; three folders, one loaded, give 2.
			int problems = Folders.Count - loaded;

			if(problems is 0)
				return $"{loaded} project folder(s) loaded";

			return $"{loaded} project folder(s) loaded, {problems} not loaded (missing, clashing or unreadable)";
		}
	}
}
