using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

public class CharacterSheet : PersistableEntity
{
    public string Name { get; set; } = "";
    public List<CharacterVariant> Variants { get; set; } = [];
    public Guid? ReferenceMediaItemID { get; set; }
    public Guid? StarterMediaItemID { get; set; }
}

public class CharacterVariant : PersistableEntity
{
    public string Outfit { get; set; } = "";
    public Guid? MediaItemID { get; set; }
}

public class Prop : PersistableEntity
{
    public string Name { get; set; } = "";
    public List<PropState> States { get; set; } = [];
    public Guid? ReferenceMediaItemID { get; set; }
}

public class PropState : PersistableEntity
{
    public string Name { get; set; } = "";
    public Guid? MediaItemID { get; set; }
}

public class Location : PersistableEntity
{
    public string Name { get; set; } = "";
    public List<LocationView> Views { get; set; } = [];
    public Guid? ReferenceMediaItemID { get; set; }
}

public class LocationView : PersistableEntity
{
    public string Name { get; set; } = "";
    public Guid? MediaItemID { get; set; }
}

/// <summary>A scene of the story; cards name it by its number.</summary>
public class Scene : PersistableEntity
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A mark on a card saying what is to be done next there.</summary>
public class NextStepMark : PersistableEntity
{
    public Guid KeyframeID { get; set; }
}

public class BasePrompt
{
    public Guid? StyleReferenceMediaItemID { get; set; }
}

/// <summary>The animatic version a person approved (1 or more).</summary>
public class AnimaticApproval
{
    public int Version { get; set; }
}

/// <summary>What the project has spent.</summary>
public class CreditLedger
{
    public List<string> Spends { get; set; } = [];
}

/// <summary>Where and when a card's picture was last changed.</summary>
public sealed record PictureBaseline(Guid? ImageMediaItemID, string ChangedBy, DateTimeOffset ChangedAt);
