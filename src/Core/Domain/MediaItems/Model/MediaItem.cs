using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>A file in a bin, as the app knows it: who owns it, whether it is used, its caption and take.</summary>
public class MediaItem : AuditedEntity
{
    public string RelativePath { get; set; } = "";
    public FileKind Kind { get; set; }
    public string OwnerKind { get; set; } = "";
    public Guid OwnerID { get; set; }
    public bool IsUsed { get; set; }
    public string Caption { get; set; } = "";
    public bool IsMissing { get; set; }
    public long? SizeBytes { get; set; }
    public DateTimeOffset? DateModified { get; set; }
    public MediaTake? Take { get; set; }
    public StyleStamp? StyleStamp { get; set; }

    protected override Func<string> FriendlyIDFunc => () => $"MEDIA-{Number:D2}";
}

/// <summary>A take of a clip and what was wrong with it.</summary>
public sealed record MediaTake
{
    public string WhatWasWrong { get; init; } = "";
}

/// <summary>What made a picture or clip in the project's style.</summary>
public sealed record StyleStamp
{
    public string MadeWith { get; init; } = "";
}
