/*
 * Integration tests for the media overlay reconciler, the prompt file writer, the first-frame
 * image writer and the agent owner-context sources. Each test builds and disposes its own Host,
 * opens either the SQLite database or the project-folder back end, and places files under the
 * store root with Put. It then saves records through the command services and checks the outcome
 * through the query services and the files on disk. The last test reads the static plan-file key
 * catalog and needs no host.
 */
using TELTATRO.Agents.Drivers.Context;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.Agents;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
using Xunit;

namespace DataAccess.Tests;

public class MediaAndAgentTests
{
    /// <summary>
    /// Writes a zero-filled file of the given byte length at a path relative to host.Store.Root and
    /// creates any missing folders first. It returns the full path so a test can later rewrite or
    /// delete the file. Tests read back only the length, as SizeBytes.
    /// </summary>
    private static string Put(Host host, string path, int size)
    {
        var full = Path.Combine(host.Store.Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, new byte[size]);
        return full;
    }

    /// <summary>
    /// Saves a storyboard with one keyframe and returns it with its _id. The tests expect this
    /// first storyboard's bin to be Storyboards/SB-01.
    /// </summary>
    private static Task<Storyboard> NewStoryboard(Host host, string prompt = "A red kite over the dunes") =>
        host.Get<IStoryboardCommands>().Save(new Storyboard { Title = "Kites", Keyframes = [new Keyframe { Prompt = prompt }] });

    /// <summary>
    /// Assert.Single with a predicate fails unless exactly one row has the path, so a duplicated
    /// row fails the test just as a missing one does.
    /// </summary>
    private static MediaItem Row(IReadOnlyList<MediaItem> rows, string path) => Assert.Single(rows, row => row.RelativePath == path);

    [Fact]
    public async Task Reconcile_on_sqlite_adds_marks_missing_refreshes_and_adopts()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var board = await NewStoryboard(host);
        var media = host.Get<IMediaItemCommands>();
        // Disk and rows before reconciling: new.mp4 has a file but no row. changed.png has a row
        // saying 1 byte while the file holds 7. orphan.txt has a row with no owner. gone.mp4 has a
        // row but no file.
        Put(host, "Storyboards/SB-01/new.mp4", 3);
        Put(host, "Storyboards/SB-01/shots/changed.png", 7);
        Put(host, "Storyboards/SB-01/orphan.txt", 2);
        await media.Save(new MediaItem { RelativePath = "Storyboards/SB-01/gone.mp4", OwnerKind = "Storyboard", OwnerID = board._id, SizeBytes = 5 });
        await media.Save(new MediaItem { RelativePath = "Storyboards/SB-01/shots/changed.png", OwnerKind = "Storyboard", OwnerID = board._id, SizeBytes = 1 });
        await media.Save(new MediaItem { RelativePath = "Storyboards/SB-01/orphan.txt" });
        var reconciler = host.Get<IMediaOverlayReconciler>();

        // Each of the four paths costs one write: add new.mp4, mark gone.mp4 missing, refresh
        // changed.png, and adopt orphan.txt into this owner, giving 4.
        Assert.Equal(4, await reconciler.Reconcile("Storyboard", board._id, "Storyboards/SB-01"));

