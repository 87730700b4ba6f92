using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.VideoProducerContext.Core.Media;

/// <summary>Brings a bin's media rows in line with the files found there.</summary>
public interface IMediaOverlayApply
{
    Task<int> Apply(string folder, string ownerKind, Guid ownerID, IReadOnlyList<FileEntry> files, CancellationToken token = default);
}

/// <summary>Lists a bin's files and applies them to its media rows.</summary>
public interface IMediaOverlayReconciler
{
    Task<int> Reconcile(string ownerKind, Guid ownerID, string binFolder, CancellationToken token = default);
}

public interface IFirstFrameImageWriter
{
    bool IsAvailable { get; }
    Task<FileEntry> Write(string videoRelativePath, CancellationToken token = default);
}

/// <summary>Decodes a video's first frame (handed in by the caller).</summary>
public interface IVideoFrameGrabber
{
    Task<byte[]> FirstFramePNG(string fullPath, int longestSide, CancellationToken token = default);
}

public interface IPromptFileWriter
{
    Task<PromptFileResult> Write(Guid storyboardID, string fileName, string content, bool overwrite, CancellationToken token = default);
}

public sealed record PromptFileResult(string RelativePath, bool Wrote, bool AlreadyExisted);
