/*
 * Models one storyboard card as a persistable entity: its place, the words and directions of its
 * shot, links to media items by nullable ID, characters and props, and a picture baseline. A new
 * card defaults to scene 1, 5 seconds, and empty strings and lists. Each of the small enums has
 * one member, so a new card's status, clip quality and other enum values are that member. ShotName
 * falls back to the scene padded to two digits, so scene 3 with a blank label gives "03".
 */
using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>One card of a storyboard: a shot, its picture, its clip and its words.</summary>
public class Keyframe : PersistableEntity
{
    /// <summary>
    /// The card's storyboard: a single-card save with a non-empty ID reads the stored storyboard by
    /// this ID to compare pictures.
    /// </summary>
    public Guid StoryboardID { get; set; }
    /// <summary>
    /// Agent text lists cards ordered by this value.
    /// </summary>
    public int Sequence { get; set; }
    public int SceneNumber { get; set; } = 1;
    public string Prompt { get; set; } = "";
    public string Motion { get; set; } = "";
    public string CameraMovement { get; set; } = "";
    public string Transition { get; set; } = "";
    /// <summary>
    /// Seconds writes this default as "5".
    /// </summary>
    public double DurationSeconds { get; set; } = 5;
    public string Notes { get; set; } = "";
    /// <summary>
    /// When this differs from the stored card's value, the stamping commands restamp
    /// PictureBaseline, but only on a card that already has one.
    /// </summary>
    public Guid? ImageMediaItemID { get; set; }
    public string Label { get; set; } = "";
    public string ShotType { get; set; } = "";
    public string Angle { get; set; } = "";
    public KeyframeSource? Source { get; set; }
    public string SourceReference { get; set; } = "";
    public string CueIn { get; set; } = "";
    public string CueOut { get; set; } = "";
    public string Narration { get; set; } = "";
    public string Why { get; set; } = "";
    public string Overlay { get; set; } = "";
    public KeyframeStatus Status { get; set; }
    public StoryLine? StoryLine { get; set; }
    public Guid? AssetMediaItemID { get; set; }
    /// <summary>
    /// Each entry names a character sheet with an optional variant, as KeyframeCharacter below.
    /// </summary>
    public List<KeyframeCharacter> Characters { get; set; } = [];
    public bool NoOneOnScreen { get; set; }
    public Guid? LocationID { get; set; }
    public KeyframeMaking? Making { get; set; }
    /// <summary>Null: no title set yet; "": a title chosen empty.</summary>
    public string? Title { get; set; }
    public string Lighting { get; set; } = "";
    public string Mood { get; set; } = "";
    /// <summary>
    /// The view is looked up among the views of the location named by LocationID; either ID failing
    /// to match gives no view.
    /// </summary>
    public Guid? LocationViewID { get; set; }
    public Guid? EndImageMediaItemID { get; set; }
    public string VideoMadeWith { get; set; } = "";
    public bool WithAudio { get; set; }
    public ClipQuality ClipQuality { get; set; }
    public Guid? CardImageMediaItemID { get; set; }
    public Guid? MadeFromKeyframeID { get; set; }
    public Guid? MadeFromMediaItemID { get; set; }
    public string ChangeFromSource { get; set; } = "";
    public List<KeyframeProp> Props { get; set; } = [];
    public string Captions { get; set; } = "";
    public string TransitionIn { get; set; } = "";
    /// <summary>
    /// Null means no baseline, and a save then leaves it null.
    /// </summary>
    public PictureBaseline? PictureBaseline { get; set; }
    public double? MusicHitSeconds { get; set; }
    public string MusicHitNote { get; set; } = "";

    /// <summary>The shot's name in messages: its label, else its scene.</summary>
    public string ShotName() => string.IsNullOrWhiteSpace(Label) ? $"{SceneNumber:D2}" : Label.Trim();
}

public sealed record KeyframeCharacter(Guid CharacterSheetID, Guid? CharacterVariantID);

public sealed record KeyframeProp(Guid PropID, Guid? PropStateID);

/// <summary>
/// Each enum here has one member, which is also its default value.
/// </summary>
public enum KeyframeStatus { Planned }

public enum ClipQuality { Full }

public enum KeyframeMaking { StartFromEnd }

public enum KeyframeSource { Generated }

public enum StoryLine { Main }
