/*
 * Holds one prospect's video as an audited, numbered entity, with its storyboard link, status, due
 * date, target length, ordered list of steps and folder names; each step is a stored entity with
 * its own id.
 */
using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>A video made for one prospect: its storyboard, its steps and its content folder.</summary>
public class Presentation : AuditedEntity
{
    public string Prospect { get; set; } = "";
    public string Purpose { get; set; } = "";
    public Guid? StoryboardID { get; set; }
    public PresentationStatus Status { get; set; }
    public string FolderName { get; set; } = "";
    public string Audience { get; set; } = "";
    public string Hook { get; set; } = "";
    public DateOnly? DueDate { get; set; }
    public double? TargetSeconds { get; set; }
    public List<PresentationStep> Steps { get; set; } = [];
    public string? ContentRootPath { get; set; }

    /// <summary>
    /// Number 1 gives "PRES-01"; D2 pads only up to two digits, so 123 gives "PRES-123".
    /// </summary>
    protected override Func<string> FriendlyIDFunc => () => $"PRES-{Number:D2}";
}

/// <summary>One step of making the video.</summary>
public class PresentationStep : PersistableEntity
{
    public string Name { get; set; } = "";
}

/// <summary>
/// Draft is the enum's zero value, so a presentation built without a status reads as Draft.
/// </summary>
public enum PresentationStatus { Draft, Sent }
