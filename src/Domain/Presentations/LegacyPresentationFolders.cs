using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations
{
	/// <summary>
	/// Fills in the content folder of presentations that have none: a presentation whose <c>FolderName</c> matches a folder
	/// under the old content root's <c>Presentations/</c> gets that folder and is saved. A presentation with no matching
	/// folder keeps an empty content folder.
	/// </summary>
	public static class LegacyPresentationFolders
	{
		/// <summary>
		/// Fills every content folder left empty, where the old content root has a match by name.
		/// </summary>
		/// <param name="queries">The presentation reads.</param>
		/// <param name="commands">The presentation writes.</param>
		/// <param name="legacyRoot">The old content root's folder, or null/empty when it is unknown.</param>
		/// <param name="token">The cancellation token.</param>
		/// <returns>The number of presentations filled.</returns>
		public static async Task<int> Fill(IPresentationQueries queries, IPresentationCommands commands, string legacyRoot, CancellationToken token = default)
		{
			// With no old root there is nothing to look in, so presentations aren't even read.
			if (string.IsNullOrWhiteSpace(legacyRoot))
				return 0;
			var filled = 0;
			var presentations = await queries.All(token).ConfigureAwait(false);
			foreach (var presentation in presentations)
			{
				// A presentation that already has a content folder is never overwritten.
				if (string.IsNullOrWhiteSpace(presentation.ContentRootPath) == false)
					continue;
				var candidate = Path.Combine(legacyRoot, "Presentations", presentation.FolderName);
				if (Directory.Exists(candidate) == false)
					continue;
				presentation.ContentRootPath = candidate;
				// Each presentation is saved as soon as it matches. If a save throws, the ones
				// saved before it stay saved.
				await commands.Save(presentation, token).ConfigureAwait(false);
				filled++;
			}
			return filled;
		}
	}
}
