/*
 * Holds one storyboard's whole state as a single object: its title, bin folder, prompt settings,
 * animatic approval and build version, credit spends, and lists of character sheets, locations,
 * scenes, next-step marks, props and keyframe cards. Every list and the prompt and ledger objects
 * start out empty rather than null.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A storyboard: its cards and the sheets, props, locations, scenes and marks they draw on.</summary>
public class Storyboard : AuditedEntity
{
    public string Title { get; set; } = "";
    public string BinFolder { get; set; } = "";
    public BasePrompt BasePrompt { get; set; } = new();
    public AnimaticApproval? AnimaticApproval { get; set; }
    public int? AnimaticBuiltVersion { get; set; }
    public CreditLedger CreditLedger { get; set; } = new();
    public List<CharacterSheet> CharacterSheets { get; set; } = [];
    public List<Location> Locations { get; set; } = [];
    public List<Scene> Scenes { get; set; } = [];
    public List<NextStepMark> NextStepMarks { get; set; } = [];
    public List<Prop> Props { get; set; } = [];
    public List<Keyframe> Keyframes { get; set; } = [];

    /// <summary>
    /// The id a person reads is "SB-" plus Number padded to at least two digits: Number 3 gives
    /// "SB-03", and 123 gives "SB-123".
    /// </summary>
    protected override Func<string> FriendlyIDFunc => () => $"SB-{Number:D2}";
}
