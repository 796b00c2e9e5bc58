/*
 * Immutable records carry footage, timeline segments, overlays and tracks to the editing view.
 * Footage and segment records build the text that screen readers announce for them.
 */
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public sealed record EditFootageItem(
    string Id,
    string Name,
    string Path,
    FootageKind Kind,
    string LengthText,
    bool IsMissing,
    byte[] Thumbnail)
{
    /// <summary>
    /// Missing footage gives only its name plus "missing". Otherwise Video reads as "video", any
    /// other kind as "sound", then the length text.
    /// </summary>
    public string AccessibleName => IsMissing ? Name + ", missing" : $"{Name}, {(Kind == FootageKind.Video ? "video" : "sound")}, {LengthText}";
}

public sealed record EditSegmentItem(
    string Id,
    string FootageId,
    string TrackName,
    string Name,
    TimeSpan Start,
    TimeSpan Length,
    bool IsLinked,
    bool IsSelected,
    byte[] Thumbnail)
{
    /// <summary>
    /// End is computed rather than stored: Start 2s plus Length 3s gives 5s.
    /// </summary>
    public TimeSpan End => Start + Length;
    /// <summary>
    /// The linked and selected suffixes are added only when their flags are true.
    /// </summary>
    public string AccessibleName => $"{Name}, {TrackName}, starts at {MainViewModel.EditClock(Start)}, {MainViewModel.EditClock(Length)} long{(IsLinked ? ", Linked" : "")}{(IsSelected ? ", selected" : "")}";
}

public sealed record EditOverlayItem(string SegmentId, PixelRect Place, double OpacityPercent, PixelSize Frame)
{
    /// <summary>
    /// These mirror the Place rectangle's fields directly.
    /// </summary>
    public double X => Place.X;
    public double Y => Place.Y;
    public double Width => Place.Width;
    public double Height => Place.Height;
}

public sealed record EditTrackItem(string Id, TrackKind Kind, string Name, IReadOnlyList<EditSegmentItem> Segments, bool Muted = false);

/// <summary>What dragging a segment would do.</summary>
public sealed record EditDropTarget(bool Allowed, TimeSpan Start, IReadOnlyList<EditDropPlace> Places);
