/*
 * Checks the SQLite back end's edge rules. These cover how boot sets aside a file it cannot use,
 * how the schema gate undoes its moves when one fails, how clip prompts move onto cards, and how
 * cards get titles. They also cover how saves, moves, renames and reference moves guard their
 * inputs. The Sql helper from SQLiteJobTests prepares or alters the file outside the library; the
 * tests then use the host's services or call the gate and ClipPromptMove directly. The last test
 * runs the same steps against the SQLite database and the project folders and expects the same
 * results.
 */
using Microsoft.Data.Sqlite;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Xunit;
using static DataAccess.Tests.SQLiteJobTests;

namespace DataAccess.Tests;

public class SQLiteRuleTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Gate_sets_a_newer_or_unreadable_file_aside_and_boot_starts_fresh(bool newer)
    {
        await using var host = new Host();
        // The file is unusable either because the gate treats its user_version of 2 as newer, or
        // because its bytes are not a SQLite database.
        if (newer)
            Sql(host.DatabasePath, "CREATE TABLE storyboards (id TEXT); PRAGMA user_version = 2;");
        else
            File.WriteAllText(host.DatabasePath, new string('x', 4096));

        var boot = await host.OpenDatabase();

        // The file is renamed, not deleted, to one videoproducer.db.superseded-* archive, and the
        // banner names both that archive and the reason.
        var archive = Assert.Single(Directory.GetFiles(host.Work, "videoproducer.db.superseded-*"));
        Assert.Contains(archive, boot.DatabaseBanner);
        Assert.Contains(newer ? "it was version 2" : "unreadable", boot.DatabaseBanner);
        // Boot then starts a fresh database, so the first storyboard is numbered 1.
        Assert.Equal(1, (await host.Get<IStoryboardCommands>().Save(new Storyboard())).Number);
    }

    /// <summary>
    /// Gate file operations that throw an IOException with the message held for any move the
    /// predicate picks and otherwise move on disk. Read-only opening goes to the disk
    /// implementation.
    /// </summary>
    private sealed class FailingMoves(Func<string, string, bool> fails) : ISchemaGateFileOperations
    {
        public void Move(string from, string to)
        {
            if (fails(from, to))
                throw new IOException("held");
            File.Move(from, to);
        }

        public SqliteConnection OpenReadOnly(string databasePath) => DiskSchemaGateFileOperations.Instance.OpenReadOnly(databasePath);
    }

    [Fact]
    public async Task Gate_puts_moved_files_back_when_a_later_move_fails_and_names_any_it_cannot()
    {
        await using var host = new Host();
        var path = host.DatabasePath;
        // A database with user_version 5 plus a -wal sidecar gives the gate two files to set
        // aside.
        Sql(path, "CREATE TABLE t (x); PRAGMA user_version = 5;");
        File.WriteAllText(path + "-wal", "");

        // Moving the sidecar fails after the main file has moved. The gate moves the main file
        // back, reports it was not superseded and quotes the failure's message in the banner.
        var putBack = SchemaCompatibilityGate.Apply(path, DateTimeOffset.Now, host.Log, new FailingMoves((_, to) => to.EndsWith("-wal")));

        Assert.False(putBack.Superseded);
        Assert.Contains("could not be set aside (held)", putBack.BannerLine);
        // Both files are back under their own names and nothing else is left in the folder.
        Assert.Equal([path, path + "-wal"], Directory.GetFiles(host.Work).Order());

        // This time moving back from the superseded name fails too. The banner says the files
        // remain at their new names, and nothing is left at the database path.
        var stranded = SchemaCompatibilityGate.Apply(path, DateTimeOffset.Now, host.Log, new FailingMoves((from, to) => to.EndsWith("-wal") || from.Contains(".superseded-")));

        Assert.Contains("remain at their new names", stranded.BannerLine);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task ClipPromptMove_fills_empty_parts_notes_differing_text_and_logs_a_missing_card_once()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        // The first card already has a camera movement and notes; the second is empty.
        var board = await host.Get<IStoryboardCommands>().Save(new Storyboard
        {
            Keyframes = [new Keyframe { CameraMovement = "Pan left", Notes = "Keep it slow" }, new Keyframe()],
        });
        // Scene 1's entry has padded motion, a camera movement that differs from the card's only
        // in case, notes and a duration; scene 3 has no card.
        Sql(host.DatabasePath, $$"""
            UPDATE storyboards SET clip_prompts_json = '[{"SceneNumber":1,"Motion":" walk in ","CameraMovement":"pan left","Notes":"dusk","DurationSeconds":2.5},{"SceneNumber":3,"Motion":"x"}]' WHERE id = '{{board._id}}';
            """);
        var move = new ClipPromptMove(host.Get<SQLiteDatabase>(), host.Log);

        // One entry is moved; scene 3's finds no card and is not counted.
        Assert.Equal(1, await move.Run());

        var cards = (await host.Get<IStoryboardQueries>().ByID(board._id))!.Keyframes;
        // The empty motion is filled with the trimmed text, and the card's own camera movement
        // stays.
        Assert.Equal(("walk in", "Pan left"), (cards[0].Motion, cards[0].CameraMovement));
        // Parts whose text differs from what the card holds are not overwritten. They are appended
        // to its notes, one line each, tagged with the scene; the duration is appended in seconds.
        Assert.Equal("Keep it slow\nClip prompt (scene 1) camera movement: pan left\nClip prompt (scene 1): dusk\nClip prompt (scene 1) duration: 2.5 s", cards[0].Notes);
        // The second card gets nothing from scene 1's entry.
        Assert.Equal("", cards[1].Motion);
        // An entry is moved once: a part the artist empties afterwards is not filled again.
        Sql(host.DatabasePath, $"UPDATE keyframes SET motion = '' WHERE id = '{cards[0]._id}';");
        Assert.Equal(0, await move.Run());
        Assert.Equal("", (await host.Get<IStoryboardQueries>().ByID(board._id))!.Keyframes[0].Motion);
        // The missing scene 3 card is logged only once across both runs.
        Assert.Single(host.Log.Lines, line => line.Contains("scene 3"));
    }

    [Fact]
    public async Task Boot_titles_a_card_without_one_and_keeps_an_empty_chosen_title()
    {
        await using var host = new Host();
        Guid board = Guid.NewGuid(), untitled = Guid.NewGuid(), chosenEmpty = Guid.NewGuid(), wordless = Guid.NewGuid();
        // Builds the current schema by hand, with rows as an older build might leave them. One
        // title is NULL but has a label, one is deliberately empty, and one is NULL with neither
        // label nor prompt.
        Sql(host.DatabasePath, VideoProducerSchema.CreateSQL() + $"""
            INSERT INTO storyboards (id, number, bin_folder) VALUES ('{board}', 1, 'b');
            INSERT INTO keyframes (id, storyboard_id, sequence, prompt, label, title) VALUES
                ('{untitled}', '{board}', 1, '', 'Sunrise over the bay', NULL),
                ('{chosenEmpty}', '{board}', 2, 'A prompt', '', ''),
                ('{wordless}', '{board}', 3, '', '', NULL);
            """);

        await host.OpenDatabase();

        var cards = (await host.Get<IStoryboardQueries>().ByID(board))!.Keyframes;
        // Only the NULL title with a label is filled; the empty title counts as chosen and is
        // kept, and the card with no words stays null.
        Assert.Equal(["Sunrise over the bay", "", null], cards.Select(card => card.Title));
    }

    [Fact]
    public async Task MoveKeyframe_clamps_the_index_and_renumbers_the_whole_reel()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IStoryboardCommands>();
        var board = await commands.Save(new Storyboard { Keyframes = [new() { Prompt = "a" }, new() { Prompt = "b" }, new() { Prompt = "c" }, new() { Prompt = "d" }] });
        // Spreads the sequences to 3, 6, 9 and 12, so moves must work from positions rather than
        // consecutive numbers.
        Sql(host.DatabasePath, "UPDATE keyframes SET sequence = sequence * 3;");

        // Index 10 is past the end and clamps to it: a moves last, giving b c d a.
        await commands.MoveKeyframe(board.Keyframes[0]._id, 10);
        // Index -2 clamps to 0: d moves first, giving d b c a, and the whole reel is renumbered 1
        // to 4.
        await commands.MoveKeyframe(board.Keyframes[3]._id, -2);

        var cards = (await host.Get<IStoryboardQueries>().ByID(board._id))!.Keyframes;
        Assert.Equal(["d", "b", "c", "a"], cards.Select(card => card.Prompt));
        Assert.Equal([1, 2, 3, 4], cards.Select(card => card.Sequence));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => commands.MoveKeyframe(Guid.NewGuid(), 0));
    }

    [Fact]
    public async Task Storyboard_resave_keeps_its_write_once_columns_and_replaces_its_cards()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IStoryboardCommands>();
        var first = await commands.Save(new Storyboard { BinFolder = @"Boards\Spring\", Keyframes = [new() { Prompt = "a" }, new() { Prompt = "b" }, new() { Prompt = "c" }] });
        var (created, createdBy, a, c) = (first.DateCreated, first.CreatedBy, first.Keyframes[0], first.Keyframes[2]);

        // The resave tries to overwrite the number, bin folder, creation date and creator, changes
        // the title, and lists only c then a.
        var again = await commands.Save(new Storyboard
        {
            _id = first._id, Number = 9, BinFolder = "Else", DateCreated = default, CreatedBy = "someone", Title = "New", Keyframes = [c, a],
        });

        var read = (await host.Get<IStoryboardQueries>().ByID(first._id))!;
        foreach (var board in new[] { again, read })
            Assert.Equal((1, "Boards/Spring", created, createdBy, "New"), (board.Number, board.BinFolder, board.DateCreated, board.CreatedBy, board.Title));
        // The card list is replaced: b is gone, and c and a are renumbered 1 and 2 in the order
        // given.
        Assert.Equal([(c._id, 1), (a._id, 2)], read.Keyframes.Select(card => (card._id, card.Sequence)));
        // A bin folder that climbs out of the root is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => commands.Save(new Storyboard { BinFolder = "../outside" }));
    }

    [Fact]
    public async Task Presentation_resave_keeps_its_write_once_columns_and_every_follower_hears_saves_and_deletes()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IPresentationCommands>();
        var changes = host.Get<IPresentationChanges>();
        var heard = new List<Guid>();
        // The first follower throws; the second must still hear every event, and the failure only
        // reaches the log.
        changes.Saved += _ => throw new InvalidOperationException("follower broke");
        changes.Saved += presentation => heard.Add(presentation._id);
        changes.Deleted += heard.Add;
        var first = await commands.Save(new Presentation { Prospect = "Acme" });

        // The resave tries to change every write-once column and gives no steps.
        await commands.Save(new Presentation { _id = first._id, Prospect = "Acme Ltd", Number = 7, FolderName = "other", CreatedBy = "someone", DateCreated = default });

        var read = (await host.Get<IPresentationQueries>().ByID(first._id))!;
        Assert.Equal((1, "PRES-01 Acme", first.DateCreated, first.CreatedBy, "Acme Ltd"), (read.Number, read.FolderName, read.DateCreated, read.CreatedBy, read.Prospect));
        // Steps are not write-once: a resave without them leaves none.
        Assert.Empty(read.Steps);
        await commands.Delete(first._id);
        // Two saves and one delete, each heard once by the working follower.
        Assert.Equal([first._id, first._id, first._id], heard);
        // The throwing follower is logged once per save; it is not attached to deletes.
        Assert.Equal(2, host.Log.Lines.Count(line => line.Contains("follower broke")));
    }

    [Fact]
    public async Task RenameFile_stays_in_its_folder_and_clashes_with_no_other_item()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var commands = host.Get<IMediaItemCommands>();
        var item = await commands.Save(new MediaItem { RelativePath = "bin/a.mp4", Caption = "kept" });
        await commands.Save(new MediaItem { RelativePath = "bin/b.mp4" });

        // A rename that only changes case is allowed and keeps the other fields.
        var renamed = await commands.RenameFile(item._id, "bin/A.mp4");

        Assert.Equal(("bin/A.mp4", "kept"), (renamed.RelativePath, renamed.Caption));
        // Each is refused with newRelativePath as the parameter: another folder, a name matching b
        // when case is ignored, and a path leaving the root.
        foreach (var path in new[] { "other/a.mp4", "bin/B.mp4", "../a.mp4" })
            Assert.Equal("newRelativePath", (await Assert.ThrowsAsync<ArgumentException>(() => commands.RenameFile(item._id, path))).ParamName);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => commands.RenameFile(Guid.NewGuid(), "bin/c.mp4"));
    }

    // The SQLite back end must give the project-folder back end's result.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task MoveReferences_needs_one_kind_and_owner_and_carries_the_caption_and_take_the_new_item_lacks(bool sqlite)
    {
        await using var host = new Host();
        Presentation presentation;
        if (sqlite)
        {
            await host.OpenDatabase();
            presentation = await host.Get<IPresentationCommands>().Save(new Presentation { Prospect = "Acme" });
        }
        else
        {
            await host.OpenProjectFolders();
            presentation = await host.Get<IProjectFolderCommands>().Create(new Presentation { Prospect = "Acme" }, Path.Combine(host.Work, "project"));
        }
        var commands = host.Get<IMediaItemCommands>();
        var media = host.Get<IMediaItemQueries>();
        // All items sit in the presentation's bin; the local Save helper gives them the
        // presentation as owner unless a storyboard is passed.
        var bin = PresentationBins.Folder(presentation.FolderName);
        Task<MediaItem> Save(string name, string caption = "", MediaTake? take = null, FileKind kind = FileKind.Video, Storyboard? owner = null) =>
            commands.Save(new MediaItem { RelativePath = bin + "/" + name, Kind = kind, OwnerKind = owner is null ? "Presentation" : "Storyboard", OwnerID = owner?._id ?? presentation._id, Caption = caption, Take = take });
        var old = await Save("old.mp4", "Opening", new MediaTake { WhatWasWrong = "blurry" });
        var replacement = await Save("new.mp4");
        var captioned = await Save("third.mp4", "Mine");
        // The storyboard refers to old in three places: its style reference, a card's image and
        // that card's picture baseline.
        var board = await host.Get<IStoryboardCommands>().Save(new Storyboard
        {
            BinFolder = bin, BasePrompt = new() { StyleReferenceMediaItemID = old._id },
            Keyframes = [new() { ImageMediaItemID = old._id, PictureBaseline = new(null, "", default) }],
        });
        var picture = await Save("x.png", kind: FileKind.Image);
        var foreign = await Save("o.mp4", owner: board);

        // Each is refused with newMediaID as the parameter: an image where a video is needed, an
        // item with another owner, and old itself.
        foreach (var other in new[] { picture._id, foreign._id, old._id })
            Assert.Equal("newMediaID", (await Assert.ThrowsAsync<ArgumentException>(() => commands.MoveReferences(old._id, other))).ParamName);
        // Chained moves: old to replacement, then replacement to captioned.
        await commands.MoveReferences(old._id, replacement._id);
        await commands.MoveReferences(replacement._id, captioned._id);

        var read = (await host.Get<IStoryboardQueries>().ByID(board._id))!;
        // All three references end at captioned.
        Assert.Equal([captioned._id, captioned._id, captioned._id], new[] { read.BasePrompt.StyleReferenceMediaItemID, read.Keyframes[0].ImageMediaItemID, read.Keyframes[0].PictureBaseline!.ImageMediaItemID });
        var (wasOld, wasNew, last) = ((await media.ByID(old._id))!, (await media.ByID(replacement._id))!, (await media.ByID(captioned._id))!);
        // A caption is copied only to an item that has none. replacement took Opening while old
        // kept it, and captioned kept Mine; the take is carried through both moves.
        Assert.Equal(("Opening", "Opening", "Mine", "blurry"), (wasOld.Caption, wasNew.Caption, last.Caption, last.Take?.WhatWasWrong));
        // Takes are moved, not copied, so neither earlier item keeps one.
        Assert.True(wasOld.Take is null && wasNew.Take is null);
    }
}