        var rows = await host.Get<IMediaItemQueries>().ForOwner("Storyboard", board._id);
        Assert.Equal(4, rows.Count);
        // The added row takes its Kind from the file, Video for this .mp4.
        Assert.Equal(FileKind.Video, Row(rows, "Storyboards/SB-01/new.mp4").Kind);
        // The row of a vanished file stays and is flagged IsMissing, which is why the owner still
        // lists four rows.
        Assert.True(Row(rows, "Storyboards/SB-01/gone.mp4").IsMissing);
        var changed = Row(rows, "Storyboards/SB-01/shots/changed.png");
        Assert.Equal((7L, FileKind.Image, false), (changed.SizeBytes, changed.Kind, changed.IsMissing));
        // ForOwner now returns the orphan row, and it carries the on-disk size of 2.
        Assert.Equal(2L, Row(rows, "Storyboards/SB-01/orphan.txt").SizeBytes);
        // A bin already in line with its files writes nothing.
        Assert.Equal(0, await reconciler.Reconcile("Storyboard", board._id, "Storyboards/SB-01"));
        // An empty bin path is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => reconciler.Reconcile("Storyboard", board._id, ""));
    }

    [Fact]
    public async Task Reconcile_on_project_folders_writes_rows_into_the_presentation_folder()
    {
        await using var host = new Host();
        await host.OpenProjectFolders();
        var project = Path.Combine(host.Work, "project");
        // Create writes the presentation into the project folder and returns it with FolderName
        // set. Its bin in the store is Presentations/<FolderName>.
        var presentation = await host.Get<IProjectFolderCommands>().Create(new Presentation { Prospect = "Acme" }, project);
        var bin = "Presentations/" + presentation.FolderName;
        Put(host, bin + "/a.png", 4);
        var clip = Put(host, bin + "/b.mp4", 4);
        var reconciler = host.Get<IMediaOverlayReconciler>();
        Assert.Equal(2, await reconciler.Reconcile("Presentation", presentation._id, bin));
        // On this back end each media row is one JSON file in the project's media folder, so two
        // added rows give two files.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(project, "media"), "*.json").Length);

        // Deleting a.png and growing b.mp4 from 4 to 9 bytes makes two changes: one missing mark
        // and one size refresh.
        File.Delete(Path.Combine(host.Store.Root, bin, "a.png"));
        File.WriteAllBytes(clip, new byte[9]);
        Assert.Equal(2, await reconciler.Reconcile("Presentation", presentation._id, bin));

        var rows = await host.Get<IMediaItemQueries>().ForOwner("Presentation", presentation._id);
        Assert.True(Row(rows, bin + "/a.png").IsMissing);
        Assert.Equal(9L, Row(rows, bin + "/b.mp4").SizeBytes);
        // A second pass with nothing changed on disk writes nothing, the same as on SQLite.
        Assert.Equal(0, await reconciler.Reconcile("Presentation", presentation._id, bin));
    }

    [Fact]
    public async Task Watch_reconciles_the_owning_storyboard_and_presentation()
    {
        await using var host = new Host();
        // Both bins exist before the host opens with watch: true. Later, Put only adds files
        // inside them.
        Directory.CreateDirectory(Path.Combine(host.Store.Root, "Storyboards", "SB-01", "clips"));
        Directory.CreateDirectory(Path.Combine(host.Store.Root, "Presentations", "PRES-01 Acme"));
        await host.OpenDatabase(watch: true);
        var board = await NewStoryboard(host);
        var presentation = await host.Get<IPresentationCommands>().Save(new Presentation { Prospect = "Acme" });
        // The first presentation for prospect Acme gets FolderName PRES-01 Acme, the bin created
        // above.
        Assert.Equal("PRES-01 Acme", presentation.FolderName);

        Put(host, "Storyboards/SB-01/clips/a.mp4", 3);
        Put(host, "Presentations/PRES-01 Acme/logo.png", 3);

        var queries = host.Get<IMediaItemQueries>();
        // Polls every 100 ms for up to five seconds until both owners have a row. After the
        // deadline the assertions below report what is still missing.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        IReadOnlyList<MediaItem> boardRows, presentationRows;
        do
        {
            await Task.Delay(100);
            boardRows = await queries.ForOwner("Storyboard", board._id);
            presentationRows = await queries.ForOwner("Presentation", presentation._id);
        } while ((boardRows.Count == 0 || presentationRows.Count == 0) && DateTime.UtcNow < deadline);

        // Assert.Single also shows that exactly one row was added per owner, each under its own
        // bin.
        Assert.Equal("Storyboards/SB-01/clips/a.mp4", Assert.Single(boardRows).RelativePath);
        Assert.Equal("Presentations/PRES-01 Acme/logo.png", Assert.Single(presentationRows).RelativePath);
    }

    [Fact]
    public async Task Prompt_file_is_written_kept_replaced_and_a_bad_name_refused()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var board = await NewStoryboard(host);
        var writer = host.Get<IPromptFileWriter>();
        var full = Path.Combine(host.Store.Root, "Storyboards", "SB-01", "prompts", "shot.md");

        // A CRLF in the text is stored as LF. In the result the first flag reports that the file
        // was written and the second that it already existed.
        Assert.Equal(new PromptFileResult("Storyboards/SB-01/prompts/shot.md", true, false), await writer.Write(board._id, "shot.md", "one\r\ntwo", false));
        Assert.Equal("one\ntwo", File.ReadAllText(full));
        // Without the overwrite flag an existing file is left untouched and reported as not
        // written.
        Assert.Equal(new PromptFileResult("Storyboards/SB-01/prompts/shot.md", false, true), await writer.Write(board._id, "shot.md", "other", false));
        Assert.Equal("one\ntwo", File.ReadAllText(full));
        Assert.Equal(new PromptFileResult("Storyboards/SB-01/prompts/shot.md", true, true), await writer.Write(board._id, "shot.md", "three", true));
        Assert.Equal("three", File.ReadAllText(full));
        // Overwriting leaves only shot.md in the prompts folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(full)!));

        // Refused names, in order: one with a folder part, one going up a level, one without the
        // .md extension, one with a blank stem, and one with a character not allowed in file
        // names.
        foreach (var bad in new[] { "a/shot.md", "../shot.md", "shot.txt", " .md", "shot?.md" })
            await Assert.ThrowsAsync<ArgumentException>(() => writer.Write(board._id, bad, "x", true));
    }

    [Fact]
    public async Task First_frame_is_written_beside_the_video_only_with_a_grabber()
    {
        // When the host is opened with grabber: false, the writer reports itself unavailable.
        // Write then throws InvalidOperationException even though the path does not exist, so
        // availability is checked first.
        await using (var without = new Host())
        {
            await without.OpenDatabase(grabber: false);
            var writer = without.Get<IFirstFrameImageWriter>();
            Assert.False(writer.IsAvailable);
            await Assert.ThrowsAsync<InvalidOperationException>(() => writer.Write("clips/a.mp4"));
        }

        await using var host = new Host();
        await host.OpenDatabase();
        var frames = host.Get<IFirstFrameImageWriter>();
        Put(host, "clips/a.mp4", 10);
        // a.png sits beside the video only to show that a non-video input is refused.
        Put(host, "clips/a.png", 10);

        var entry = await frames.Write("clips/a.mp4");

        // The frame's name is the video's whole file name, extension included, with
        // .first-frame.png appended.
        Assert.Equal("clips/a.mp4.first-frame.png", entry.RelativePath);
        var png = File.ReadAllBytes(Path.Combine(host.Store.Root, "clips", "a.mp4.first-frame.png"));
        // The first four bytes must be the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // Writing the same video again returns the same path.
        Assert.Equal(entry.RelativePath, (await frames.Write("clips/a.mp4")).RelativePath);
        await Assert.ThrowsAsync<ArgumentException>(() => frames.Write("clips/a.png"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => frames.Write("clips/none.mp4"));
    }

    [Fact]
    public async Task Context_sources_resolve_the_bin_on_disk_and_the_document_on_sqlite()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var board = await NewStoryboard(host);
        var presentation = await host.Get<IPresentationCommands>().Save(new Presentation { Prospect = "Acme", StoryboardID = board._id });
        // The sources are resolved as a collection and keyed by OwnerKind. ToDictionary throws if
        // two sources share a kind.
        var sources = host.Get<IEnumerable<IAgentOwnerContextSource>>().ToDictionary(source => source.OwnerKind);

        var storyboard = await sources["Storyboard"].Resolve(board._id, CancellationToken.None);
        // Resolve returns the bin as a full path under the store root, and the folder exists
        // afterwards even though the test never creates it.
        Assert.Equal(Path.Combine(host.Store.Root, "Storyboards", "SB-01"), storyboard.BinFolder);
        Assert.True(Directory.Exists(storyboard.BinFolder));
        Assert.Contains("A red kite over the dunes", storyboard.Document);

        var context = await sources["Presentation"].Resolve(presentation._id, CancellationToken.None);
        Assert.Equal(Path.Combine(host.Store.Root, "Presentations", "PRES-01 Acme"), context.BinFolder);
        Assert.True(Directory.Exists(context.BinFolder));
        // The presentation's Document includes the keyframe prompt of the storyboard linked
        // through StoryboardID.
        Assert.Contains("A red kite over the dunes", context.Document);
        Assert.Empty(context.AdditionalDirectories);
        // An unknown owner id raises KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => sources["Storyboard"].Resolve(Guid.NewGuid(), CancellationToken.None));
    }

    [Fact]
    public async Task Presentation_context_on_project_folders_carries_folder_problems_media_and_keys()
    {
        await using var host = new Host();
        await host.OpenProjectFolders();
        var project = Path.Combine(host.Work, "project");
        var presentation = await host.Get<IProjectFolderCommands>().Create(new Presentation { Prospect = "Acme" }, project);
        var bin = "Presentations/" + presentation.FolderName;
        Put(host, bin + "/logo.png", 4);
        await host.Get<IMediaOverlayReconciler>().Reconcile("Presentation", presentation._id, bin);
        var item = Assert.Single(await host.Get<IMediaItemQueries>().ForOwner("Presentation", presentation._id));
        // A card file holding invalid JSON becomes one problem. Reload makes the store read the
        // folder again so the problem is seen.
        Directory.CreateDirectory(Path.Combine(project, "cards"));
        File.WriteAllText(Path.Combine(project, "cards", $"{Guid.NewGuid():D}.json"), "{ not json");
        host.Get<ProjectFolderStore>().Reload(project);

        var source = host.Get<IEnumerable<IAgentOwnerContextSource>>().Single(source => source.OwnerKind == "Presentation");
        var context = await source.Resolve(presentation._id, CancellationToken.None);

        Assert.Equal(Path.Combine(host.Store.Root, "Presentations", presentation.FolderName), context.BinFolder);
        // On project folders the normalized project folder is the only additional directory, and
        // Document names it as well.
        Assert.Equal(ProjectFolderPaths.Normalize(project), Assert.Single(context.AdditionalDirectories));
        Assert.Contains(ProjectFolderPaths.Normalize(project), context.Document);
        // Document lists the one problem, the media item's id and plan-file keys such as
        // cardOrder.
        Assert.Contains("### Problems (1)", context.Document);
        Assert.Contains(item._id.ToString(), context.Document);
        Assert.Contains("`cardOrder`", context.Document);
    }

    [Fact]
    public void Plan_file_key_catalog_lists_every_record_with_its_id_first()
    {
        var all = PlanFileKeyCatalog.All;

        // The catalog has one record per entry in RecordTypes.
        Assert.Equal(PlanFileKeyCatalog.RecordTypes.Count, all.Count);
        // The id key leads every record that has one (a base prompt and a take have none).
        Assert.All(all, record => Assert.DoesNotContain(record.Keys.Skip(1), key => key.Name == "_id"));
        // Exactly 13 records open with the _id key in this form.
        Assert.Equal(13, all.Count(record => record.Keys[0] == new PlanFileKey("_id", "GUID", "its own id", false)));
        // The storyboard.json record ends with cardOrder.
        Assert.Equal("cardOrder", all.Single(record => record.File == "`storyboard.json`").Keys[^1].Name);
        // The first record declares imageMediaItemID as a nullable GUID, and its example uses a
        // placeholder for the record's own id.
        var card = all[0];
        Assert.Contains(card.Keys, key => key.Name == "imageMediaItemID" && key.Type == "GUID or null");
        Assert.Contains("<this card's own id, never changed>", card.Example);
        Assert.DoesNotContain("00000000-0000-0000-0000-00000000000", card.Example);
        Assert.All(all.Skip(1), record => Assert.Equal("", record.Example));
    }
}
