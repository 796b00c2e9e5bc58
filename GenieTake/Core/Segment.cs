using System.Text.Json.Serialization;

namespace GenieTake.Core;

/// <summary>
/// One clip on the timeline. Times are precise <see cref="TimeSpan"/>s. <see cref="InPoint"/> is where in the
/// source the segment starts; it plays for <see cref="Length"/>.
/// </summary>
/// <param name="Id">Stable per-segment key.</param>
/// <param name="FootageId"><see cref="Footage.Id"/>: which imported video or audio this clip cuts from.</param>
/// <param name="TrackId">Which lane it sits on; an id into <see cref="Track.Id"/>.</param>
/// <param name="Start">Where it lands on the timeline.</param>
/// <param name="InPoint">Where in the source it starts cutting.</param>
/// <param name="Length">How long it plays.</param>
/// <param name="Volume">Linear gain; <c>1</c> is unity.</param>
/// <param name="Place">Where it sits on screen and how large; absent means it fills the frame.</param>
/// <param name="Opacity">Its picture's, <c>0</c> is gone and <c>1</c> is opaque.</param>
public sealed record Segment(string Id, string FootageId, string TrackId,
                             TimeSpan Start, TimeSpan InPoint, TimeSpan Length,
                             double Volume = 1.0,
                             PixelRect? Place = null, double Opacity = 1.0)
{
    /// <summary>Derived (<c>Start + Length</c>), not stored, so it can never disagree.</summary>
    [JsonIgnore]
    public TimeSpan End => Start + Length;
}
