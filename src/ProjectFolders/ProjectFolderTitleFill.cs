using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// Gives a project's cards the titles their words carry, for the cards that have none.
/// </summary>
/// <remarks>
/// A title is only written onto a card that has none and whose words give one; a card that
/// already has a title is left alone.
/// </remarks>
internal static class ProjectFolderTitleFill
{
    /// <summary>Writes a title onto each card that has none, onto the project as read.</summary>
    public static void Run(LoadedProject project, IErrorLogger logger)
    {
        // Copied with ToList first, because the loop assigns into project.Cards and changing a
        // dictionary while enumerating it throws.
        foreach ((Guid cardID, Stored<Keyframe> stored) in project.Cards.Where(pair => !ProjectFolderJson.HasTitle(pair.Value.Text) && KeyframeTitles.Derive(pair.Value.Value).Length > 0).ToList())
        {
            try
            {
                string text = ProjectFolderJson.WithTitle(stored.Text, KeyframeTitles.Derive(stored.Value));
                ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.CardFile(project.Folder, cardID), text);
                // The in-memory card is replaced only after the file write succeeds, so memory
                // matches disk.
                project.Cards[cardID] = new Stored<Keyframe>(text, ProjectFolderJson.ReadCard(text));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access failures are caught. That card keeps its untitled text and
                // the remaining cards are still filled.
                logger.AddWarningToErrorLog($"The card {cardID:D} in {project.Folder} has no title and its file could not be written: {ex.Message}", LogMetaData.None);
            }
        }
    }
}
