using System.Text;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.Media
{
    /// <summary>The shipped default <see cref="IPromptFileWriter"/>: writes the prompt .md into
    /// the <c>prompts</c> folder of the storyboard's <c>BinFolder</c>, UTF-8 without BOM, LF
    /// line endings, through the file store. An existing file of the same name is only
    /// replaced when overwriting is asked for.</summary>
    public sealed class PromptFileWriter : IPromptFileWriter
    {
        private readonly IStoryboardQueries _storyboards;
        private readonly IFileQueries _fileQueries;
        private readonly IFileCommands _fileCommands;
        private readonly IErrorLogger _logger;

        public PromptFileWriter(
            IStoryboardQueries storyboards,
            IFileQueries fileQueries,
            IFileCommands fileCommands,
            IErrorLogger logger)
        {
            _storyboards = storyboards;
            _fileQueries = fileQueries;
            _fileCommands = fileCommands;
            _logger = logger;
        }

        /// <summary>
        /// The name is validated before any store access. Wrote is false only when the name exists
        /// and overwrite is false.
        /// </summary>
        public async Task<PromptFileResult> Write(
            Guid storyboardID,
            string fileName,
            string content,
            bool overwrite,
            CancellationToken token = default)
        {
            ValidateFileName(fileName);

            var storyboard = await _storyboards.ByID(storyboardID, token)
                ?? throw new KeyNotFoundException($"No storyboard with id {storyboardID} exists to write a prompt file for.");

            var binFolder = FileKeys.RequirePlainRelativePath(storyboard.BinFolder, nameof(storyboard.BinFolder));
            if (binFolder.Length == 0)
                throw new InvalidOperationException($"The storyboard {storyboard.FriendlyID} has no bin to write prompt files into.");

            // The prompts folder is a child of the bin.
            var promptsFolder = RelativePath.Join(binFolder, "prompts");
            var relativePath = RelativePath.Join(promptsFolder, fileName);

            // A non-null entry means the name is taken and decides between create and replace.
            var exists = await _fileQueries.Find(relativePath, token) != null;
            if (exists && !overwrite)
            {
                // The name is taken and overwriting was not asked for: report it, write nothing.
                return new PromptFileResult(relativePath, Wrote: false, AlreadyExisted: true);
            }

            // "a\r\nb\rc" becomes "a\nb\nc". With no BOM, the first byte is the first byte of the
            // text.
            var normalized = Utf8WithoutByteOrderMark.GetBytes(content.ReplaceLineEndings("\n"));

            if (!exists)
            {
                // ONE content upload into the prompts folder.
                var created = await Upload(promptsFolder, fileName, normalized, token);
                // Reports the path the store returned, which is the path actually written.
                return new PromptFileResult(created.RelativePath, Wrote: true, AlreadyExisted: false);
            }

            // Replace the existing file: the new text is uploaded first, the old copy is
            // vacated, the new text is written under the original name, and the extra copy
            // is cleaned up.
            var newRelativePath = await Replace(promptsFolder, fileName, relativePath, normalized, token);
            return new PromptFileResult(newRelativePath, Wrote: true, AlreadyExisted: true);
        }

        /// <summary>
        /// New text is stored before anything is deleted. At every step either the original name or
        /// the parked copy holds the text: after step 2 the original is gone, but the parked copy
        /// remains.
        /// </summary>
        private async Task<string> Replace(
            string promptsFolder,
            string fileName,
            string relativePath,
            byte[] bytes,
            CancellationToken token)
        {
            // 1. Park the new text. If the store hands back the original path, the new text
            //    already landed there and nothing else is needed.
            var parked = await Upload(promptsFolder, fileName, bytes, token);
            // If the store wrote in place, deleting relativePath next would destroy the new text.
            // Case-insensitive, so the same path in another casing counts as in place.
            if (string.Equals(parked.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
                return parked.RelativePath;

            // 2. Vacate the current copy's path.
            await _fileCommands.Delete(relativePath, token);

            // 3. Write the fresh copy under the original name.
            FileEntry written;
            // The IOException names the parked path so the caller can recover the text.
            // Cancellation passes through unwrapped.
            try
            {
                written = await Upload(promptsFolder, fileName, bytes, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The fresh copy did not land: the new text is parked and the original path
                // is free -- say so plainly.
                throw new IOException($"{relativePath} could not be written; the new text is saved as {parked.RelativePath}.", ex);
            }

            // 4. Clean up the parked copy.
            try
            {
                // The text is already under its name, so a failed cleanup is only logged and the
                // write still reports success. A stray parked copy remains.
                await _fileCommands.Delete(parked.RelativePath, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.AddToErrorLog(ex, $"The parked copy {parked.RelativePath} of a replaced prompt file could not be deleted.");
            }

            return written.RelativePath;
        }

        private async Task<FileEntry> Upload(string promptsFolder, string fileName, byte[] bytes, CancellationToken token)
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return await _fileCommands.Upload(
                new FileUpload(promptsFolder, fileName, stream, bytes.Length),
                progress: null,
                token: token);
        }

        /// <summary>
        /// "notes.md" passes. "a/b.md", "..", ".md", " .md", "notes.txt" and any name
        /// SafeName.ForFile would alter are rejected.
        /// </summary>
        private static void ValidateFileName(string fileName)
        {
            // A prompt file is a bare .md file name: no path, no traversal, no separators.
            var valid = !string.IsNullOrWhiteSpace(fileName)
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && fileName.IndexOfAny(['/', '\\']) < 0
                && fileName != "."
                && fileName != ".."
                && !Path.IsPathRooted(fileName)
                // ANY non-canonical name refuses rather than naming an ambiguous path.
                && SafeName.ForFile(fileName) == fileName;

            // Only .md files with a non-blank name are prompt files.
            var isMarkdown = fileName?.EndsWith(".md", StringComparison.OrdinalIgnoreCase) == true
                && Path.GetFileNameWithoutExtension(fileName).Trim().Length > 0;

            // A null name fails both checks through the null-conditional and short-circuiting, so
            // it throws ArgumentException rather than NullReferenceException.
            if (!valid || !isMarkdown)
                throw new ArgumentException("The prompt file name must be a single .md file name, not a path.", nameof(fileName));
        }

        private static readonly UTF8Encoding Utf8WithoutByteOrderMark = new(encoderShouldEmitUTF8Identifier: false);
    }
}
