using System;
using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;

internal class ClipPrompt : PersistableEntity
{
	/// <summary>
	/// Starts at 1, the same default the keyframes scene_number column uses.
	/// </summary>
	public int SceneNumber { get; set; } = 1;
	public string Motion { get; set; } = "";
	public string CameraMovement { get; set; } = "";
	public string Transition { get; set; } = "";
	public string Notes { get; set; } = "";
	/// <summary>
	/// Seconds the finished clip runs. Null when no duration has been set, which stays
	/// distinct from a real value.
	/// </summary>
	public double? DurationSeconds { get; set; }

	/// <summary>
	/// The keyframe this clip was moved to, addressed by its own Guid. Null means the clip
	/// has not been moved.
	/// </summary>
	public Guid? MovedToKeyframeID { get; set; } = null;

	/// <summary>
	/// Whether the one-time notice about this clip's card has already been logged, so it is
	/// not repeated.
	/// </summary>
	public bool NoCardNoticeLogged { get; set; } = false;

	/// <summary>
	/// D2 pads to at least two digits: scene 3 gives CLIP-03, scene 12 gives CLIP-12, and scene 100
	/// gives CLIP-100.
	/// </summary>
	protected override Func<string> FriendlyIDFunc => () => $"CLIP-{SceneNumber:D2}";
}
