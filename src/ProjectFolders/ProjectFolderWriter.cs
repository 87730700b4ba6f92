using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// Writes a new project's records into its folder and returns the project as loaded from what was
/// written.
/// </summary>
internal static class ProjectFolderWriter
{
   public static LoadedProject WriteNew
   (
      string folder,
      DropboxRoots dropbox,
      Presentation presentation,
      Storyboard? storyboard,
      IEnumerable<MediaItem> media
   )
   {
      // Each record is read back through the same reader the application uses, so every record
      // written here has a baseline that is exactly the text on disk.
      string presentationText = ProjectFolderJson.PresentationText(presentation, dropbox);
      // The exact text that was written is kept as the record's baseline.
      ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.PresentationFile(folder), presentationText);

      var project = new LoadedProject(folder, new Stored<Presentation>
      (
         presentationText,
         ProjectFolderJson.ReadPresentation(presentationText, dropbox)
      ));

      // Without a storyboard, no card or storyboard file is written, and the project's storyboard
      // and declared order stay as LoadedProject sets them.
      if (storyboard != null)
      {
         foreach (Keyframe card in storyboard.Keyframes)
         {
            string text = ProjectFolderJson.CardText(card);
            // Cards are written before the storyboard record that lists their IDs, so that record
            // never names a card file not yet written.
            ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.CardFile(folder, card._id), text);
            // Keyed by ID, so a second card with the same ID replaces the first's file and entry.
            project.Cards[card._id] = new Stored<Keyframe>(text, ProjectFolderJson.ReadCard(text));
         }

         List<Guid> cardIDs = storyboard.Keyframes.Select(card => card._id).ToList();
         string storyboardText = ProjectFolderJson.StoryboardText(storyboard, cardIDs);
         ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.StoryboardFile(folder), storyboardText);
         project.Storyboard = new Stored<Storyboard>(storyboardText, ProjectFolderJson.ReadStoryboard(storyboardText).Storyboard);
         // The declared order is the storyboard's own card order.
         project.DeclaredCardOrder = cardIDs;
      }

      // Media is written whether or not there is a storyboard. Empty media writes nothing.
      foreach (MediaItem item in media)
      {
         string text = ProjectFolderJson.MediaText(item);
         ProjectFolderFiles.WriteIfChanged(ProjectFolderPaths.MediaFile(folder, item._id), text);
         project.Media[item._id] = new Stored<MediaItem>(text, ProjectFolderJson.ReadMedia(text));
      }

      return project;
   }
}
