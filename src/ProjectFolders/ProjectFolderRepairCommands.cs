using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>Carries out the repairs that <see cref="ProjectFileRepair"/> names — every one but <see cref="ProjectFileRepair.DuplicatesTheAsset"/>
/// and <see cref="ProjectFileRepair.ReencodeTheSource"/>, which the host carries out.</summary>
public sealed class ProjectFolderRepairCommands : IProjectFileRepairCommands
{
    private readonly ProjectFolderStore _store;
    private readonly IErrorLogger _logger;
    private readonly ProjectFolderStoryboardQueries _storyboardQueries;
    private readonly ProjectFolderStoryboardCommands _storyboardCommands;

    public ProjectFolderRepairCommands(ProjectFolderStore store, IErrorLogger logger)
    {
        _store = store;
        _logger = logger;
        _storyboardQueries = new ProjectFolderStoryboardQueries(store);
        _storyboardCommands = new ProjectFolderStoryboardCommands(store);
    }


    /// <inheritdoc />
    public Task Repair(Guid presentationID, string file, ProjectFileRepair repair, CancellationToken token = default)
    {
        (string folder, List<ProjectFileProblem> problems) = _store.Locked(() =>
        {
            LoadedProject project = _store.ProjectOfPresentation(presentationID)
                ?? throw new KeyNotFoundException($"No presentation with id {presentationID} is open.");
            // Problems are matched on the exact file string, with '/' separators as the caller
            // gives it.
            return (project.Folder, project.Problems.Where(problem => problem.File == file).ToList());
        });

        Apply(folder, file, repair, problems, isLoaded: true);
        return Task.CompletedTask;
    }


    /// <inheritdoc />
    public Task RepairFolder(string projectFolder, string file, ProjectFileRepair repair, CancellationToken token = default)
    {
        // A folder that is not loaded can only be restored from git.
        if (repair != ProjectFileRepair.RestoreFromGit)
            throw new ArgumentException($"{repair} needs a loaded presentation. A folder that did not load can only be restored from git.", nameof(repair));

        string folder = ProjectFolderPaths.Normalize(projectFolder);
        ProjectFolderState? state = _store.States().FirstOrDefault(state => ProjectFolderPaths.AreSame(state.Path, folder));

        // An unknown folder gives no problems, so Apply returns without changing anything.
        List<ProjectFileProblem> problems = state?.Problems.Where(problem => problem.File == file).ToList() ?? [];

        Apply(folder, file, repair, problems, isLoaded: false);
        return Task.CompletedTask;
    }


