using System;
using System.IO;
namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
/// <summary>
/// Everything that decides where each document lives in a project folder, and which paths are documents at all, kept in one place so its users cannot disagree by a case or a slash about it.
/// <para>
/// `presentation.json` and `storyboard.json` sit at the folder itself and two folders beside them hold one file per card and per media item, each named by its id.
/// </para>
/// </summary>
public static class ProjectFolderPaths
{
 public const String PresentationFileName = "presentation.json";

 public const String StoryboardFileName = "storyboard.json";

 public const String CardsFolderName = "cards";

 public const String MediaFolderName = "media";

 /// <summary>
 /// The one spelling of a folder, so two paths to it compare as the same string.
 /// </summary>
 public static String Normalize(String projectFolder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectFolder.Trim()));

 /// <summary>
 /// Case is ignored, so folders that differ only in case count as the same even on a case-sensitive
 /// file system.
 /// </summary>
 public static Boolean AreSame(String first, String second) => String.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);

 public static String PresentationFile(String projectFolder) => Path.Combine(projectFolder, PresentationFileName);

 public static String StoryboardFile(String projectFolder) => Path.Combine(projectFolder, StoryboardFileName);

 /// <summary>
 /// "D" gives the hyphenated form, so each id has exactly one file name.
 /// </summary>
 public static String CardFile(String projectFolder, Guid cardID) => Path.Combine(projectFolder, CardsFolderName, $"{cardID:D}.json");

 public static String MediaFile(String projectFolder, Guid mediaItemID) => Path.Combine(projectFolder, MediaFolderName, $"{mediaItemID:D}.json");

 public static String CardsFolder(String projectFolder) => Path.Combine(projectFolder, CardsFolderName);

 public static String MediaFolder(String projectFolder) => Path.Combine(projectFolder, MediaFolderName);

 /// <summary>
 /// A document is one of the two JSON files at the folder itself or a JSON file directly inside `cards` or `media`; anything deeper is not.
 /// </summary>
 public static Boolean IsRecordFile(String projectFolder, String fullPath) => IsRecordPath(Path.GetRelativePath(projectFolder, fullPath));

 public static Boolean IsRecordPath(String relativePath)
 {
  // Backslashes are turned into slashes so paths from either separator style split into the same
  // parts.
  var path = relativePath.Replace('\\', '/');
  if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
  var parts = path.Split('/');
  // A path outside the folder starts with ".." or a drive, so it never matches here. The name of a
  // file under cards or media is not checked against a Guid.
  return parts.Length switch
  {
   1 => parts[0].Equals(PresentationFileName, StringComparison.OrdinalIgnoreCase)
    || parts[0].Equals(StoryboardFileName, StringComparison.OrdinalIgnoreCase),
   2 => parts[0].Equals(CardsFolderName, StringComparison.OrdinalIgnoreCase)
    || parts[0].Equals(MediaFolderName, StringComparison.OrdinalIgnoreCase),
   _ => false,
  };
 }
}
