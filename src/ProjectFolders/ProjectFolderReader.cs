using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>Turns a presentation folder into its three records.</summary>
/// <remarks>
/// <para>
/// <b>Read together.</b> A presentation is the project, so the three files are
/// read as one. A record's file name is its identity: the id inside follows it
/// when the file says something else.
/// </para>
/// <para>
/// <b>No write for a file that does not parse.</b> The app keeps the last copy
/// it read and says in plain words what it cannot read; the file stays untouched.
/// </para>
/// </remarks>
internal static class ProjectFolderReader
{
    /// <summary>
    /// Project is null exactly when Failure is set. IsAbsent is true only when the folder has no
    /// presentation.json.
    /// </summary>
    public sealed record Result(
        LoadedProject? Project,
        string? Failure,
        bool IsAbsent = false,
        bool HasMergeConflict = false,
        IReadOnlyList<ProjectFileProblem>? Problems = null);

    private sealed class ReadProblems
    {
        public ReadProblems(string folder)
        {
            CanRestoreFromGit = ProjectFolderGit.CanRestore(folder);
        }

        public List<ProjectFileProblem> Items { get; } = [];

        public bool HasMergeConflict { get; set; }

        /// <summary>
        /// Whether Git history can hold an earlier copy of this folder's files.
        /// <b>Asked per folder</b>, so a second project elsewhere in
        /// Dropbox cannot put an unrelated Dropbox Git history behind this
        /// folder's repair offer.
        /// </summary>
        public bool CanRestoreFromGit { get; }

        /// <summary>
        /// One line per finding, each with the repair that suits it. The Git repair
        /// is offered only where Git has the work.
        /// </summary>
        public void Add(
            string file,
            ProjectFileProblemKind kind,
            Guid? recordID,
            string message,
            bool hasHeldCopy = false,
            string? detail = null) =>
            Items.Add(new ProjectFileProblem(
                file,
                kind,
                recordID,
                message,
                ProjectFileRepairs.For(kind, hasHeldCopy, CanRestoreFromGit, true),
                detail));

        /// <summary>
        /// The problems as they are shown in a refused write, where the repair
        /// offer has no effect — offering one there would put a button beside
        /// a message that says nothing could be saved.
        /// </summary>
        public IReadOnlyList<ProjectFileProblem> WithoutAgent() =>
            [.. Items.Select(problem => problem with
            {
                Repairs = [.. problem.Repairs.Where(repair => repair != ProjectFileRepair.AskAgent)]
            })];
    }

    /// <summary>Reads the folder's three files together.</summary>
    public static Result Read(string folder, DropboxRoots dropbox, LoadedProject? previous)
    {
        // Built first, so that every finding from all three reads offers the Git repair for this
        // folder alone.
        var problems = new ReadProblems(folder);
        var presentationText = ProjectFolderFiles.ReadText(ProjectFolderPaths.PresentationFile(folder));

        // A presentation that does not parse is the whole folder out of reach: the
        // story board and the material hang off it.
        var presentation = (presentationText is null
            ? null
            : Parse("presentation.json", null, presentationText,
                (text, notes) => ProjectFolderJson.ReadPresentation(text, dropbox, notes),
                problems, previous?.Presentation is not null)) ?? previous?.Presentation;

        if (presentation is null)
        {
            // Nothing held to fall back to. Failed, never absent — a left behind
            // folder that still holds other records must not be read as free.
            if (presentationText is not null)
            {
                // Reaching here means Parse caught an error on presentation.json and nothing was
                // held, so Failed finds the problem line it needs.
                return Failed(problems);
            }

            return new Result(null, "The folder has no presentation.json.", IsAbsent: true);
        }

        var project = new LoadedProject(folder, presentation);

        var storyboardText = ProjectFolderFiles.ReadText(ProjectFolderPaths.StoryboardFile(folder));
        if (storyboardText is not null)
        {
            var storyboard = Parse("storyboard.json", null, storyboardText,
                ProjectFolderJson.ReadStoryboard, problems, previous?.Storyboard is not null);
            if (storyboard is not null)
            {
                project.Storyboard = new Stored<Storyboard>(storyboard.Text, storyboard.Value.Storyboard);
                project.DeclaredCardOrder = storyboard.Value.CardOrder;
            }
            else if (previous?.Storyboard is not null)
            {
                project.Storyboard = previous.Storyboard;
                project.DeclaredCardOrder = previous.DeclaredCardOrder;
            }
            else
            {
                // A storyboard that does not parse and has no held copy fails the whole read, even
                // though the presentation parsed. A missing storyboard.json does not fail it: the
                // project then simply has no storyboard.
                return Failed(problems);
            }
        }

        ReadRecords(ProjectFolderPaths.CardsFolder(folder), "cards", ProjectFolderJson.ReadCard,
            card => card._id, card => $"Shot {card.ShotName()}",
            project.Cards, previous?.Cards, problems);
        ReadRecords(ProjectFolderPaths.MediaFolder(folder), "media", ProjectFolderJson.ReadMedia,
            item => item._id, _ => null,
            project.Media, previous?.Media, problems);

        // Reached only on success. Notes from files that did parse are kept here with the project.
        project.ReadProblems = problems.Items;
        project.HasMergeConflict = problems.HasMergeConflict;
        return new Result(project, null);
    }

