using System.Globalization;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

public static class KeyframePromptComposer
{
    /// <summary>A duration as a bare number, the same on every computer: 5 gives "5", 2.5 gives "2.5".</summary>
    public static string Seconds(double seconds) => seconds.ToString("0.###", CultureInfo.InvariantCulture);
}
