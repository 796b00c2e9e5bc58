using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.System;

namespace GenieTake.App;

/// <summary>
/// Dragging a Segment's left or right edge trims it. While the edge is dragged, the ViewModel's
/// answer for where it would go is shown as a preview, snapping as it goes; letting go makes the trim
/// real. Hovering over an edge shows a resize cursor.
/// </summary>
public sealed partial class EditTimelineView
{
    private const double EdgePixels = 6;
    private EdgeDrag? _edgeDrag;

    /// <summary>Whether the pointer is over a trim edge, and which one: within <see cref="EdgePixels"/> of it,
    /// or a third of a narrow Segment, so a Segment shows both.</summary>
    private TrimEdge? EdgeAt(EditSegmentItem segment, double x)
    {
        var start = XOf(segment.Start);
        var end = XOf(segment.End);
        // Example: a 12 px Segment gets 4 px at each edge; a 60 px one gets the full 6. At most a
        // third per edge means the two never overlap and the middle stays free for moving.
        var reach = Math.Min(EdgePixels, (end - start) / 3);
        // The start edge is tested first.
        return x - start < reach ? TrimEdge.Start : end - x < reach ? TrimEdge.End : null;
    }

    private bool BeginTrim(PointerRoutedEventArgs e, EditSegmentItem segment, Point at)
    {
        // With no edge, or no capture, the caller tries a Segment drag instead.
        if (EdgeAt(segment, at.X) is not { } edge || !_canvas.CapturePointer(e.Pointer))
        {
            return false;
        }
        // Where on the edge it was grabbed, so the edge stays under the pointer as it moves on.
        _edgeDrag = new EdgeDrag(segment.Id, edge, FreeTimeAt(at.X) - (edge == TrimEdge.Start ? segment.Start : segment.End), at);
        return true;
    }

    /// <summary>While an edge is being dragged past the threshold, shows where the trim would take the
    /// Segment. Without an edge drag, shows a resize cursor over a trim edge and returns false.</summary>
    private bool MoveTrim(PointerRoutedEventArgs e)
    {
        var at = e.GetCurrentPoint(_canvas).Position;
        if (_edgeDrag is not { } drag || _vm is not { } vm)
        {
            // The resize cursor shows only while no drag or scrub is running.
            var overEdge = _segmentDrag is null && !_scrubbing && at.X >= HeaderWidth &&
                TrackAt(at.Y)?.Segments.FirstOrDefault(s => s.Start <= TimeAt(at.X) && TimeAt(at.X) < s.End) is { } segment &&
                EdgeAt(segment, at.X) is not null;
            // Null puts back the default cursor.
            ProtectedCursor = overEdge ? InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast) : null;
            return false;
        }
        if (!drag.Moving && Math.Abs(at.X - drag.From.X) < DragThreshold && Math.Abs(at.Y - drag.From.Y) < DragThreshold)
        {
            return true;
        }
        drag.Moving = true;
        ShowGhosts(vm.EditTrimTarget(drag.SegmentId, drag.Edge, drag.EdgeAt(FreeTimeAt(at.X)), SnapWithin(AltDown())));
        return true;
    }

    /// <summary>Ends an edge drag. Moving past the threshold trims the Segment to where the drag ended;
    /// otherwise it was a click on the edge. Returns false when no edge drag was in progress.</summary>
    private bool EndTrim(PointerRoutedEventArgs e)
    {
        if (_edgeDrag is not { } drag)
        {
            return false;
        }
        _edgeDrag = null;
        // Cleared before the ViewModel trims, so the redraw it queues finds no previews to put
        // back.
        ClearGhosts();
        _canvas.ReleasePointerCapture(e.Pointer);
        if (drag.Moving)
        {
            // A release short of the threshold was a click on the edge and trims nothing.
            _vm?.TrimEditSegment(drag.SegmentId, drag.Edge, drag.EdgeAt(FreeTimeAt(e.GetCurrentPoint(_canvas).Position.X)), SnapWithin(AltDown()));
        }
        return true;
    }

    private void CancelTrim()
    {
        _edgeDrag = null;
        ClearGhosts();
    }

    /// <summary>One edge drag in progress: which edge of which Segment is being trimmed, and where on it the
    /// edge was grabbed, so the edge's time can be worked out from the pointer's.</summary>
    private sealed record EdgeDrag(string SegmentId, TrimEdge Edge, TimeSpan Grip, Point From)
    {
        public bool Moving { get; set; }

        /// <summary>
        /// Example: grabbed 0.1 s right of an end at 10 s gives a grip of 0.1 s, so a pointer at
        /// 12.1 s puts the edge at 12 s.
        /// </summary>
        public TimeSpan EdgeAt(TimeSpan pointer) => pointer - Grip;
    }
}