    /// <summary>
    /// The words that tell a page the folder already holds a presentation — naming
    /// it where it can be read — for a page that fills the same folder twice.
    /// </summary>
    public static string AlreadyHolds(string folder, DropboxRoots dropbox)
    {
        try
        {
            // No previous copy is passed, so a presentation that does not parse yields no name and
            // the general sentence below is used.
            var presentation = Read(folder, dropbox, previous: null).Project?.Presentation.Value;

            if (presentation is not null)
            {
                return $"That folder already holds {presentation.FriendlyID} {presentation.Prospect}. "
                       + "Open it from the Presentations page, or choose a different folder.";
            }
        }
        catch (IOException)
        {
        }

        return "The folder " + folder + " already holds a presentation. "
               + "Open it from the Presentations page, or choose a different folder.";
    }

    /// <summary>
    /// Every caller reaches this only after Parse has added an Unreadable or ConflictMarkers line,
    /// so First always finds one. The Agent repair is stripped because no project comes back to
    /// repair.
    /// </summary>
    private static Result Failed(ReadProblems problems)
    {
        // The warning headline names the first problem written that states its file.
        var named = problems.Items.First(problem =>
            problem.Kind is ProjectFileProblemKind.Unreadable or ProjectFileProblemKind.ConflictMarkers);
        return new Result(
            null,
            named.File + ": " + named.Message,
            HasMergeConflict: problems.HasMergeConflict,
            Problems: problems.WithoutAgent());
    }

