using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.VideoProducerContext.Core.Media;

/// <summary>Where a video's first frame is written: "&lt;video&gt;.first-frame.png" in the video's own folder.</summary>
public static class FirstFrameFile
{
    public static string NameFor(string videoRelativePath) => RelativePath.Segments(videoRelativePath).LastOrDefault("") + ".first-frame.png";

    public static string PathFor(string videoRelativePath) => RelativePath.Join(RelativePath.Parent(videoRelativePath), NameFor(videoRelativePath));
}
