/*
 * Runs the SQLite back end end to end through a test Host. Each test opens a fresh database, takes
 * command and query services from the host, writes through the commands and checks the outcome
 * through the queries or raw SQL. The Sql helper lets a test lay down tables and rows before boot,
 * as the first test does, or inspect what the library wrote. Each test calls OpenDatabase before
 * using a service, and the boot result carries the database banner and the trace of what boot
 * reconciled.
 */
using Microsoft.Data.Sqlite;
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
using TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations;
using Xunit;

namespace DataAccess.Tests;

public class SQLiteJobTests
{
    /// <summary>Runs SQL on the file outside the library, as an older build or another tool would have.</summary>
    internal static object? Sql(string path, string sql)
    {
        // Pooling=False makes disposing the connection really close the file, so the library can
        // open, move or replace it afterwards.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row, or null when there are no rows; this is how
        // counts are read.
        return command.ExecuteScalar();
    }

    [Fact]
    public async Task J1_boot_reconciles_an_old_file_moves_its_clip_prompts_and_titles_its_cards()
    {
        await using var host = new Host();
        Guid board = Guid.NewGuid(), card = Guid.NewGuid();
        // Lays down an older schema by hand: storyboards still carry clip_prompts_json, and
        // keyframes lack the title and motion columns the current model has.
        Sql(host.DatabasePath, $$"""
            CREATE TABLE storyboards (id TEXT PRIMARY KEY, number INTEGER NOT NULL DEFAULT 0, title TEXT NOT NULL DEFAULT '', bin_folder TEXT NOT NULL DEFAULT '', clip_prompts_json TEXT NOT NULL DEFAULT '[]');
            CREATE TABLE keyframes (id TEXT PRIMARY KEY, storyboard_id TEXT NOT NULL REFERENCES storyboards(id) ON DELETE CASCADE, sequence INTEGER NOT NULL DEFAULT 0, scene_number INTEGER NOT NULL DEFAULT 1, prompt TEXT NOT NULL DEFAULT '');
            INSERT INTO storyboards (id, number, bin_folder, clip_prompts_json) VALUES ('{{board}}', 1, 'Storyboards/SB-01', '[{"SceneNumber":1,"Motion":"slow walk"}]');
            INSERT INTO keyframes (id, storyboard_id, sequence, prompt) VALUES ('{{card}}', '{{board}}', 1, 'A kitchen at dawn');
            """);

        // Boot reconciles the file, moves the one clip prompt onto the card of scene 1
        // (scene_number defaults to 1) and titles the card. A null banner means the file was kept
        // rather than set aside.
        var boot = await host.OpenDatabase();

        Assert.Null(boot.DatabaseBanner);
        Assert.Equal("moved 1 clip prompt onto cards", boot.ClipPromptTraceLine);
        var read = (await host.Get<IStoryboardQueries>().ByID(board))!;
        var moved = Assert.Single(read.Keyframes);
        // The moved card has its motion from the clip prompt, its prompt as title, and 5.0
        // seconds, a duration it was never given.
        Assert.Equal(("slow walk", "A kitchen at dawn", 5.0), (moved.Motion, moved.Title, moved.DurationSeconds));
        // Saving props afterwards shows that the reconciled file holds data the old tables had no
        // column for.
        read.Props.Add(new Prop { Name = "umbrella" });
        await host.Get<IStoryboardCommands>().Save(read);
        Assert.Single((await host.Get<IStoryboardQueries>().ByID(board))!.Props);
    }

    [Fact]
    public async Task J2_storyboards_save_append_move_query_and_delete()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IStoryboardCommands>();
        var queries = host.Get<IStoryboardQueries>();
        var picture = Guid.NewGuid();

        // One save sets the number, bin folder and IDs. The first card asks for sequence 7 and the
        // second card's picture baseline is empty; the store replaces both.
        var saved = await commands.Save(new Storyboard
        {
            Title = "Spring", AnimaticApproval = new() { Version = 2 }, AnimaticBuiltVersion = 3, CreditLedger = new() { Spends = ["10 credits"] },
            Scenes = [new Scene { Number = 1 }],
            Keyframes = [new Keyframe { Prompt = "a", Sequence = 7 }, new Keyframe { Prompt = "b", ImageMediaItemID = picture, PictureBaseline = new(null, "", default) }],
        });
        // Appending puts the new card after the two existing ones, at sequence 3, before
        // MoveKeyframe pulls it to the front.
        var added = await commands.SaveKeyframe(new Keyframe { StoryboardID = saved._id, Prompt = "c" });
        await commands.MoveKeyframe(added._id, 0);

        Assert.Equal((1, "Storyboards/SB-01", 3), (saved.Number, saved.BinFolder, added.Sequence));
        Assert.NotEqual(Guid.Empty, saved.Scenes[0]._id);
        // The bin-folder lookup ignores case and a trailing slash.
        var read = (await queries.ByBinFolder("storyboards/sb-01/"))!;
        Assert.Equal(["c", "a", "b"], read.Keyframes.Select(card => card.Prompt));
        // Sequences come back as 1 to 3 in reel order, ignoring the 7 given on save.
        Assert.Equal([1, 2, 3], read.Keyframes.Select(card => card.Sequence));
        // The empty picture baseline was filled from the card's image, with screen as the one who
        // changed it.
        Assert.Equal((picture, "screen"), (read.Keyframes[2].PictureBaseline!.ImageMediaItemID, read.Keyframes[2].PictureBaseline!.ChangedBy));
        Assert.Equal((2, 3, 1), (read.AnimaticApproval!.Version, read.AnimaticBuiltVersion, read.CreditLedger.Spends.Count));
        Assert.Single(await queries.All());