    /// <summary>
    /// Reads a folder whose files are one record each, file name the id.
    /// </summary>
    /// <remarks>
    /// The id of a file that does not parse is not lost: the file name already
    /// said which record it is, so the one held for that id stays.
    /// </remarks>
    private static void ReadRecords<T>(
        string recordsFolder,
        string label,
        Func<string, List<JsonNote>, T> read,
        Func<T, Guid> idOf,
        Func<T, string?> nameOf,
        Dictionary<Guid, Stored<T>> into,
        Dictionary<Guid, Stored<T>>? previous,
        ReadProblems problems)
    {
        if (!Directory.Exists(recordsFolder))
        {
            return;
        }

        // The file system gives no fixed order, so the names are sorted. That keeps the problem
        // list in the same order from one read to the next.
        foreach (var file in Directory.EnumerateFiles(recordsFolder, "*.json")
                     .OrderBy(static file => file, StringComparer.OrdinalIgnoreCase))
        {
            var name = label + "/" + Path.GetFileName(file);
            var text = ProjectFolderFiles.ReadText(file);
            // A file whose text cannot be read is left out without a problem line. Any held copy
            // for it is dropped too.
            if (text is null)
            {
                continue;
            }

            // Only the hyphenated 8-4-4-4-12 form is taken, so a name in braces or without hyphens
            // is stranded.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out var recordID))
            {
                problems.Add(name, ProjectFileProblemKind.StrandedRecord, null,
                    "The file name is not a record id, so the app leaves this file out.");
                continue;
            }

            // The held record's name, for example "Shot 12", words the unreadable message for that
            // card. Media has no name, so it falls back to "This file".
            var hasHeldCopy = previous is not null && previous.ContainsKey(recordID);
            var heldName = hasHeldCopy ? nameOf(previous![recordID].Value) : null;

            var stored = Parse(name, recordID, text, read, problems, hasHeldCopy, heldName);
            if (stored is null)
            {
                if (hasHeldCopy)
                {
                    // The held record stays under the same id, so a bad file never removes a
                    // record the app already had.
                    into[recordID] = previous![recordID];
                }

                continue;
            }

            var contentID = idOf(stored.Value);
            if (contentID != recordID)
            {
                // The file name is the identity; the _id inside follows it, so
                // what the app reports about the record is the file's name.
                var what = contentID == Guid.Empty ? "no usable _id" : $"the _id {contentID:D}";
                // Guid.Empty is worded as "no usable _id" rather than shown as an id of zeros.
                problems.Add(name, ProjectFileProblemKind.FileNameDoesNotMatchContent, recordID,
                    $"The file name is {recordID:D} but the file holds {what}. The app uses the file name.");
                // The corrected text is parsed again into a throwaway note list. The notes from
                // the first parse are already on the list and would otherwise appear twice.
                var corrected = ProjectFolderJson.WithID(stored.Text, recordID);
                stored = new Stored<T>(corrected, read(corrected, []));
            }

            into[recordID] = stored;
        }
    }

    /// <summary>
    /// Parses one file, or names why it will not be read. The warning line comes
    /// from a catchable exception — the file is never the reason the app stops.
    /// </summary>
    private static Stored<T>? Parse<T>(
        string name,
        Guid? recordID,
        string text,
        Func<string, List<JsonNote>, T> read,
        ReadProblems problems,
        bool hasHeldCopy,
        string? heldName = null)
    {
        var notes = new List<JsonNote>();
        try
        {
            var value = read(text, notes);
            // Notes are added only once read returns. If read throws, whatever it noted so far is
            // dropped and the catch writes the single line.
            foreach (var note in notes)
            {
                problems.Add(name, note.Kind, recordID, note.Message);
            }

            return new Stored<T>(text, value);
        }
        catch (Exception error) when (
            error is JsonException or InvalidOperationException or NotSupportedException)
        {
            // Git's own markers living in the file are a normal state after a
            // merge, not a damaged document: say so, and say what to do about it.
            var isConflict = HoldsConflictMarker(text);
            if (isConflict)
            {
                problems.HasMergeConflict = true;
            }

            // A conflict gets its own wording instead of the parser's reason, because the parser's
            // message would only describe the markers as bad JSON.
            var unreadable = isConflict
                ? "Git left conflict markers in this file."
                : UnreadableFileWords.Sentence(heldName ?? "This file", error);
            problems.Add(name,
                isConflict ? ProjectFileProblemKind.ConflictMarkers : ProjectFileProblemKind.Unreadable,
                recordID,
                hasHeldCopy
                    ? unreadable + " The app keeps using the last copy it could read."
                    : unreadable,
                hasHeldCopy,
                Sentence(error.Message));
            return null;
        }
    }

    /// <summary>The message, trimmed and ending with a full stop.</summary>
    private static string Sentence(string message) =>
        !message.Trim().EndsWith('.') ? message.Trim() + "." : message.Trim();

    private static bool HoldsConflictMarker(string text) =>
        text.StartsWith("<<<<<<<", StringComparison.Ordinal) ||
        text.Contains("\n<<<<<<<", StringComparison.Ordinal);
}
