using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.DataAccess.Media
{
    /// <summary>The <see cref="IFirstFrameImageWriter"/>: pull a video's first frame off
    /// disk once, maximum side 1920, and store it as the one deterministic
    /// <c>&lt;video&gt;.first-frame.png</c> under the video's OWN bin -- in the same folder
    /// as the video.
    ///
    /// <para>The frame grabber and the local paths are optional. With either absent, the
    /// writer is still constructed but <see cref="IsAvailable"/> is false -- it reports
    /// not-available and never fakes an extract.</para>
    ///
    /// <para>The frame lands through <see cref="IFileCommands.Upload"/>, the file store's own
    /// primitive. A re-extract of the same video first deletes the previous frame, so the
    /// upload is the single write.</para>
    /// </summary>
    public sealed class FirstFrameImageWriter : IFirstFrameImageWriter
    {
        /// <summary>The longest side of the extracted frame.</summary>
        public const int LongestSide = 1920;

        /// <summary>Operator-facing explanation when <see cref="IsAvailable"/> is false.</summary>
        public const string NotAvailableMessage = "This app cannot take a frame from a video.";

        private readonly IVideoFrameGrabber _grabber;
        private readonly IFileLocalPaths _localPaths;
        private readonly IFileQueries _fileQueries;
        private readonly IFileCommands _fileCommands;

        public FirstFrameImageWriter(
            IVideoFrameGrabber grabber,
            IFileLocalPaths localPaths,
            IFileQueries fileQueries,
            IFileCommands fileCommands)
        {
            _grabber = grabber;
            _localPaths = localPaths;
            _fileQueries = fileQueries;
            _fileCommands = fileCommands;
        }

        /// <summary>
        /// This must agree with the guard at the top of Write: both optional dependencies present.
        /// </summary>
        public bool IsAvailable => _grabber != null && _localPaths != null;

        /// <summary>
        /// Preconditions are checked in order before any frame work. Missing dependencies throw
        /// InvalidOperationException, a non-video extension throws ArgumentException, and a file
        /// absent on disk throws FileNotFoundException.
        /// </summary>
        public async Task<FileEntry> Write(string videoRelativePath, CancellationToken token = default)
        {
            if (_grabber == null || _localPaths == null)
            {
                throw new InvalidOperationException(NotAvailableMessage);
            }

            var relativePath = RelativePath.Normalize(videoRelativePath);
            if (FileKindByExtension.Of(relativePath) != FileKind.Video)
            {
                throw new ArgumentException($"{relativePath} is not a video.", nameof(videoRelativePath));
            }
            // An unmappable path and a mapped but missing file both count as not on this computer.
            if (!_localPaths.TryFullPath(relativePath, out var fullPath) || !File.Exists(fullPath))
            {
                throw new FileNotFoundException($"{relativePath} is not on this computer.", relativePath);
            }

            // The grab happens before the old frame is touched, so a failed or cancelled grab
            // leaves any previous frame in place.
            var png = await _grabber.FirstFramePNG(fullPath, LongestSide, token);

            // The frame sits in the video's own folder, under its deterministic name.
            var folder = RelativePath.Parent(relativePath);
            var fileName = FirstFrameFile.NameFor(relativePath);
            // framePath is what the existence check and the delete use. folder plus fileName is
            // where the upload writes.
            var framePath = FirstFrameFile.PathFor(relativePath);

            // Re-extraction overwrites: the previous frame is deleted first.
            if (await _fileQueries.Find(framePath, token) != null)
            {
                await _fileCommands.Delete(framePath, token);
            }

            // A read-only stream over the grabbed bytes. It is disposed only after the awaited
            // upload finishes.
            using (var stream = new MemoryStream(png, writable: false))
            {
                return await _fileCommands.Upload(
                    new FileUpload(folder, fileName, stream, png.Length),
                    progress: null,
                    token: token);
            }
        }
    }
}
