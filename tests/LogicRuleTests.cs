/*
 * Unit tests pin down the in-memory rules behind storage: path normalising and checks, file kinds,
 * safe file names, media carry-over and change rules, made-with stamps, card titles, presentation
 * folder names and next-step pruning. They also cover the picture-stamping wrapper around
 * storyboard commands. Each test builds its inputs in memory. Only the last test uses fakes,
 * namely a recording inner command set, a one-storyboard query and a fixed clock, to see what the
 * wrapper passes on and returns.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using Xunit;

namespace DataAccess.Tests;

public class LogicRuleTests
{
    [Fact]
    public void Relative_paths_are_lenient_and_plain_paths_refuse_rooted_or_climbing_ones()
    {
        // Backslashes split like slashes, and empty and "." segments drop out, so the leading "\",
        // the doubled "//", the "./" and the trailing "/" all vanish.
        Assert.Equal("a/b/c.mp4", RelativePath.Normalize(@"\a//./b\c.mp4/"));
        // Segments keeps ".."; it is FileKeys, not RelativePath, that refuses it.
        Assert.Equal(["a", "..", "b"], RelativePath.Segments("a/../b"));
        // The parent of a single-segment path is the root, "".
        Assert.Equal(("a/b", ""), (RelativePath.Parent("a/b/c.png"), RelativePath.Parent("c.png")));
        // Join normalises both sides before joining, so the root folder gives the child alone, and
        // "a/" with "/b" collapses to "a/b".
        Assert.Equal(("x.md", "a/b"), (RelativePath.Join("", "x.md"), RelativePath.Join("a/", "/b")));
        // A name's own spaces are part of it: the store lists " intro.mp4" under that name.
        Assert.Equal("clips/ intro.mp4", RelativePath.Normalize("clips/ intro.mp4"));

        // A backslash becomes "/", and a null path reads as "", the root.
        Assert.Equal(("a/b", ""), (FileKeys.RequirePlainRelativePath(@"a\b", "p"), FileKeys.RequirePlainRelativePath(null, "p")));
        // Each path is refused with the caller's parameter name. "/a" and "\a" start with a
        // separator, "C:\a" and "C:a" have a colon at index 1, and "a/../b" and ".." hold a
        // climbing segment.
        foreach (var bad in new[] { "/a", @"\a", @"C:\a", "C:a", "a/../b", ".." })
            Assert.Equal("p", Assert.Throws<ArgumentException>(() => FileKeys.RequirePlainRelativePath(bad, "p")).ParamName);
    }

    [Fact]
    public void File_kind_follows_the_extension_and_safe_names_are_kept_or_made_safe_once()
    {
        // The lookup ignores case, so "B.MP4" is video. Only the last extension counts:
        // "c.mp4.first-frame.png" is an image, while "f.mp4.part" and a name with no extension are
        // Other.
        Assert.Equal(
            [FileKind.Video, FileKind.Video, FileKind.Image, FileKind.Audio, FileKind.Text, FileKind.Other, FileKind.Other],
            new[] { "a/B.MP4", "c.mov", "c.mp4.first-frame.png", "d.wav", "e.md", "f.mp4.part", "noext" }.Select(FileKindByExtension.Of));

        Assert.Equal("Acme shot 1.md", SafeName.ForFile("Acme shot 1.md"));
        // "a/b:c?.md" becomes "a_b_c_.md". " lead.md" loses its leading space, "trail. " loses its
        // trailing dot and space, and the tab becomes "_". Both ".." and "" trim to nothing and so
        // become "_".
        foreach (var unsafeName in new[] { "a/b:c?.md", " lead.md", "trail. ", "tab\tname", "..", "" })
        {
            var safe = SafeName.ForFile(unsafeName);
            Assert.NotEqual(unsafeName, safe);
            // Cleaning an already cleaned name must change nothing, so a name is never made safe
            // twice over.
            Assert.Equal(safe, SafeName.ForFile(safe));
            Assert.Single(RelativePath.Segments(safe));
            Assert.DoesNotContain(safe, character => "<>:\"/\\|?*\t".Contains(character));
        }
    }

    [Fact]
    public void Carry_over_copies_a_missing_caption_and_moves_a_missing_take()
    {
        // An item lacking both caption and take gets both: the caption is copied and the take
        // object itself moves across.
        var take = new MediaTake { WhatWasWrong = "blurry" };
        var old = new MediaItem { Caption = "Sunrise", Take = take };
        var lacking = new MediaItem();
        var carried = MediaCarryOver.Of(old, lacking);
        Assert.Equal((true, true, true), (carried.CopyCaption, carried.MoveTake, carried.Any));
        Assert.Equal("Sunrise", carried.CaptionAfter(old, lacking));
        Assert.Same(take, carried.TakeAfter(old, lacking));

        // An item with its own caption and take keeps both, so nothing carries over.
        var own = new MediaItem { Caption = "Dusk", Take = new MediaTake() };
        var kept = MediaCarryOver.Of(old, own);
        Assert.False(kept.Any);
        Assert.Equal("Dusk", kept.CaptionAfter(old, own));
        Assert.Same(own.Take, kept.TakeAfter(old, own));
        // A null caption on both sides comes out as "", not null.
        var blank = new MediaItem { Caption = null };
        Assert.Equal("", MediaCarryOver.Of(blank, blank).CaptionAfter(blank, blank));
    }

    [Fact]
    public void Media_changes_rename_inside_the_folder_and_move_between_like_items_only()
    {
        var owner = Guid.NewGuid();
        var item = new MediaItem { RelativePath = "bin/clips/a.mp4", Kind = FileKind.Video, OwnerKind = "Storyboard", OwnerID = owner };
        // Renaming within bin/clips passes, even when only the letter case changes. Moving up to
        // bin is refused under the parameter name.
        MediaItemChangeRules.RequireRenameInsideFolder(item, "bin/clips/b.mp4", "p");
        MediaItemChangeRules.RequireRenameInsideFolder(item, "bin/clips/A.mp4", "p");
        Assert.Equal("p", Assert.Throws<ArgumentException>(() => MediaItemChangeRules.RequireRenameInsideFolder(item, "bin/a.mp4", "p")).ParamName);

        // All three of kind, owner kind and owner id must match; a target that differs in any one
        // of them is refused.
        MediaItemChangeRules.RequireSameKindAndOwner(item, new MediaItem { Kind = FileKind.Video, OwnerKind = "Storyboard", OwnerID = owner }, "p");
        foreach (var other in new[]
                 {
                     new MediaItem { Kind = FileKind.Image, OwnerKind = "Storyboard", OwnerID = owner },
                     new MediaItem { Kind = FileKind.Video, OwnerKind = "Presentation", OwnerID = owner },
                     new MediaItem { Kind = FileKind.Video, OwnerKind = "Storyboard", OwnerID = Guid.NewGuid() },
                 })
            Assert.Equal("p", Assert.Throws<ArgumentException>(() => MediaItemChangeRules.RequireSameKindAndOwner(item, other, "p")).ParamName);
    }

    [Fact]
    public void Made_with_is_trimmed_and_a_blank_or_placeholder_stamps_nothing()
    {
        var stamp = new StyleStamp { MadeWith = "Old" };
        // The value is trimmed, and a new stamp comes back.
        Assert.Equal("Veo 3", StyleStamps.WithMadeWith(stamp, "  Veo 3 ")!.MadeWith);
        // The stamp passed in keeps its old value.
        Assert.Equal("Old", stamp.MadeWith);
        // With no stamp to start from, a new one is made.
        Assert.Equal("Kling", StyleStamps.WithMadeWith(null, "Kling")!.MadeWith);
        // Null, blank and placeholder values such as "n/a", "Unknown" and " - " give null instead
        // of a stamp.
        foreach (var nothing in new[] { null, "", "   ", "n/a", "Unknown", " - " })
            Assert.Null(StyleStamps.WithMadeWith(stamp, nothing));
    }

    [Fact]
    public void Titles_come_from_the_first_text_that_says_anything()
    {
        // The title comes from the first argument with non-blank text, using that argument's first
        // non-blank line, trimmed. Here the blank first argument is skipped and the second gives
        // "Why it matters".
        Assert.Equal("Why it matters", KeyframeTitles.Derive(" ", "\r\n Why it matters\r\nmore", "narration", "label"));
        Assert.Equal("", KeyframeTitles.Derive(null, "", "  ", null));
        Assert.Equal("", KeyframeTitles.Derive((Keyframe)null!));
        // From a card, the label is chosen over the title.
        Assert.Equal("Label", KeyframeTitles.Derive(new Keyframe { Title = "Chosen", Label = "Label" }));

        // Twelve ten-letter words joined by single spaces make a 131-character line (12 × 10 +
        // 11), with spaces at indexes 10, 21, 32 and so on.
        var line = string.Join(' ', Enumerable.Repeat("sandcastle", 12));
        var title = KeyframeTitles.Derive(line, null, null, null);
        Assert.EndsWith("…", title);
        Assert.True(title.Length <= 61);
        // The line's character just before the ellipsis position is a space, so the kept text ends
        // at a word boundary and no word is split.
        Assert.Equal(' ', line[title.Length - 1]);
        Assert.Equal(title, KeyframeTitles.Derive(line, null, null, null));
    }

    [Fact]
    public void Minted_folder_name_is_one_safe_segment_of_number_and_prospect()
    {
        // The number pads to two digits. The prospect is trimmed, and "/" and ":" become "_": "
        // Acme/Co: Ltd " gives "Acme_Co_ Ltd".
        Assert.Equal("PRES-03 Acme_Co_ Ltd", PresentationBins.MintFolderName(new Presentation { Number = 3, Prospect = " Acme/Co: Ltd " }));
        // A blank prospect leaves just the number, with no trailing space.
        Assert.Equal("PRES-03", PresentationBins.MintFolderName(new Presentation { Number = 3, Prospect = "  " }));
        // Even a ".." prospect must give one segment that SafeName leaves unchanged.
        var dots = PresentationBins.MintFolderName(new Presentation { Number = 4, Prospect = ".." });
        Assert.Equal([dots], RelativePath.Segments(dots));
        Assert.Equal(dots, SafeName.ForFile(dots));
    }

    [Fact]
    public void Pruning_drops_marks_whose_card_is_gone()
    {
        var card = new Keyframe { _id = Guid.NewGuid() };
        var kept = new NextStepMark { KeyframeID = card._id };
        var storyboard = new Storyboard
        {
            Keyframes = [card, new Keyframe()],
            NextStepMarks = [kept, new NextStepMark { KeyframeID = Guid.NewGuid() }, new NextStepMark()],
        };
        NextStepMarks.Prune(storyboard);
        // A mark that names no card is gone too, even while a new card is still without its id.
        Assert.Same(kept, Assert.Single(storyboard.NextStepMarks));
        // Pruning again removes nothing more.
        NextStepMarks.Prune(storyboard);
        Assert.Single(storyboard.NextStepMarks);
    }

    [Fact]
    public async Task Picture_stamping_restamps_a_changed_picture_and_hands_the_callers_instance_on()
    {
        var now = new DateTimeOffset(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var (oldPicture, newPicture) = (Guid.NewGuid(), Guid.NewGuid());
        var before = new PictureBaseline(oldPicture, "agent", now.AddDays(-1));
        Keyframe Card(Guid id, Guid? picture, PictureBaseline? baseline) => new() { _id = id, StoryboardID = StoredID, ImageMediaItemID = picture, PictureBaseline = baseline };
        var (changedID, sameID, unstampedID) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // All three stored cards show the old picture. Two of them have a baseline and one has
        // none.
        var stored = new Storyboard { _id = StoredID, Keyframes = [Card(changedID, oldPicture, before), Card(sameID, oldPicture, before), Card(unstampedID, oldPicture, null)] };
        var inner = new RecordingCommands();
        // The wrapper reads stored cards through the one-storyboard query, stamps "script" as the
        // changer and takes its time from the fixed clock.
        var commands = new PictureStampingStoryboardCommands(inner, new OneStoryboard(stored), new PictureChangeSource("script"), new FixedClock(now));

        // Compared with the stored cards, the first edited card changes its picture, the second
        // keeps it, and the third changes it but has no baseline.
        var changed = Card(changedID, newPicture, before);
        var same = Card(sameID, oldPicture, before);
        var unstamped = Card(unstampedID, newPicture, null);
        var edited = new Storyboard { _id = StoredID, Keyframes = [changed, same, unstamped] };

        // Save returns the inner commands' own result and hands on the caller's storyboard
        // instance, not a copy.
        Assert.Same(inner.Result, await commands.Save(edited));
        Assert.Same(edited, Assert.Single(inner.Received));
        // Only a changed picture with an existing baseline is restamped. The unchanged card keeps
        // the same baseline object, and the card without a baseline stays without one.
        Assert.Equal(new PictureBaseline(newPicture, "script", now), changed.PictureBaseline);
        Assert.Same(before, same.PictureBaseline);
        Assert.Null(unstamped.PictureBaseline);

        // A single card whose picture differs from the stored one is restamped too. The same
        // instance goes to the inner commands and comes back to the caller.
        var single = Card(sameID, newPicture, before);
        Assert.Same(single, await commands.SaveKeyframe(single));
        Assert.Same(single, inner.Received[^1]);
        Assert.Equal(new PictureBaseline(newPicture, "script", now), single.PictureBaseline);
    }

    /// <summary>
    /// The stored and edited storyboards share this id, so the fake query finds the stored one.
    /// </summary>
    private static readonly Guid StoredID = Guid.NewGuid();

    /// <summary>
    /// Pins the time so that the expected baselines compare exactly.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Only ByID is answered, and only for the stored storyboard; the other lookups throw.
    /// </summary>
    private sealed class OneStoryboard(Storyboard stored) : IStoryboardQueries
    {
        public Task<Storyboard?> ByID(Guid id, CancellationToken token = default) => Task.FromResult(id == stored._id ? stored : null);
        public Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default) => throw new NotSupportedException();
        public Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Records every object handed in, in order. Save returns the fixed Result, so the test can
    /// tell the wrapper's return value apart from the storyboard it was given.
    /// </summary>
    private sealed class RecordingCommands : IStoryboardCommands
    {
        public readonly List<object> Received = [];
        public readonly Storyboard Result = new();

        public Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
        {
            Received.Add(storyboard);
            return Task.FromResult(Result);
        }

        public Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
        {
            Received.Add(keyframe);
            return Task.FromResult(keyframe);
        }

        public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default) => throw new NotSupportedException();
        public Task Delete(Guid id, CancellationToken token = default) => throw new NotSupportedException();
    }
}
