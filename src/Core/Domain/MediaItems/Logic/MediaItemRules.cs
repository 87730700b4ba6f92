using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

public static class MediaItemChangeRules
{
    /// <summary>A rename keeps the file in its folder; changing only the letter case is a rename too.</summary>
    public static void RequireRenameInsideFolder(MediaItem item, string newRelativePath, string paramName)
    {
        if (!string.Equals(RelativePath.Parent(item.RelativePath), RelativePath.Parent(newRelativePath), StringComparison.Ordinal))
            throw new ArgumentException($"{item.RelativePath} can only be renamed inside its own folder.", paramName);
    }

    /// <summary>References move only between items of one kind and one owner.</summary>
    public static void RequireSameKindAndOwner(MediaItem oldItem, MediaItem newItem, string paramName)
    {
        if (oldItem.Kind != newItem.Kind || oldItem.OwnerKind != newItem.OwnerKind || oldItem.OwnerID != newItem.OwnerID)
            throw new ArgumentException($"{newItem.RelativePath} is not of the same kind and owner as {oldItem.RelativePath}.", paramName);
    }
}

/// <summary>What an item that takes another's place keeps of it: the caption it lacks, and the take it lacks (which then leaves the old one).</summary>
public sealed record MediaCarryOver(bool CopyCaption, bool MoveTake)
{
    public static MediaCarryOver Of(MediaItem oldItem, MediaItem newItem) => new(
        string.IsNullOrWhiteSpace(newItem.Caption) && !string.IsNullOrWhiteSpace(oldItem.Caption),
        newItem.Take is null && oldItem.Take is not null);

    public bool Any => CopyCaption || MoveTake;

    public string CaptionAfter(MediaItem oldItem, MediaItem newItem) => (CopyCaption ? oldItem.Caption : newItem.Caption) ?? "";

    public MediaTake? TakeAfter(MediaItem oldItem, MediaItem newItem) => MoveTake ? oldItem.Take : newItem.Take;
}