    private void Apply(string folder, string file, ProjectFileRepair repair,
        IReadOnlyList<ProjectFileProblem> problems, bool isLoaded)
    {
        // Host repairs are refused before the path is checked or any file is touched.
        if (repair is ProjectFileRepair.DuplicatesTheAsset or ProjectFileRepair.ReencodeTheSource)
            throw new ArgumentException($"{repair} is carried out by the host, not the store.", nameof(repair));

        // File names use '/' and are turned into a path for the running platform.
        string path = Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar));

        if (!ProjectFolderPaths.IsRecordFile(folder, path))
            throw new ArgumentException(file + " is not a record file of the project folder.", nameof(file));

        // No problems → the file was never flagged → nothing to repair.
        if (problems.Count == 0)
            return;

        // The repair has to be among those offered by at least one of the file's problems.
        if (!problems.Any(problem => problem.Repairs.Contains(repair)))
            throw new InvalidOperationException($"{repair} is not offered for {file}.");

        try
        {
            // Only the git restore runs outside the store lock. The other repairs edit loaded
            // records and so run inside it.
            if (repair == ProjectFileRepair.RestoreFromGit)
                ProjectFolderGit.Restore(folder, file);
            else
                _store.Locked(() => ApplyToLoaded(folder, file, path, repair));

            // The reload or recheck rebuilds the file's problems, so a repaired file stops being
            // offered repairs.
            if (isLoaded)
                _store.Reload(folder);
            else // The folder is not loaded, so it is checked again.
                _store.Recheck();

            // The success line is written only after the reload or recheck. If that step throws,
            // the file may already be changed yet the repair is logged as failed.
            _logger.AddToSystemLog($"Repair {repair} was applied to {file} in the project folder {folder}.", LogMetaData.None);
        }
        catch (Exception exception)
        {
            _logger.AddToErrorLog(exception, $"Repair {repair} of {file} in the project folder {folder} failed.", LogMetaData.None);
            // The failure is logged and still reaches the caller.
            throw;
        }
    }


    private void ApplyToLoaded(string folder, string file, string path, ProjectFileRepair repair)
    {
        // This throws if the project was unloaded after its problems were taken.
        LoadedProject project = _store.Projects().First(candidate => ProjectFolderPaths.AreSame(candidate.Folder, folder));

        switch (repair)
        {
            case ProjectFileRepair.UseHeldCopy:
                string? heldText = HeldText(project, file)
                    ?? throw new InvalidOperationException($"The app holds no earlier copy of {file}.");
                ProjectFolderFiles.WriteIfChanged(path, heldText);
                break;

            case ProjectFileRepair.RenameToMatchID:
                // The record is given the ID its file name holds.
                string json = ProjectFolderFiles.ReadText(path) ?? throw new FileNotFoundException(file);
                // The file name must be a hyphenated GUID ("D" format), or ParseExact throws
                // before anything is written.
                ProjectFolderFiles.WriteIfChanged(path, ProjectFolderJson.WithID(json, Guid.ParseExact(Path.GetFileNameWithoutExtension(path), "D")));
                break;

            case ProjectFileRepair.GiveANewID:
                GiveNewIDs(project);
                break;

            case ProjectFileRepair.RemoveTheLink:
                DropDeadLinks(project, file);
                break;

            case ProjectFileRepair.KeepAsRead:
                KeepAsRead(project, file, path);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(repair), repair, "This repair is not carried out by the store.");
        }
    }


    /// <summary>The copy the app holds of a file — the record file (<c>presentation.json</c>, <c>storyboard.json</c>),
    /// a card (<c>cards/{id}.json</c>), or a media file — or null if the app does not hold one.</summary>
    private static string? HeldText(LoadedProject project, string file)
    {
        if (file == "presentation.json")
            return project.Presentation.Text;

        if (file == "storyboard.json")
            return project.Storyboard?.Text;

        // Only card and media files have GUID names, so any other name has no held copy.
        if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out Guid id))
            return null;

        // The "cards/" prefix is matched ignoring case, while the two record names are matched
        // exactly.
        return file.StartsWith("cards/", StringComparison.OrdinalIgnoreCase)
            ? project.Cards.GetValueOrDefault(id)?.Text
            : project.Media.GetValueOrDefault(id)?.Text;
    }


    /// <summary>Gives the storyboard new IDs and saves it when that changed anything.</summary>
    private void GiveNewIDs(LoadedProject project)
    {
        Storyboard storyboard = _storyboardQueries.ByID(project.Storyboard!.Value._id).Result
            ?? throw new InvalidOperationException("The storyboard is not open.");

        if (ProjectFolderLinks.GiveNewIDs(storyboard))
            _storyboardCommands.Save(storyboard).Wait();
    }


    /// <summary>Drops the links that point at no known media — from the storyboard or from one card — and saves
    /// what changed. When there is nothing to drop, nothing is rewritten.</summary>
    private void DropDeadLinks(LoadedProject project, string file)
    {
        Storyboard storyboard = _storyboardQueries.ByID(project.Storyboard!.Value._id).Result
            ?? throw new InvalidOperationException("The storyboard is not open.");

        // Here a link is dead when it names no media the loaded project holds.
        HashSet<Guid> mediaIDs = project.Media.Keys.ToHashSet();

        if (file == "storyboard.json")
        {
            if (ProjectFolderLinks.DropDeadLinks(storyboard, mediaIDs))
                _storyboardCommands.Save(storyboard).Wait();
        }
        else
        {
            // A card file whose ID matches no keyframe makes First throw, and nothing is saved.
            Keyframe keyframe = storyboard.Keyframes.First(keyframe => keyframe._id ==
                Guid.ParseExact(Path.GetFileNameWithoutExtension(file), "D"));

            if (ProjectFolderLinks.DropDeadLinks(keyframe, storyboard, mediaIDs))
                _storyboardCommands.SaveKeyframe(keyframe).Wait();
        }
    }


    /// <summary>Takes a file as the app read it: the record is written out restamped, unless its text would not change.
    /// A card is saved again from the open storyboard.</summary>
    private void KeepAsRead(LoadedProject project, string file, string path)
    {
        if (file == "presentation.json")
        {
            WriteStamped(path, project.Presentation.Text,
                ProjectFolderJson.ReadPresentation(project.Presentation.Text, _store.Dropbox),
                presentation => ProjectFolderJson.PresentationText(presentation, _store.Dropbox));
            return;
        }

        if (file == "storyboard.json")
        {
            (Storyboard storyboard, IReadOnlyList<Guid> order) = ProjectFolderJson.ReadStoryboard(project.Storyboard!.Text, default);
            WriteStamped(path, project.Storyboard!.Text, storyboard, record => ProjectFolderJson.StoryboardText(record, order));
            return;
        }

        if (file.StartsWith("cards/", StringComparison.OrdinalIgnoreCase))
        {
            Guid cardID = Guid.ParseExact(Path.GetFileNameWithoutExtension(file), "D");
            Storyboard storyboard = _storyboardQueries.ByID(project.Storyboard!.Value._id).Result
                ?? throw new InvalidOperationException("The storyboard is not open.");
            _storyboardCommands.SaveKeyframe(storyboard.Keyframes.First(keyframe => keyframe._id == cardID)).Wait();

            return;
        }

        // Any other record file is a media item.
        string? text = HeldText(project, file);

        WriteStamped(path, text, ProjectFolderJson.ReadMedia(text), ProjectFolderJson.MediaText);
    }


    /// <summary>Writes a record restamped, or leaves the file alone when the record's text is the text the app holds.</summary>
    private void WriteStamped<TRecord>(string path, string heldText, TRecord record, Func<TRecord, string> toText)
        where TRecord : AuditedEntity
    {
        // The comparison must run before the stamp: stamping changes the audit fields, so text
        // made after it would never equal the held text, and an unchanged record would be
        // rewritten.
        if (toText(record) == heldText)
            return;

        // The record already exists in the folder, so it is stamped as an update, not as new.
        AuditStamp.Apply(record, isNew: false, _store.Clock);
        ProjectFolderFiles.WriteIfChanged(path, toText(record));
    }
}
