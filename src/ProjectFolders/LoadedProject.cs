using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

/// <summary>
/// Snapshot of one project folder as read, compared against later reads.
/// </summary>
internal sealed class LoadedProject(string folder, Stored<Presentation> presentation)
{
    public string Folder { get; } = folder;
    public Stored<Presentation> Presentation { get; set; } = presentation;
    public Stored<Storyboard>? Storyboard { get; set; }
    public IReadOnlyList<Guid> DeclaredCardOrder { get; set; } = Array.Empty<Guid>();
    public Dictionary<Guid, Stored<Keyframe>> Cards { get; set; } = new();
    public Dictionary<Guid, Stored<MediaItem>> Media { get; set; } = new();
    public Dictionary<Guid, long> CardAdded { get; set; } = new();
    /// <summary>
    /// A card not in CardAdded reads as revision 0.
    /// </summary>
    public long AddedAt(Guid cardID) => CardAdded.GetValueOrDefault(cardID);
    public void CarryAddedFrom(LoadedProject before, long revision)
    {
        // Cards kept from before keep their revision, new cards get this one, and removed cards
        // drop out.
        CardAdded = Cards.Keys.ToDictionary(id => id, id => before.Cards.ContainsKey(id) ? before.AddedAt(id) : revision);
    }
    public IReadOnlyList<ProjectFileProblem> ReadProblems { get; set; } = Array.Empty<ProjectFileProblem>();
    /// <summary>
    /// Recomputed on each read. Storyboard first, then presentation, cards, the rest, then file
    /// name ignoring case; the stable sort keeps one file's problems in order.
    /// </summary>
    public IReadOnlyList<ProjectFileProblem> Problems => ReadProblems.Concat(ProjectFolderLinks.Check(this)).OrderBy(problem => FileRank(problem.File)).ThenBy(problem => problem.File, StringComparer.OrdinalIgnoreCase).ToList();
    private static int FileRank(string file) => file switch { "storyboard.json" => 0, "presentation.json" => 1, _ when file.StartsWith("cards/", StringComparison.OrdinalIgnoreCase) => 2, _ => 3 };
    /// <summary>
    /// Compared as sorted lists of keys, so order doesn't matter but duplicates do.
    /// </summary>
    public bool HasSameProblemsAs(LoadedProject other) =>
        Problems.Select(ProblemKey).Order().SequenceEqual(other.Problems.Select(ProblemKey).Order());

    /// <summary>
    /// The message is part of the key, so rewording a message counts as a different problem.
    /// </summary>
    public static string ProblemKey(ProjectFileProblem problem) => $"{problem.File}|{problem.Kind}|{problem.Message}";

    public bool HasMergeConflict { get; set; }
    public List<Guid> EffectiveCardOrder()
    {
        // Example: declared [B, X, B] with cards {A, B, C} gives [B, A, C]; unknown and repeated
        // IDs drop, undeclared cards follow in Guid order.
        var order = DeclaredCardOrder.Where(Cards.ContainsKey).Distinct().ToList();
        order.AddRange(Cards.Keys.Except(order).OrderBy(id => id));
        return order;
    }

    /// <summary>
    /// Compares raw file text only; problems and the merge-conflict flag are not compared, and two
    /// null storyboards match.
    /// </summary>
    public bool HasSameFilesAs(LoadedProject other) =>
        Presentation.Text == other.Presentation.Text &&
        Storyboard?.Text == other.Storyboard?.Text &&
        SameTexts(Cards, other.Cards) &&
        SameTexts(Media, other.Media);
    private static bool SameTexts<T>(Dictionary<Guid, Stored<T>> first, Dictionary<Guid, Stored<T>> second) =>
        first.Count == second.Count && first.All(pair => second.TryGetValue(pair.Key, out var match) && match.Text == pair.Value.Text);
}

internal readonly record struct MediaFileState(long? SizeBytes, DateTimeOffset? DateModified, bool IsMissing);

internal static class ProjectFileRepairs
{
    /// <summary>
    /// Repairs come back in the order added. Any kind without a case throws, so each new kind needs
    /// one here.
    /// </summary>
    public static IReadOnlyList<ProjectFileRepair> For(ProjectFileProblemKind kind, bool hasHeldCopy, bool canRestoreFromGit, bool hasAgent = true)
    {
        var repairs = new List<ProjectFileRepair>();
        switch (kind)
        {
            case ProjectFileProblemKind.Unreadable or ProjectFileProblemKind.ConflictMarkers:
                if (hasHeldCopy) repairs.Add(ProjectFileRepair.UseHeldCopy);
                if (canRestoreFromGit) repairs.Add(ProjectFileRepair.RestoreFromGit);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.StrandedRecord:
                // Git gives back a file at its own path, so it cannot clear a stranded file's name.
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.ValueNotUnderstood or ProjectFileProblemKind.NestedValueNotUnderstood:
                if (hasHeldCopy) repairs.Add(ProjectFileRepair.UseHeldCopy);
                if (canRestoreFromGit) repairs.Add(ProjectFileRepair.RestoreFromGit);
                repairs.Add(ProjectFileRepair.KeepAsRead);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                repairs.Add(ProjectFileRepair.EditValue);
                break;
            case ProjectFileProblemKind.UnknownKeyWillBeDroppedOnSave:
                repairs.Add(ProjectFileRepair.KeepAsRead);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.MissingID or ProjectFileProblemKind.DuplicateID:
                repairs.Add(ProjectFileRepair.GiveANewID);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.BrokenReference:
                repairs.Add(ProjectFileRepair.RemoveTheLink);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.FileNameDoesNotMatchContent:
                repairs.Add(ProjectFileRepair.RenameToMatchID);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.StoryboardCouldNotBeReadAndWasRebuilt:
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                repairs.Add(ProjectFileRepair.RebuildFromCards);
                break;
            case ProjectFileProblemKind.MoreThanOnePlayheadOnCard:
                repairs.Add(ProjectFileRepair.BringPlayheadsTogether);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.StoryboardMentionsCardThatDoesNotExist:
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                repairs.Add(ProjectFileRepair.EditValue);
                break;
            case ProjectFileProblemKind.CannotSaveNewIdentity:
                repairs.Add(ProjectFileRepair.PickNewIdentity);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            case ProjectFileProblemKind.ThisProjectFileIsOpenAsMoreThanOneProject:
                repairs.Add(ProjectFileRepair.TakeOwnerOver);
                if (hasAgent) repairs.Add(ProjectFileRepair.AskAgent);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "No repairs are defined for this kind of problem.");
        }
        return repairs;
    }
}
