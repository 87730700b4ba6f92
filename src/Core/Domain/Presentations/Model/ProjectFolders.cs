/*
 * Defines the records and enums that report project folder health. A folder's state gives its
 * path, status, reason, the presentation it holds if any, its folder name and its problems. A
 * problem names its file, kind, optional record ID, message, the repairs offered and optional
 * detail. HasMergeConflict is set apart from the positional values and is false unless
 * initialized.
 */
namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>Something wrong in a project folder's file, and the repairs offered for it.</summary>
public sealed record ProjectFileProblem(string File, ProjectFileProblemKind Kind, Guid? RecordID, string Message,
    IReadOnlyList<ProjectFileRepair> Repairs, string? Detail = null);

/// <summary>A listed project folder and what became of it.</summary>
public sealed record ProjectFolderState(string Path, ProjectFolderStatus Status, string Reason, Guid? PresentationID,
    string FolderName, IReadOnlyList<ProjectFileProblem> Problems)
{
    /// <summary>
    /// Being init-only, it is set with an object initializer at construction and stays fixed
    /// afterwards.
    /// </summary>
    public bool HasMergeConflict { get; init; }
}

public enum ProjectFileProblemKind
{
    Unreadable,
    ConflictMarkers,
    StrandedRecord,
    FileNameDoesNotMatchContent,
    MissingID,
    DuplicateID,
    BrokenReference,
    UnknownKeyWillBeDroppedOnSave,
    ValueNotUnderstood,
    NestedValueNotUnderstood,
    StoryboardCouldNotBeReadAndWasRebuilt,
    MoreThanOnePlayheadOnCard,
    StoryboardMentionsCardThatDoesNotExist,
    CannotSaveNewIdentity,
    ThisProjectFileIsOpenAsMoreThanOneProject,
}

public enum ProjectFileRepair
{
    UseHeldCopy,
    RestoreFromGit,
    AskAgent,
    EditValue,
    RebuildFromCards,
    BringPlayheadsTogether,
    PickNewIdentity,
    TakeOwnerOver,
    RenameToMatchID,
    GiveANewID,
    RemoveTheLink,
    KeepAsRead,
    DuplicatesTheAsset,
    ReencodeTheSource,
}

/// <summary>
/// A state's Status is one of these five outcomes, and Reason carries the text that goes with it.
/// </summary>
public enum ProjectFolderStatus { Loaded, Absent, NotAProject, Failed, Duplicate }
