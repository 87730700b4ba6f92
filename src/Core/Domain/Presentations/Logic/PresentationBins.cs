using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

public static class PresentationBins
{
    /// <summary>A presentation's bin in the file store.</summary>
    public static string Folder(string folderName) => "Presentations/" + folderName;

    /// <summary>A new presentation's folder name, once its number is set: its number and prospect, safe as one path segment.</summary>
    public static string MintFolderName(Presentation presentation) =>
        SafeName.ForFile(string.IsNullOrWhiteSpace(presentation.Prospect)
            ? presentation.FriendlyID
            : $"{presentation.FriendlyID} {presentation.Prospect.Trim()}");
}

public static class VideoProjectSteps
{
    /// <summary>The steps of making a video, new on every call.</summary>
    public static List<PresentationStep> Defaults() =>
        [.. new[] { "Brief", "Storyboard", "Pictures", "Clips", "Edit", "Deliver" }.Select(name => new PresentationStep { _id = Guid.NewGuid(), Name = name })];
}
