/*
 * Checks the project-folder back end's rules as pure functions and small file round trips. These
 * cover three-way merges of a caller's edit against the copy held on disk, a lenient JSON reader
 * that records problems instead of failing, the repairs offered per problem kind, and the mapping
 * of paths under a Dropbox root to a stored {Dropbox} token. Merge calls take the baseline first,
 * then the caller's version, then the file's held version, and each expected result shows which
 * side every field comes from. Each test builds its own input; the only shared state is the
 * read-only serializer options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Stubs;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
using Xunit;
using Kind = TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model.ProjectFileProblemKind;
using Repair = TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model.ProjectFileRepair;

namespace DataAccess.Tests;

public class ProjectFolderRuleTests
{
    /// <summary>
    /// Parses a JSON literal that must be an object, so a malformed or non-object literal fails the
    /// test at once.
    /// </summary>
    private static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact] // a field takes the side that changed it; both changed: objects and _id-keyed arrays merge inside, else the caller wins
    public void Merge_text_combines_the_callers_edit_with_the_files()
    {
        // Traced per key: a changed only in the caller (2) and b only in the file (2), so each
        // keeps its change. c changed on both sides, to 3 and 4, and is a plain value, so the
        // caller's 3 wins. gone was removed by the file and untouched by the caller, so it stays
        // out. number also changed on both sides, but it is named in the last argument and takes
        // the file's 5 over the caller's 9.
        var baseline = """{"a":1,"b":1,"c":1,"gone":1,"number":1,"o":{"x":1,"y":1},"take":{"w":1,"z":1},"list":[{"_id":"p","v":1},{"_id":"q","v":1},{"_id":"t","v":1}],"plain":[1]}""";
        var caller = """{"a":2,"b":1,"c":3,"gone":1,"number":9,"o":{"x":2,"y":1},"take":{"w":2,"z":1},"list":[{"_id":"p","v":2},{"_id":"q","v":1},{"_id":"t","v":1},{"_id":"r","v":1}],"plain":[2]}""";
        var held = """{"a":1,"b":2,"c":4,"number":5,"o":{"x":1,"y":2},"take":{"w":1,"z":2},"list":[{"_id":"q","v":1},{"_id":"p","v":1},{"_id":"s","v":1}],"plain":[3]}""";

        var merged = JsonNode.Parse(ProjectFolderMerge.Text(baseline, caller, held, ["number"]));

        // o merges field by field, x 2 from the caller and y 2 from the file, while take comes out
        // as the caller's object whole, w 2 and z 1. In the _id-keyed list, t is gone because the
        // file removed it, p keeps the caller's v 2, r and s are added from each side, and the
        // file's q-before-p order holds. plain has no _id keys, so the caller's [2] replaces it.
        var expected = JsonNode.Parse("""{"a":2,"b":2,"c":3,"number":5,"o":{"x":2,"y":2},"take":{"w":2,"z":1},"list":[{"_id":"q","v":1},{"_id":"r","v":1},{"_id":"p","v":2},{"_id":"s","v":1}],"plain":[2]}""");
        Assert.True(JsonNode.DeepEquals(expected, merged), merged!.ToJsonString());
    }

    [Fact] // a removal by the file is kept, not written back as null; a field the caller set to null stays null
    public void Merge_object_tells_an_absent_field_from_a_null_one()
    {
        // The file dropped a while the caller left it at 1, so a stays absent. The caller set b to
        // null while the file kept 1, so the result carries an explicit null rather than dropping
        // b.
        var merged = ProjectFolderMerge.Object(Obj("""{"a":1,"b":1}"""), Obj("""{"a":1,"b":null}"""), Obj("""{"b":1}"""), []);
        Assert.Equal("""{"b":null}""", merged.ToJsonString());

        // With an empty baseline both sides add o; the two objects merge with the file's y first
        // and the caller's x appended, hence the serialized order y then x.
        var fromNothing = ProjectFolderMerge.Object(Obj("{}"), Obj("""{"o":{"x":1}}"""), Obj("""{"o":{"y":1}}"""), []);
        Assert.Equal("""{"o":{"y":1,"x":1}}""", fromNothing.ToJsonString());
    }

    [Fact] // the caller's reorder or removal wins; otherwise the file's order, with new elements after their neighbour
    public void Merge_order_keeps_both_sides_additions()
    {
        // The caller reordered abc to cab and the file appended d after c; the caller's order wins
        // and d follows its neighbour c, giving cdab.
        Assert.Equal("cdab", string.Concat(ProjectFolderMerge.Order("abc".ToList(), "cab".ToList(), "abcd".ToList())));
        // The file reversed to cba and the caller only inserted x after a, so the file's order
        // stands and x lands after a, which is now last.
        Assert.Equal("cbax", string.Concat(ProjectFolderMerge.Order("abc".ToList(), "axbc".ToList(), "cba".ToList())));
        // The caller removed b and the file changed nothing, so b stays out.
        Assert.Equal("ac", string.Concat(ProjectFolderMerge.Order("abc".ToList(), "ac".ToList(), "abc".ToList())));
        // x has nothing before it in the caller's list, so it goes first; the file's repeated b
        // appears once.
        Assert.Equal("xab", string.Concat(ProjectFolderMerge.Order("ab".ToList(), "xab".ToList(), "abb".ToList())));
    }

    /// <summary>
    /// Camel-case names match keys such as durationSeconds, and with the string enum converter a
    /// status is read from its name, so the unknown name Weird is a value that does not read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    [Fact] // unknown keys are noted; a value that does not read is noted, left out and the rest read
    public void Lenient_read_notes_unknown_keys_and_drops_bad_values()
    {
        // The input holds every case: promt is an unknown key close to prompt, durationSeconds
        // holds a string where a number is needed, Weird is no status name, and the one character
        // has an unknown key hat and a characterSheetID that is not a GUID.
        var node = Obj("""{"promt":"x","prompt":"p","durationSeconds":"long","status":"Weird","characters":[{"characterSheetID":"nope","hat":1}]}""");
        var notes = new List<JsonNote>();

        var card = LenientJson.Deserialize<Keyframe>(node, Options, notes, "empty");

        // Values that do not read are left out, so DurationSeconds and Status keep the type's
        // defaults, 5.0 and Planned, while the good prompt is read.
        Assert.Equal(("p", 5.0, KeyframeStatus.Planned), (card.Prompt, card.DurationSeconds, card.Status));
        // The reader leaves the input node as it was; the bad value is still there to show or
        // edit.
        Assert.Equal("long", (string)node["durationSeconds"]!);
        // Notes come in this order: unknown keys first (top level, then nested with an indexed
        // path), then top-level values that did not read, then nested ones under their own kind.
        // Messages name the key, suggest a near key and say what shape was expected.
        Assert.Collection(notes,
            note => Assert.Equal((Kind.UnknownKeyWillBeDroppedOnSave, true), (note.Kind, note.Message.Contains("`promt`") && note.Message.Contains("Did you mean `prompt`?"))),
            note => Assert.Equal((Kind.UnknownKeyWillBeDroppedOnSave, true), (note.Kind, note.Message.Contains("`characters[0].hat`"))),
            note => Assert.Equal((Kind.ValueNotUnderstood, true), (note.Kind, note.Message.Contains("`durationSeconds`") && note.Message.Contains("a number"))),
            note => Assert.Equal((Kind.ValueNotUnderstood, true), (note.Kind, note.Message.Contains("one of Planned"))),
            note => Assert.Equal((Kind.NestedValueNotUnderstood, true), (note.Kind, note.Message.Contains("`characters[0].characterSheetID`") && note.Message.Contains("a GUID in quotes"))));

        // A null notes list only stops the recording; the object read is the same, as the two
        // serialized forms show.
        var quiet = LenientJson.Deserialize<Keyframe>(node, Options, null, "empty");
        Assert.Equal(JsonSerializer.Serialize(card, Options), JsonSerializer.Serialize(quiet, Options));
    }

    [Fact] // at most 20 values are left out, then the file is unreadable; an empty record is refused
    public void Lenient_read_gives_up_past_the_removal_limit_and_refuses_an_empty_record()
    {
        // Builds an object whose props array holds count plain numbers, each of which fails to
        // read as a prop and must be left out.
        JsonObject WithBadProps(int count) => new() { ["props"] = new JsonArray([.. Enumerable.Repeat(1, count).Select(n => (JsonNode)n)]) };

        // Twenty removals are tolerated and leave Props empty; the twenty-first makes the whole
        // read fail with a JsonException.
        Assert.Empty(LenientJson.Deserialize<Keyframe>(WithBadProps(20), Options, null, "empty").Props);
        Assert.Throws<JsonException>(() => LenientJson.Deserialize<Keyframe>(WithBadProps(21), Options, null, "empty"));
        // An empty object is refused, and the exception message is the text passed as the last
        // argument.
        Assert.Equal("The card is empty.", Assert.Throws<JsonException>(() => LenientJson.Deserialize<Keyframe>([], Options, [], "The card is empty.")).Message);
    }

    /// <summary>
    /// Problem kinds the reader and store raise; the repair rules below are checked for each of
    /// them.
    /// </summary>
    private static readonly Kind[] Raised =
    [
        Kind.Unreadable, Kind.ConflictMarkers, Kind.StrandedRecord, Kind.FileNameDoesNotMatchContent, Kind.MissingID, Kind.DuplicateID,
        Kind.BrokenReference, Kind.UnknownKeyWillBeDroppedOnSave, Kind.ValueNotUnderstood, Kind.NestedValueNotUnderstood,
    ];

    [Fact] // every raised kind offers only repairs the store or the host carries out, and only those its flags allow
    public void Repairs_for_each_raised_kind_follow_the_flags()
    {
        Repair[] carriedOut = [Repair.UseHeldCopy, Repair.RestoreFromGit, Repair.RenameToMatchID, Repair.GiveANewID, Repair.RemoveTheLink, Repair.KeepAsRead, Repair.AskAgent, Repair.EditValue];
        foreach (var kind in Raised)
        {
            // The flags say whether a held copy exists, whether git can restore the file and
            // whether an agent is available. With all three on, each offered repair must be one in
            // carriedOut, and asking the agent must be among them.
            var all = ProjectFileRepairs.For(kind, hasHeldCopy: true, canRestoreFromGit: true, hasAgent: true);
            Assert.All(all, repair => Assert.Contains(repair, carriedOut));
            Assert.Contains(Repair.AskAgent, all);
            Assert.DoesNotContain(ProjectFileRepairs.For(kind, false, false, false), repair => repair is Repair.UseHeldCopy or Repair.RestoreFromGit or Repair.AskAgent);
        }

        // The calls with two flags still offer AskAgent. The list order is fixed: for Unreadable
        // the held copy comes before git and the agent.
        Assert.Equal([Repair.UseHeldCopy, Repair.RestoreFromGit, Repair.AskAgent], ProjectFileRepairs.For(Kind.Unreadable, true, true));
        // A stranded record is offered only the agent, even when a held copy and git are
        // available.
        Assert.Equal([Repair.AskAgent], ProjectFileRepairs.For(Kind.StrandedRecord, true, true));
        // Without a held copy, ValueNotUnderstood loses UseHeldCopy but keeps git, keeping the
        // value as read, the agent and editing the value.
        Assert.Equal([Repair.RestoreFromGit, Repair.KeepAsRead, Repair.AskAgent, Repair.EditValue], ProjectFileRepairs.For(Kind.ValueNotUnderstood, false, true));
        Assert.All(Enum.GetValues<Kind>(), kind => Assert.NotEmpty(ProjectFileRepairs.For(kind, true, true)));
        // A number outside the enum is rejected rather than given an empty list.
        Assert.Throws<ArgumentOutOfRangeException>(() => ProjectFileRepairs.For((Kind)99, true, true));
    }

    [Fact] // a path under a root is stored with the token and found again under the first root that exists
    public void Dropbox_paths_round_trip_through_the_token()
    {
        var work = Directory.CreateTempSubdirectory("dropbox-").FullName;
        try
        {
            // missing is never created and root is; the info file lists the personal path first
            // and writes the business path with a trailing separator.
            string missing = Path.Combine(work, "missing"), root = Directory.CreateDirectory(Path.Combine(work, "Dropbox")).FullName;
            var info = Path.Combine(work, "info.json");
            File.WriteAllText(info, JsonSerializer.Serialize(new { personal = new { path = missing }, business = new { path = root + Path.DirectorySeparatorChar } }));
            var log = new ConsoleErrorLogger();
            var roots = DropboxRoots.FromInfoFile(info, log);
            // Roots keep the file's order, include a folder that does not exist, and lose the
            // trailing separator.
            Assert.Equal([missing, root], roots.Roots);

            var pics = Directory.CreateDirectory(Path.Combine(root, "Prod", "pics")).FullName;
            // Stored paths are the token followed by forward slashes.
            Assert.Equal("{Dropbox}/Prod/pics", roots.ToStored(pics));
            Assert.Equal(pics, roots.ToLocal("{Dropbox}/Prod/pics"));
            Assert.Equal("{Dropbox}", roots.ToStored(root));
            Assert.Equal(root, roots.ToLocal("{Dropbox}"));
            // pics resolved under root because it exists there. Nothing named new exists under
            // either root, so the token falls back to the first root, missing, even though that
            // folder is absent.
            Assert.Equal(Path.Combine(missing, "new"), roots.ToLocal("{Dropbox}/new"));
            // These are left as they are: a sibling whose name only starts with the root's name, a
            // relative path, and a path that already holds the token.
            foreach (var unchanged in new[] { root + "2" + Path.DirectorySeparatorChar + "x", "relative/x", "{Dropbox}/x" })
                Assert.Equal(unchanged, roots.ToStored(unchanged));

            // A corrupt info file yields no roots and an error line in the log rather than an
            // exception.
            File.WriteAllText(info, "{ broken");
            Assert.Empty(DropboxRoots.FromInfoFile(info, log).Roots);
            Assert.Contains(log.Lines, line => line.StartsWith("error: Dropbox's info.json could not be read"));
        }
        finally { Directory.Delete(work, true); }
    }

    [Fact] // the separator follows the shape of the root, not of the running platform
    public void A_windows_shaped_dropbox_root_works_on_any_platform()
    {
        // A Windows-shaped root with a trailing backslash, given directly so the result does not
        // depend on the platform running it.
        var roots = new DropboxRoots([@"C:\Users\me\Dropbox\"]);

        Assert.Equal("{Dropbox}/Prod/pics", roots.ToStored(@"C:\Users\me\Dropbox\Prod\pics"));
        // Drive letter and folder names match regardless of case, and the root itself maps to the
        // bare token.
        Assert.Equal("{Dropbox}", roots.ToStored(@"c:\users\me\dropbox"));
        // Dropbox2 only shares a prefix with the root, so it is not under it.
        Assert.Equal(@"C:\Users\me\Dropbox2\x", roots.ToStored(@"C:\Users\me\Dropbox2\x"));
        // Back in local form the slashes become backslashes, because the root uses them.
        Assert.Equal(@"C:\Users\me\Dropbox\Prod\pics", roots.ToLocal("{Dropbox}/Prod/pics"));
    }
}