        await commands.Delete(saved._id);
        Assert.Null(await queries.ByID(saved._id));
        // Deleting the storyboard removes its keyframe rows too, counted in the raw table.
        Assert.Equal(0L, Sql(host.DatabasePath, "SELECT COUNT(*) FROM keyframes;"));
    }

    [Fact]
    public async Task J3_presentations_save_query_and_delete()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IPresentationCommands>();
        var queries = host.Get<IPresentationQueries>();

        // The first presentation gets number 1 and a folder name built from that number and the
        // prospect; steps are filled in although none were given.
        var saved = await commands.Save(new Presentation { Prospect = "Acme", Status = PresentationStatus.Sent, DueDate = new(2025, 3, 1), TargetSeconds = 90 });

        Assert.Equal((1, "PRES-01 Acme"), (saved.Number, saved.FolderName));
        Assert.NotEmpty(saved.Steps);
        // The folder-name lookup ignores case.
        var read = (await queries.ByFolderName("pres-01 acme"))!;
        Assert.Equal((saved._id, new DateOnly(2025, 3, 1), 90.0, saved.Steps.Count), (read._id, read.DueDate, read.TargetSeconds, read.Steps.Count));
        Assert.Single(await queries.ByStatus(PresentationStatus.Sent));
        Assert.Empty(await queries.ByStatus(PresentationStatus.Draft));
        Assert.Single(await queries.All());

        await commands.Delete(saved._id);
        Assert.Null(await queries.ByID(saved._id));
    }

    [Fact]
    public async Task J4_media_items_save_change_query_and_delete()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IMediaItemCommands>();
        var files = host.Get<IMediaItemFileStateCommands>();
        var queries = host.Get<IMediaItemQueries>();
        var owner = Guid.NewGuid();
        var modified = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);

        // The path is given with backslashes and stored with forward slashes; the item is numbered
        // 1.
        var item = await commands.Save(new MediaItem { RelativePath = @"Storyboards\SB-01\a.mp4", Kind = FileKind.Video, OwnerKind = "Storyboard", OwnerID = owner });
        await commands.SetUsed(item._id, true);
        await commands.SetCaption(item._id, "Opening");
        await files.SetFileState(item._id, FileKind.Video, 42, modified, true);
        await host.Get<IMediaTakeCommands>().SetTake(item._id, new MediaTake());
        await host.Get<IMediaTakeCommands>().SetTakeNote(item._id, "too dark");
        await host.Get<IMediaStyleStampCommands>().SetStyleStamp(item._id, new StyleStamp { MadeWith = "Kling" });
        // MadeWith is trimmed when set, so " Veo " reads back as Veo and replaces Kling.
        await host.Get<IMediaStyleStampCommands>().SetMadeWith(item._id, " Veo ");

        Assert.Equal(("Storyboards/SB-01/a.mp4", 1), (item.RelativePath, item.Number));
        // Rebase rewrites the folder prefix of matching paths and returns how many rows changed,
        // here the one item.
        Assert.Equal(1, await files.Rebase("Storyboards/SB-01", "Storyboards/SB-02"));
        var read = (await queries.ByRelativePath("Storyboards/SB-02/a.mp4"))!;
        Assert.Equal((true, "Opening", 42L, modified, true), (read.IsUsed, read.Caption, read.SizeBytes, read.DateModified, read.IsMissing));
        Assert.Equal(("too dark", "Veo"), (read.Take!.WhatWasWrong, read.StyleStamp!.MadeWith));
        Assert.Single(await queries.ForOwner("Storyboard", owner));
        // UnderFolder matches whole folder names: Storyboards holds the item, but Storyboards/SB-0
        // is only a string prefix of SB-02 and matches nothing.
        Assert.Single(await queries.UnderFolder("Storyboards"));
        Assert.Empty(await queries.UnderFolder("Storyboards/SB-0"));
        Assert.Equal("Storyboards/SB-02/b.mp4", (await commands.RenameFile(item._id, "Storyboards/SB-02/b.mp4")).RelativePath);

        await commands.Delete(item._id);
        Assert.Null(await queries.ByID(item._id));
    }

    [Fact]
    public async Task J5_legacy_folders_fill_empty_content_folders_by_folder_name()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IPresentationCommands>();
        var queries = host.Get<IPresentationQueries>();
        // Three presentations: one with a matching legacy folder, one without, and one whose
        // content root is already set even though a folder exists for it too.
        var matched = await commands.Save(new Presentation { Prospect = "Acme" });
        var unmatched = await commands.Save(new Presentation { Prospect = "Beta" });
        var kept = await commands.Save(new Presentation { Prospect = "Gamma", ContentRootPath = "/elsewhere" });
        var legacy = Path.Combine(host.Work, "old");
        Directory.CreateDirectory(Path.Combine(legacy, "Presentations", matched.FolderName));
        Directory.CreateDirectory(Path.Combine(legacy, "Presentations", kept.FolderName));

        // Fill returns how many it filled. Only one presentation qualifies: the one with an empty
        // root and a folder of its name under Presentations in the legacy tree.
        Assert.Equal(1, await LegacyPresentationFolders.Fill(queries, commands, legacy));

        Assert.Equal(Path.Combine(legacy, "Presentations", matched.FolderName), (await queries.ByID(matched._id))!.ContentRootPath);
        Assert.Null((await queries.ByID(unmatched._id))!.ContentRootPath);
        Assert.Equal("/elsewhere", (await queries.ByID(kept._id))!.ContentRootPath);
    }
}
