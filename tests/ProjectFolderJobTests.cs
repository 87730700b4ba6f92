/*
 * Integration tests for the project-folder back end, where a presentation is a folder of JSON
 * files: presentation.json, storyboard.json with its cardOrder, one file per card under cards and
 * one per media item under media. Tests build folders on disk with Write, Edit and Project, list
 * them in host.Folders or create them through IProjectFolderCommands, and then open the back end
 * and drive its commands and queries. Calling Reload on ProjectFolderStore makes the store read a
 * folder again after a test has changed it behind the store's back. This is how merging of disk
 * edits, problem detection and repairs are exercised. The problem test runs git where it can be
 * started, and the last test waits on the store noticing a file change.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
using Xunit;
using static TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model.ProjectFolderStatus;

namespace DataAccess.Tests;

public class ProjectFolderJobTests
{
    /// <summary>
    /// A string is written as is, so tests can place malformed JSON or conflict markers. Any other
    /// object goes through JsonSerializer with default options, which keeps the lower-case property
    /// names of the anonymous types.
    /// </summary>
    private static void Write(string path, object record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, record as string ?? JsonSerializer.Serialize(record));
    }

    /// <summary>
    /// Parses the whole file and throws if it is not JSON.
    /// </summary>
    private static JsonNode Read(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>
    /// Sets one top-level key, adding it if absent, and rewrites the file with all other keys kept.
    /// </summary>
    private static void Edit(string path, string key, JsonNode value)
    {
        var node = Read(path);
        node[key] = value;
        Write(path, node.ToJsonString());
    }

    /// <summary>A folder holding just a presentation.json.</summary>
    private static string Project(Host host, string name, Guid? id = null)
    {
        // Writes presentation.json with number 1 and with prospect and folderName both equal to
        // name. Passing id lets two folders carry the same _id.
        var folder = Path.Combine(host.Work, name);
        Write(Path.Combine(folder, "presentation.json"), new { _id = id ?? Guid.NewGuid(), number = 1, prospect = name, folderName = name });
        return folder;
    }

    [Fact]
    public async Task Boot_loads_every_listed_folder_and_counts_those_that_did_not_load()
    {
        await using var host = new Host();
        // good and copy share one id, absent is never created, and empty has no presentation.json.
        var id = Guid.NewGuid();
        host.Folders.Add(Project(host, "good", id));
        host.Folders.Add(Project(host, "copy", id));
        host.Folders.Add(Path.Combine(host.Work, "absent"));
        host.Folders.Add(Directory.CreateDirectory(Path.Combine(host.Work, "empty")).FullName);

        var boot = await host.OpenProjectFolders();

        // Statuses come back in listing order: good loads, copy clashes with its id as Duplicate,
        // and the last two are Absent and NotAProject.
        Assert.Equal([Loaded, Duplicate, Absent, NotAProject], boot.Folders.Select(folder => folder.Status));
        Assert.Equal("1 project folder(s) loaded, 3 not loaded (missing, clashing or unreadable)", boot.TraceLine);
        // Only the loaded folder's presentation can be queried.
        Assert.Equal("good", (await host.Get<IPresentationQueries>().All()).Single().Prospect);
    }

    [Fact]
    public async Task Project_folder_commands_create_open_recheck_and_remove()
    {
        await using var host = new Host();
        var dropbox = Directory.CreateDirectory(Path.Combine(host.Work, "Dropbox")).FullName;
        var info = Path.Combine(host.Work, "info.json");
        // info.json names a personal folder. Create then stores a content root under it as a
        // token-prefixed path, and queries expand it back to the full path.
        Write(info, new { personal = new { path = dropbox } });
        await host.OpenProjectFolders(info);
        var commands = host.Get<IProjectFolderCommands>();

        var folder = Path.Combine(host.Work, "made");
        var content = Path.Combine(dropbox, "Prod", "pics");
        var made = await commands.Create(new Presentation { Prospect = "Acme", ContentRootPath = content }, folder);
        var file = Read(Path.Combine(folder, "presentation.json"));
        // The first presentation gets Number 1 and the folder name PRES-01 followed by the
        // prospect.
        Assert.Equal((1, "PRES-01 Acme"), (made.Number, (string)file["folderName"]!));
        Assert.Equal("{Dropbox}/Prod/pics", (string)file["contentRootPath"]!);
        // Create also writes a non-empty steps array.
        Assert.NotEmpty(file["steps"]!.AsArray());
        Assert.Equal(content, (await host.Get<IPresentationQueries>().ByID(made._id))!.ContentRootPath);
        Assert.Contains(folder, host.Folders.Paths);

        var empty = Directory.CreateDirectory(Path.Combine(host.Work, "empty")).FullName;
        // Open reports Absent for a missing path. For an empty folder it reports NotAProject, with
        // a reason naming presentation.json, and the folder is not added to the list.
        Assert.Equal(Absent, (await commands.Open(Path.Combine(host.Work, "nowhere"))).Status);
        var refused = await commands.Open(empty);
        Assert.Equal(NotAProject, refused.Status);
        Assert.Contains("presentation.json", refused.Reason);
        Assert.DoesNotContain(empty, host.Folders.Paths);

        // A folder that fails to load stays listed and loads on Recheck once mended.
        var broken = Path.Combine(host.Work, "broken");
        // Invalid JSON in presentation.json makes Open report Failed.
        Write(Path.Combine(broken, "presentation.json"), "{ not json");
        Assert.Equal(Failed, (await commands.Open(broken)).Status);
        // Project overwrites the broken file with valid content before Recheck.
        Project(host, "broken");
        await commands.Recheck();
        var all = await host.Get<IProjectFolderQueries>().All();
        Assert.Equal([Loaded, Loaded], all.Select(state => state.Status));

        // Remove drops the folder from the list and the queries but leaves its files on disk.
        await commands.Remove(broken);
        Assert.Equal(folder, (await host.Get<IProjectFolderQueries>().All()).Single().Path);
        Assert.DoesNotContain(broken, host.Folders.Paths);
        Assert.True(File.Exists(Path.Combine(broken, "presentation.json")));
    }

    [Fact]
    public async Task Storyboards_live_in_their_folder_and_a_disk_edit_since_the_read_is_merged()
    {
        await using var host = new Host();
        var folder = Project(host, "Acme");
        Guid board = Guid.NewGuid(), first = Guid.NewGuid();
        // cardOrder holds one card id, and that card's file has a prompt but no title.
        Write(Path.Combine(folder, "storyboard.json"), new { _id = board, number = 1, title = "T", binFolder = "Presentations/Acme", cardOrder = new[] { first } });
        Write(Path.Combine(folder, "cards", $"{first}.json"), new { _id = first, prompt = "A dog runs" });
        host.Folders.Add(folder);
        await host.OpenProjectFolders();
        string CardFile(Guid id) => Path.Combine(folder, "cards", $"{id}.json");
        // Opening the folder writes a title, taken from the prompt, back into the card file.
        Assert.Equal("A dog runs", (string)Read(CardFile(first))["title"]!);

        var commands = host.Get<IStoryboardCommands>();
        var queries = host.Get<IStoryboardQueries>();
        var read = (await queries.ByBinFolder("Presentations/Acme"))!;
        read.Keyframes.Add(new Keyframe { Prompt = "B" });
        // Saving with an added keyframe writes its card file and appends its id to cardOrder.
        await commands.Save(read);
        var second = read.Keyframes[1]._id;
        var added = await commands.SaveKeyframe(new Keyframe { StoryboardID = board, Prompt = "C", Sequence = 1 });
        // Moving to position 9, past the end of three cards, leaves the added card last.
        await commands.MoveKeyframe(added._id, 9);
        Assert.Equal([first.ToString(), second.ToString(), added._id.ToString()],
            Read(Path.Combine(folder, "storyboard.json"))["cardOrder"]!.AsArray().Select(id => (string)id!));
        Assert.True(File.Exists(CardFile(second)));

        // read is taken before the disk edits below, so the Save after Reload has to merge them.
        read = (await queries.ByID(board))!;
        // Behind the store, the title and the first card's notes change, and a new card file is
        // placed at the head of cardOrder.
        Edit(Path.Combine(folder, "storyboard.json"), "title", "From disk");
        Edit(CardFile(first), "notes", "From disk");
        var onDisk = Guid.NewGuid();
        Write(CardFile(onDisk), new { _id = onDisk, title = "From disk" });
        var order = Read(Path.Combine(folder, "storyboard.json"))["cardOrder"]!.AsArray();
        order.Insert(0, onDisk.ToString());
        // DeepClone is needed because order still belongs to the parsed document, and
        // System.Text.Json refuses to attach a node that already has a parent.
        Edit(Path.Combine(folder, "storyboard.json"), "cardOrder", order.DeepClone());
        host.Get<ProjectFolderStore>().Reload(folder);
        // The stale read changes only the first prompt, and the card file keeps the notes written
        // on disk.
        read.Keyframes[0].Prompt = "A cat runs";
        await commands.Save(read);
        Assert.Equal(("A cat runs", "From disk"), ((string)Read(CardFile(first))["prompt"]!, (string)Read(CardFile(first))["notes"]!));
        var merged = (await queries.All()).Single();
        // The merged storyboard keeps the disk title, starts with the card added on disk and holds
        // four cards.
        Assert.Equal(("From disk", onDisk, 4), (merged.Title, merged.Keyframes[0]._id, merged.Keyframes.Count));

        // Delete removes storyboard.json together with the card files.
        await commands.Delete(board);
        Assert.False(File.Exists(Path.Combine(folder, "storyboard.json")) || File.Exists(CardFile(first)));
        Assert.Null(await queries.ByID(board));
    }

    [Fact]
    public async Task Presentations_save_merged_stamp_only_when_changed_and_delete()
    {
        await using var host = new Host();
        await host.OpenProjectFolders();
        var folder = Path.Combine(host.Work, "p");
        var made = await host.Get<IProjectFolderCommands>().Create(new Presentation { Prospect = "Acme" }, folder);
        var commands = host.Get<IPresentationCommands>();
        var queries = host.Get<IPresentationQueries>();
        var saved = new List<Presentation>();
        var deleted = new List<Guid>();
        // The handlers record every Saved and Deleted event.
        host.Get<IPresentationChanges>().Saved += saved.Add;
        host.Get<IPresentationChanges>().Deleted += deleted.Add;
        var file = Path.Combine(folder, "presentation.json");

        // read predates the disk edit of audience. After Reload, saving a Hook change keeps the
        // audience from disk.
        var read = (await queries.ByID(made._id))!;
        Edit(file, "audience", "Kids");
        host.Get<ProjectFolderStore>().Reload(folder);
        read.Hook = "Wow";
        await commands.Save(read);
        Assert.Equal(("Kids", "Wow"), ((string)Read(file)["audience"]!, (string)Read(file)["hook"]!));
        // The file's dateUpdated moves on from the creation value.
        Assert.NotEqual(made.DateUpdated, Read(file)["dateUpdated"]!.GetValue<DateTimeOffset>());
        Assert.Equal("Wow", saved.Last().Hook);

        // A second Save with nothing changed leaves the file byte for byte the same, so
        // dateUpdated is stamped only on a real change.
        var stamped = File.ReadAllText(file);
        await commands.Save(read);
        Assert.Equal(stamped, File.ReadAllText(file));

        Assert.Single(await queries.ByStatus(PresentationStatus.Draft));
        // ByFolderName matches whatever the letter case.
        Assert.Equal(made._id, (await queries.ByFolderName("pres-01 acme"))!._id);
        await commands.Delete(made._id);
        // Delete raises Deleted once with the id and removes presentation.json.
        Assert.Equal([made._id], deleted);
        Assert.False(File.Exists(file));
        Assert.Empty(await queries.All());
    }

    [Fact]
    public async Task Media_items_are_kept_one_file_each_through_every_command()
    {
        await using var host = new Host();
        await host.OpenProjectFolders();
        var folder = Path.Combine(host.Work, "p");
        var owner = await host.Get<IProjectFolderCommands>().Create(new Presentation { Prospect = "Acme" }, folder);
        var commands = host.Get<IMediaItemCommands>();
        var queries = host.Get<IMediaItemQueries>();
        MediaItem New(string name) => new() { RelativePath = "bin/" + name, Kind = FileKind.Image, OwnerKind = "Presentation", OwnerID = owner._id };

        var item = await commands.Save(New("a.png"));
        var id = item._id;
        // The item is stored as media/<id>.json, with relativePath as given.
        Assert.Equal("bin/a.png", (string)Read(Path.Combine(folder, "media", $"{id}.json"))["relativePath"]!);
        // Each command below changes one part of the same item file. SetMadeWith stores the value
        // trimmed.
        await commands.SetUsed(id, true);
        await commands.SetCaption(id, "cap");
        await host.Get<IMediaTakeCommands>().SetTake(id, new MediaTake());
        await host.Get<IMediaTakeCommands>().SetTakeNote(id, "blurry");
        await host.Get<IMediaStyleStampCommands>().SetStyleStamp(id, new StyleStamp { MadeWith = "x" });
        await host.Get<IMediaStyleStampCommands>().SetMadeWith(id, " Flux ");
        // Sets kind Image, size 42 and the missing flag.
        await host.Get<IMediaItemFileStateCommands>().SetFileState(id, FileKind.Image, 42, null, true);
        // After the rename, Rebase moves paths under bin to moved and returns the number of items
        // changed, 1 here.
        await commands.RenameFile(id, "bin/b.png");
        Assert.Equal(1, await host.Get<IMediaItemFileStateCommands>().Rebase("bin", "moved"));

        var got = (await queries.ByRelativePath("moved/b.png"))!;
        Assert.Equal((true, "cap", "blurry", "Flux", 42L, true), (got.IsUsed, got.Caption, got.Take!.WhatWasWrong, got.StyleStamp!.MadeWith, got.SizeBytes!.Value, got.IsMissing));

        var other = await commands.Save(New("c.png"));
        // MoveReferences carries the caption and take over to other, and the take is gone from the
        // source, which itself remains.
        await commands.MoveReferences(id, other._id);
        var moved = (await queries.ByID(other._id))!;
        Assert.Equal(("cap", "blurry"), (moved.Caption, moved.Take!.WhatWasWrong));
        Assert.Null((await queries.ByID(id))!.Take);
        // Both items still belong to the owner, and only the renamed one lies under moved.
        Assert.Equal(2, (await queries.ForOwner("Presentation", owner._id)).Count);
        Assert.Single(await queries.UnderFolder("moved"));

        // Delete removes the item's file and its query result.
        await commands.Delete(id);
        Assert.False(File.Exists(Path.Combine(folder, "media", $"{id}.json")));
        Assert.Null(await queries.ByID(id));
    }

    /// <summary>
    /// Runs git in folder and reports whether it exited with 0. The user name and email are passed
    /// with -c so commit works without any git configuration. A Win32Exception from Process.Start,
    /// raised when git cannot be started, returns false so the test can go on without git.
    /// </summary>
    private static bool Git(string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-c", "user.name=t", "-c", "user.email=t@t" }.Concat(arguments))
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    [Fact]
    public async Task A_folder_with_problems_loads_lists_them_and_each_store_repair_clears_its_problem()
    {
        await using var host = new Host();
        var folder = Path.Combine(host.Work, "p");
        Guid p = Guid.NewGuid(), board = Guid.NewGuid(), shared = Guid.NewGuid();
        Guid linked = Guid.NewGuid(), misnamed = Guid.NewGuid(), unreadable = Guid.NewGuid(), held = Guid.NewGuid(), conflicted = Guid.NewGuid(), media = Guid.NewGuid();
        string File(string name) => Path.Combine(folder, name);
        Write(File("presentation.json"), new { _id = p, number = 1, prospect = "Acme", folderName = "Acme", storyboardID = board });
        // The character sheets produce the two storyboard.json problems expected below.
        Write(File("storyboard.json"), new
        {
            _id = board, number = 1, title = "T", binFolder = "Presentations/Acme",
            characterSheets = new[] { new { _id = shared, name = "A" }, new { _id = shared, name = "B" }, new { _id = Guid.Empty, name = "C" } },
            cardOrder = new[] { linked, misnamed, unreadable, held },
        });
        Write(File($"cards/{linked}.json"), new { _id = linked, title = "one" });
        // misnamed's content id differs from its file name. conflicted and notes.json are left out
        // of cardOrder, and notes.json has no _id.
        Write(File($"cards/{misnamed}.json"), new { _id = Guid.NewGuid(), title = "two" });
        Write(File($"cards/{unreadable}.json"), new { _id = unreadable, title = "three" });
        Write(File($"cards/{held}.json"), new { _id = held, title = "four" });
        Write(File($"cards/{conflicted}.json"), new { _id = conflicted, title = "five" });
        Write(File($"media/{media}.json"), new { _id = media, number = 1, relativePath = "bin/a.png", ownerKind = "Presentation", ownerID = p });
        Write(File("cards/notes.json"), new { note = "stray" });
        // Commits the files in this good state. git is false if any step fails, and the expected
        // repairs then leave out RestoreFromGit.
        var git = Git(host.Work, "init", "-q", folder) && Git(folder, "add", "-A") && Git(folder, "commit", "-qm", "good");
        // After the commit: an unknown key, a link to a media item that does not exist, isUsed as
        // a string, invalid JSON and conflict markers.
        Edit(File("presentation.json"), "colour", "red");
        Edit(File($"cards/{linked}.json"), "imageMediaItemID", Guid.NewGuid().ToString());
        Edit(File($"media/{media}.json"), "isUsed", "yes");
        Write(File($"cards/{unreadable}.json"), "{ not json");
        Write(File($"cards/{conflicted}.json"), "<<<<<<< HEAD\n{}\n=======\n{}\n>>>>>>> theirs\n");
        host.Folders.Add(folder);
        await host.OpenProjectFolders();
        // held is broken only after opening, so the store still has the copy read at open, which
        // it offers as UseHeldCopy.
        Write(File($"cards/{held}.json"), "{ not json either");
        host.Get<ProjectFolderStore>().Reload(folder);

        var problems = await host.Get<IProjectFileProblemQueries>().ForPresentation(p);
        // Conflict markers set HasMergeConflict while the folder still loads.
        Assert.Equal((Loaded, true), (await host.Get<IProjectFolderQueries>().All()).Select(state => (state.Status, state.HasMergeConflict)).Single());
        var expected = new (string File, ProjectFileProblemKind Kind, ProjectFileRepair[] Repairs)[]
        {
            ("presentation.json", ProjectFileProblemKind.UnknownKeyWillBeDroppedOnSave, [ProjectFileRepair.KeepAsRead]),
            ("storyboard.json", ProjectFileProblemKind.DuplicateID, [ProjectFileRepair.GiveANewID]),
            ("storyboard.json", ProjectFileProblemKind.MissingID, [ProjectFileRepair.GiveANewID]),
            ($"cards/{linked}.json", ProjectFileProblemKind.BrokenReference, [ProjectFileRepair.RemoveTheLink]),
            ($"cards/{misnamed}.json", ProjectFileProblemKind.FileNameDoesNotMatchContent, [ProjectFileRepair.RenameToMatchID]),
            ($"cards/{unreadable}.json", ProjectFileProblemKind.Unreadable, git ? [ProjectFileRepair.RestoreFromGit] : []),
            ($"cards/{conflicted}.json", ProjectFileProblemKind.ConflictMarkers, git ? [ProjectFileRepair.RestoreFromGit] : []),
            ($"cards/{held}.json", ProjectFileProblemKind.Unreadable, git ? [ProjectFileRepair.UseHeldCopy, ProjectFileRepair.RestoreFromGit] : [ProjectFileRepair.UseHeldCopy]),
            ("cards/notes.json", ProjectFileProblemKind.StrandedRecord, []),
            ($"media/{media}.json", ProjectFileProblemKind.ValueNotUnderstood, git ? [ProjectFileRepair.RestoreFromGit, ProjectFileRepair.KeepAsRead] : [ProjectFileRepair.KeepAsRead]),
        };
        // AskAgent and EditValue are taken out before comparing, and both sides are ordered, so
        // listing order does not matter.
        var hostRepairs = new[] { ProjectFileRepair.AskAgent, ProjectFileRepair.EditValue };
        Assert.Equal(expected.Select(e => (e.File, e.Kind, string.Join(",", e.Repairs))).Order(),
            problems.Select(problem => (problem.File, problem.Kind, string.Join(",", problem.Repairs.Except(hostRepairs)))).Order());

        var repairs = host.Get<IProjectFileRepairCommands>();
        foreach (var (file, kind, offered) in expected.Where(e => e.Repairs.Length > 0))
        {
            // Git only where nothing else is offered, so every store repair is run somewhere.
            await repairs.Repair(p, file, offered.FirstOrDefault(repair => repair != ProjectFileRepair.RestoreFromGit, ProjectFileRepair.RestoreFromGit));
            // After each repair, that file's problem of that kind is gone.
            Assert.DoesNotContain(await host.Get<IProjectFileProblemQueries>().ForPresentation(p), problem => problem.File == file && problem.Kind == kind);
        }

        // Only the problems that offered no repair remain.
        Assert.Equal(expected.Where(e => e.Repairs.Length == 0).Select(e => e.File).Order(),
            (await host.Get<IProjectFileProblemQueries>().ForPresentation(p)).Select(problem => problem.File).Order());
        if (!git) return;
        // Restoring the conflicted card from git cleared the merge-conflict flag.
        Assert.False((await host.Get<IProjectFolderQueries>().All()).Single().HasMergeConflict);
        // A folder that did not load is restored from Git through RepairFolder.
        Write(File("presentation.json"), "{ broken");
        // Remove then Open so the broken file is read afresh and the folder fails to load.
        await host.Get<IProjectFolderCommands>().Remove(folder);
        var state = await host.Get<IProjectFolderCommands>().Open(folder);
        Assert.Equal(Failed, state.Status);
        Assert.Equal([ProjectFileRepair.RestoreFromGit], state.Problems.Single().Repairs);
        // RepairFolder restores the file and the folder loads again.
        await repairs.RepairFolder(folder, "presentation.json", ProjectFileRepair.RestoreFromGit);
        Assert.Equal(Loaded, (await host.Get<IProjectFolderQueries>().All()).Single().Status);
    }

    [Fact]
    public async Task A_file_changed_on_disk_is_reloaded_and_Saved_raised()
    {
        await using var host = new Host();
        var folder = Project(host, "Acme");
        host.Folders.Add(folder);
        await host.OpenProjectFolders();
        var saved = new List<string>();
        // The handler locks the list because it may be raised away from the test's thread.
        host.Get<IPresentationChanges>().Saved += presentation => { lock (saved) saved.Add(presentation.Prospect); };

        Edit(Path.Combine(folder, "presentation.json"), "prospect", "Changed");
        // Polls every 50 ms for up to five seconds until the changed prospect has been raised
        // through Saved.
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(5) && !saved.Contains("Changed"))
            await Task.Delay(50);

        Assert.Contains("Changed", saved);
        // The query sees the value read from disk.
        Assert.Equal("Changed", (await host.Get<IPresentationQueries>().All()).Single().Prospect);
    }
}
