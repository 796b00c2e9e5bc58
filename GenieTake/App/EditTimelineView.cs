using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace GenieTake.App;

/// <summary>
/// The edit feature's Timeline: ruler, Tracks, and the playhead. The ViewModel owns everything it
/// shows (<see cref="MainViewModel.EditTracks"/>, <see cref="MainViewModel.EditPlayhead"/>), so
/// apart from pointer tracking and hit testing this is just drawing. Coordinates inside the Canvas
/// include the header column; time coordinates do not.
/// </summary>
public sealed partial class EditTimelineView : UserControl
{
    /// <summary>
    /// Layout sizes in view pixels. Rows stack down from RulerHeight, each taking its height plus
    /// RowGap. TrackAt, Redraw and _rows must all use the same sums, or hit tests and previews land
    /// on the wrong row. Example: a first video row runs from 24 to 72, so the next row starts at
    /// 76.
    /// </summary>
    private const double HeaderWidth = 96;
    private const double RulerHeight = 24;
    private const double VideoRowHeight = 48;
    private const double AudioRowHeight = 30;
    private const double RowGap = 4;

    /// <summary>
    /// A transparent background, rather than none, makes the whole Canvas hit-testable. Presses,
    /// wheel and drag events then arrive over empty space between blocks as well.
    /// </summary>
    private readonly Canvas _canvas = new() { Background = new SolidColorBrush(Colors.Transparent) };
    private MainViewModel? _vm;
    /// <summary>
    /// The playhead shapes live across redraws and are added back last, so they sit above blocks
    /// and previews. Because they are not hit-testable, presses fall through them to the ruler and
    /// Segments.
    /// </summary>
    private readonly Rectangle _playhead = new() { Width = 2, IsHitTestVisible = false };
    private readonly Polygon _playheadHandle = new() { IsHitTestVisible = false };

    /// <summary>Decoded thumbnails keyed by their bytes, so a redraw re-uses them.</summary>
    private readonly Dictionary<byte[], ImageSource> _pictures = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Folds several changes made in one dispatcher turn into a single Redraw. It is cleared inside
    /// the queued callback before redrawing, so a change raised during that redraw can queue
    /// another.
    /// </summary>
    private bool _redrawQueued;

    /// <summary>Where each Track was drawn, so a drag preview finds the band it is over.</summary>
    private readonly Dictionary<string, (double Top, double Height)> _rows = new();

    /// <summary>The preview shapes on screen, so a redraw can put them back.</summary>
    private readonly List<Border> _ghosts = new();

    /// <summary>Where the new-Track strip was drawn this frame.</summary>
    private double _newTrackTop = RulerHeight;

    private const double NewTrackHeight = 34;
    /// <summary>
    /// SnapWithin turns SnapPixels into a time at the current zoom. DragThreshold is how far the
    /// pointer must travel on either axis before a press stops being a click.
    /// </summary>
    private const double SnapPixels = 8;
    private const double DragThreshold = 4;
    /// <summary>
    /// OnPressed starts at most one of a scrub, a Segment drag or an edge drag per press. Losing
    /// capture clears all three.
    /// </summary>
    private SegmentDrag? _segmentDrag;
    private bool _scrubbing;

    /// <summary>The ruler's tick steps in seconds, from the finest to the coarsest.</summary>
    private static readonly double[] TickSteps = { 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 };

    /// <summary>What a dragged Segment is carried by, decided when the drag begins and kept as it moves.</summary>
    private sealed record SegmentDrag(string SegmentId, string TrackId, TimeSpan Grip, Point From)
    {
        /// <summary>
        /// Set once the pointer passes DragThreshold and never reset. Coming back near the start
        /// still drops the Segment there rather than counting as a click.
        /// </summary>
        public bool Moving { get; set; }
    }

    public EditTimelineView()
    {
        // Focusable, so the arrows, Space, (Shift+)Up/Down (which walk the Segments in order) and Ctrl+(Shift+)L (link or
        // unlink the selection) work without the mouse.
        // System focus visuals draw the focus ring, so keyboard focus is visible, and narrator names the
        // timeline rather than its inner canvas.
        IsTabStop = true;
        UseSystemFocusVisuals = true;
        AutomationProperties.SetName(this, "Timeline");
        AutomationProperties.SetHelpText(this, CommandKey.Text(
            "Space plays and pauses. Left and Right move one frame, with Shift one second. Up and Down select " +
            "the previous or next Segment, with Shift they add it to the selection. The wheel scrolls, Ctrl and " +
            "the wheel zooms, Shift and the wheel scrolls the Tracks. S splits at the playhead, J joins the " +
            "selected piece with the ones it was split from, Delete deletes the selected Segments, and " +
            "dragging a Segment's edge trims it. Ctrl and a click adds a Segment to the selection or takes " +
            "it out, Ctrl+L links the selection, Ctrl+Shift+L unlinks it."));
        Content = _canvas;
        // Block widths and TimelineWidth follow ActualWidth, so a size change redraws at once
        // rather than queueing.
        _canvas.SizeChanged += (_, _) => Redraw();
        InitializeInput();
        InitializeDrag();
    }

    /// <summary>Width of the time ruler's column (total minus the header column).</summary>
    private double TimelineWidth => Math.Max(1, _canvas.ActualWidth - HeaderWidth);

    /// <summary>Starts showing the ViewModel's timeline, whenever it changes.</summary>
    public void Attach(MainViewModel vm)
    {
        // Unhooks the previous ViewModel first. The old one then stops redrawing this view, and
        // attaching the same one again does not hook its handlers twice.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnViewModelChanged;
            _vm.EditTracks.CollectionChanged -= OnTracksChanged;
        }
        _vm = vm;
        vm.PropertyChanged += OnViewModelChanged;
        vm.EditTracks.CollectionChanged += OnTracksChanged;
        Redraw();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A playhead change moves only the two playhead shapes, so scrubbing does not rebuild
        // every block. Other properties not listed below are ignored here.
        if (e.PropertyName == nameof(MainViewModel.EditPlayhead))
        {
            PlacePlayhead();
            return;
        }
        // The zoom changes after the Canvas has already laid out, and Scroll from the wheel is not a size,
        // so each of them redraws from the handler. Selecting a Segment does too, so it draws a box.
        if (e.PropertyName is nameof(MainViewModel.EditLength) or
            nameof(MainViewModel.EditSelectedSegments) or
            nameof(MainViewModel.EditTimelineShown))
        {
            QueueRedraw();
        }
    }

    private void OnTracksChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => QueueRedraw();

    private void QueueRedraw()
    {
        if (_redrawQueued)
        {
            return;
        }
        _redrawQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            _redrawQueued = false;
            Redraw();
        });
    }

    /// <summary>
    /// Where a time falls on the Canvas: the header column plus the time's place in the Timeline column,
    /// as the ViewModel lays it out.
    /// </summary>
    private double XOf(TimeSpan at) => HeaderWidth + (_vm?.EditTimeToX(at, TimelineWidth) ?? 0);

    /// <summary>The timeline column's time at the x of a point on the Canvas, as the ViewModel reads it. The
    /// ruler and the playhead use this; a drop uses <see cref="FreeTimeAt"/>.</summary>
    private TimeSpan TimeAt(double x) => _vm?.EditXToTime(x - HeaderWidth, TimelineWidth) ?? TimeSpan.Zero;

    /// <summary>The Track row at a point on the Canvas, if any.</summary>
    private EditTrackItem? TrackAt(double y)
    {
        var top = RulerHeight;
        // With no ViewModel the loop runs over an empty list and returns null.
        foreach (var track in _vm?.EditTracks ?? new ObservableCollection<EditTrackItem>())
        {
            var rowHeight = RowHeight(track);
            // Top edge inclusive, bottom exclusive. A y in the ruler, in a RowGap or below the
            // last row gives null. Example: with a video row at 24 to 72, y = 73 is in the gap.
            if (y >= top && y < top + rowHeight)
            {
                return track;
            }
            top += rowHeight + RowGap;
        }
        return null;
    }

    /// <summary>
    /// Only Video gets the taller row; every other kind gets the audio height.
    /// </summary>
    private static double RowHeight(EditTrackItem track) => track.Kind == TrackKind.Video ? VideoRowHeight : AudioRowHeight;

    private void Redraw()
    {
        // This also takes the playhead and any previews off. Both are added back at the end of
        // Redraw, the playhead last, so it draws over the previews.
        _canvas.Children.Clear();
        var vm = _vm;
        if (vm is null)
        {
            return;
        }
        DrawRuler(vm);

        var top = RulerHeight;
        // The thumbnails themselves live on the Core's Segments, which the ViewModel owns; the bytes are
        // stable while a zoom only changes how many columns show and how wide, so the images can be reused.
        // A picture is decoded once, when a redraw first asks for it.
        var pictures = new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
        _rows.Clear();
        foreach (var track in vm.EditTracks)
        {
            var rowHeight = RowHeight(track);
            var row = new Border
            {
                Width = TimelineWidth,
                Height = rowHeight,
                CornerRadius = new CornerRadius(4),
                Background = Brush("SkinSurface2"),
            };
            Canvas.SetLeft(row, HeaderWidth);
            Canvas.SetTop(row, top);
            _canvas.Children.Add(row);

            var label = new TextBlock { Text = track.Name, Foreground = Brush("SkinMuted"), FontSize = 12, Width = HeaderWidth - 52 };
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, top + (rowHeight - 16) / 2);
            _canvas.Children.Add(label);
            _canvas.Children.Add(MuteTrackButton(track, top, rowHeight));
            _canvas.Children.Add(RemoveTrackButton(track, top, rowHeight));
            // Kept so ShowGhosts can put a preview on the right band without walking the Tracks
            // again.
            _rows[track.Id] = (top, rowHeight);

            foreach (var segment in track.Segments)
            {
                if (segment.Thumbnail is { } jpeg)
                {
                    pictures.Add(jpeg);
                }
                // Segments wholly left of the time column or right of the Canvas are not drawn.
                // Their thumbnails were already added above, so their cache entries survive.
                if (XOf(segment.End) < HeaderWidth || XOf(segment.Start) > _canvas.ActualWidth)
                {
                    continue;
                }
                _canvas.Children.Add(SegmentBlock(track, segment, top, rowHeight));
            }
            top += rowHeight + RowGap;
        }
        // Drops pictures no Segment refers to any more. ToList comes first because the dictionary
        // cannot change while its keys are being enumerated.
        foreach (var stale in _pictures.Keys.Where(k => !pictures.Contains(k)).ToList())
        {
            _pictures.Remove(stale);
        }

        top = DrawNewTrackStrip(top);
        // The view's Height comes from its content: the rows, the new-Track strip and one gap.
        // This is what a parent ScrollViewer scrolls when Shift and the wheel move the Tracks.
        Height = top + RowGap;
        // Previews survive a redraw during a drag: _ghosts still holds them, and they go back
        // above the new blocks.
        foreach (var ghost in _ghosts)
        {
            _canvas.Children.Add(ghost);
        }

        // The fill is looked up on every redraw, so it follows the current SkinAccent resource.
        _playhead.Fill = Brush("SkinAccent");
        _playheadHandle.Fill = Brush("SkinAccent");
        _canvas.Children.Add(_playhead);
        _canvas.Children.Add(_playheadHandle);
        PlacePlayhead();
    }

    private void DrawRuler(MainViewModel vm)
    {
        // The finest step that keeps the labels a readable distance apart at this zoom.
        var (_, window) = vm.EditTimelineShown;
        // A zero-length window gives 0 pixels per second, and the loop below then draws no ticks.
        var perSecond = window.TotalSeconds > 0 ? TimelineWidth / window.TotalSeconds : 0;
        // Example: 800 px showing 60 s is 13.3 px per second. 2 s gives 26.7 px, and 5 s gives
        // 66.7 px, the first step of at least 64 px. When no step is wide enough, the coarsest is
        // used. TickSteps must stay in ascending order for this to pick the finest step.
        var step = TickSteps.FirstOrDefault(s => s * perSecond >= 64, TickSteps[^1]);
        // The first tick is the first multiple of the step at or after the window's start.
        // Example: a start of 12 s with a 5 s step gives ceil(2.4) = 3, a first tick at 15 s. The
        // epsilon stops a quotient a hair above a whole number, like 3.0000000000004, from
        // skipping the tick at the start itself.
        var first = (long)Math.Ceiling((vm.EditTimelineShown.Start.TotalSeconds / step) - 1e-9);
        // The loop ends only through the break once a tick passes the right edge. The perSecond
        // test keeps it from starting when there is nothing to space ticks by.
        for (var n = first; perSecond > 0; n++)
        {
            // Rounded to milliseconds, so steps like 3 × 0.1 give 0.3 rather than
            // 0.30000000000000004. RulerLabel depends on this for its Milliseconds == 0 test.
            var at = Math.Round(n * step, 3);
            var x = XOf(TimeSpan.FromSeconds(at));
            if (x > _canvas.ActualWidth)
            {
                break;
            }
            var mark = new Rectangle { Width = 1, Height = 8, Fill = Brush("SkinMuted") };
            Canvas.SetLeft(mark, x);
            Canvas.SetTop(mark, RulerHeight - 8);
            _canvas.Children.Add(mark);

            var label = new TextBlock { Text = RulerLabel(TimeSpan.FromSeconds(at)), FontSize = 11, Foreground = Brush("SkinMuted") };
            Canvas.SetLeft(label, x + 3);
            Canvas.SetTop(label, 0);
            _canvas.Children.Add(label);
        }
    }

    /// <summary>
    /// From one hour up, h:mm:ss. Below that, m:ss for whole seconds, otherwise m:ss with tenths.
    /// Examples: 3725 s gives "1:02:05", 65.5 s gives "1:05.5".
    /// </summary>
    private static string RulerLabel(TimeSpan at) => at.TotalHours >= 1 ? at.ToString(@"h\:mm\:ss") : at.Milliseconds == 0 ? at.ToString(@"m\:ss") : at.ToString(@"m\:ss\.f");

    /// <summary>One Segment: its Thumbnail (the edit decodes and keeps one per Segment), its name and,
    /// when it has a Partner, a mark that says so.</summary>
    private Border SegmentBlock(EditTrackItem track, EditSegmentItem segment, double top, double height)
    {
        // The block is clipped to the time column on the left and the Canvas on the right, so it
        // never covers the header labels. It is at least 4 px wide, so a very short Segment can
        // still be seen and clicked. Example: a Segment from x 60 to 200 draws at 96 with width
        // 104.
        var left = Math.Max(HeaderWidth, XOf(segment.Start));
        var width = Math.Max(4, Math.Min(_canvas.ActualWidth, XOf(segment.End)) - left);

        var content = new Grid { ColumnSpacing = 4 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (segment.Thumbnail is { } jpeg && Picture(jpeg) is { } picture)
        {
            content.Children.Add(new Image { Source = picture, Height = height - 8, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center });
        }
        var name = new TextBlock { Text = segment.Name, FontSize = 12, Foreground = Brush("SkinText"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The automation name comes from AccessibleName, not from the Name shown, which may be cut
        // off with an ellipsis.
        AutomationProperties.SetName(name, segment.AccessibleName);
        Grid.SetColumn(name, 1);
        content.Children.Add(name);
        if (segment.IsLinked)
        {
            var link = new FontIcon { Glyph = "\uE71B", Foreground = Brush("SkinText"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(link, "Linked");
            Grid.SetColumn(link, 2);
            content.Children.Add(link);
        }
        var block = new Border
        {
            Width = width,
            Height = height - 4,
            Padding = new Thickness(4, 2, 4, 2),
            CornerRadius = new CornerRadius(4),
            Background = Brush("SkinBackground"),
            // Selection is a box around the whole block, not a tint over an image you cannot see.
            BorderBrush = segment.IsSelected ? Brush("SkinAccent") : Brush("SkinBorder"),
            BorderThickness = new Thickness(segment.IsSelected ? 2 : 1),
            Child = content,
            Tag = segment.Id,
        };
        ToolTipService.SetToolTip(block, segment.AccessibleName);
        Canvas.SetLeft(block, left);
        Canvas.SetTop(block, top + 2);
        return block;
    }

    private void PlacePlayhead()
    {
        var vm = _vm;
        if (vm is null)
        {
            return;
        }
        // There may be time left of the Timeline column, so the playhead there is off to the left.
        var x = XOf(vm.EditPlayhead);
        // One pixel of slack on each side keeps a playhead that sits exactly on the column's edges
        // showing. Its 2 px bar is centred on x.
        var visible = x >= HeaderWidth - 1 && x <= _canvas.ActualWidth + 1;
        _playhead.Visibility = _playheadHandle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _playhead.Height = Math.Max(0, Height - 4);
        Canvas.SetLeft(_playhead, x - 1);
        Canvas.SetTop(_playhead, 0);
        // A downward triangle at the top of the ruler, 12 px wide and 10 px tall, with its point
        // at x.
        _playheadHandle.Points = new PointCollection { new(x - 6, 0), new(x + 6, 0), new(x, 10) };
    }

    private ImageSource? Picture(byte[] jpeg)
    {
        // A thumbnail that decodes to null is stored as null too. It is then not decoded again
        // until it leaves every Segment and is evicted.
        if (!_pictures.TryGetValue(jpeg, out var picture))
        {
            _pictures[jpeg] = picture = MainWindow.Picture(jpeg);
        }
        return picture;
    }

    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>The Footage the edit is currently dragging from its Footage list.</summary>
    public EditFootageItem? DraggedFootage { get; set; }

    private void InitializeDrag()
    {
        _canvas.AllowDrop = true;
        _canvas.DragOver += OnFootageDragOver;
        // Takes the previews off when the drag leaves the Canvas without a drop, so they do not
        // linger.
        _canvas.DragLeave += (_, _) => ClearGhosts();
        _canvas.Drop += OnFootageDrop;
    }

    /// <summary>The time at an x on the Canvas. A place to put a Segment may fall before the start or
    /// stick out past the end, so it is not clamped here; the ViewModel decides where it may go.</summary>
    private TimeSpan FreeTimeAt(double x)
    {
        // Works from two points of XOf, so it relies on the ViewModel's mapping being a straight
        // line in time. Example: if 0 s is at x 96 and 1 s at x 146, that is 50 px per second, and
        // x 71 gives -0.5 s. With no ViewModel, or no positive scale, the answer is zero.
        var none = XOf(TimeSpan.Zero);
        var scale = XOf(TimeSpan.FromSeconds(1)) - none;
        return scale <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((x - none) / scale);
    }

    /// <summary>
    /// How far a drag snaps, in time: <see cref="SnapPixels"/> at the current zoom, or nothing at all
    /// while Option is held. A Segment left inside this distance of where it belongs snaps to it when
    /// it is dropped; one further away stays free.
    /// </summary>
    private TimeSpan SnapWithin(bool alt)
    {
        var scale = XOf(TimeSpan.FromSeconds(1)) - XOf(TimeSpan.Zero);
        // Example: at 50 px per second, 8 px snaps within 0.16 s. The result is zero while Option
        // is held or when there is no positive scale.
        return alt || scale <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(SnapPixels / scale);
    }

    /// <summary>Whether Option is held, which switches Snapping off for a drag in progress.</summary>
    private static bool AltDown() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);

    private void BeginSegmentDrag(PointerRoutedEventArgs e, EditTrackItem track, EditSegmentItem segment, Point at)
    {
        // If capture fails no drag starts, but the press has still selected the Segment.
        if (!_canvas.CapturePointer(e.Pointer))
        {
            return;
        }
        // Where on the Segment it was picked up, so it does not jump under the pointer as it moves on.
        _segmentDrag = new SegmentDrag(segment.Id, track.Id, FreeTimeAt(at.X) - segment.Start, at);
    }

    /// <summary>While a Segment is being dragged: shows where it would go, once the pointer has moved
    /// past the threshold. Returns false when no Segment drag is in progress.</summary>
    private bool MoveSegmentDrag(PointerRoutedEventArgs e)
    {
        if (_segmentDrag is not { } drag || _vm is not { } vm)
        {
            return false;
        }
        var position = e.GetCurrentPoint(_canvas).Position;
        if (!drag.Moving && Math.Abs(position.X - drag.From.X) < DragThreshold && Math.Abs(position.Y - drag.From.Y) < DragThreshold)
        {
            return true;
        }
        drag.Moving = true;
        var place = SegmentDropAt(drag, position);
        // Only a preview of the ViewModel's answer; nothing moves until release.
        ShowGhosts(vm.EditMoveTarget(drag.SegmentId, place.TrackId, place.Start, SnapWithin(AltDown())));
        return true;
    }

    /// <summary>Where dropping a Segment puts it: the Track row under the pointer, when there is one,
    /// otherwise the Track it came from, at the time the grab point lands.</summary>
    private (string TrackId, TimeSpan Start) SegmentDropAt(SegmentDrag drag, Point at) =>
        (TrackAt(at.Y)?.Id ?? drag.TrackId, FreeTimeAt(at.X) - drag.Grip);

    /// <summary>
    /// Ends a Segment drag, moving the Segment when the pointer moved enough to count as one rather than a
    /// click. Returns false when no Segment drag was in progress, e.g. for a Trim.
    /// </summary>
    private bool EndSegmentDrag(PointerRoutedEventArgs e)
    {
        if (_segmentDrag is not { } drag)
        {
            return false;
        }
        // The state and previews are cleared before the ViewModel is called. Redraw puts back
        // whatever _ghosts holds, so the redraw that the move queues must find the list empty.
        _segmentDrag = null;
        ClearGhosts();
        _canvas.ReleasePointerCapture(e.Pointer);
        // A release that never passed the threshold was a click: the Segment stays selected from
        // the press and does not move.
        if (drag.Moving && _vm is not null)
        {
            var place = SegmentDropAt(drag, e.GetCurrentPoint(_canvas).Position);
            _vm.MoveEditSegment(drag.SegmentId, place.TrackId, place.Start, SnapWithin(AltDown()));
        }
        return true;
    }

    private void CancelSegmentDrag()
    {
        // Ends the drag without moving anything; the capture-lost handler uses this.
        _segmentDrag = null;
        ClearGhosts();
    }

    /// <summary>Footage is being dragged over the Timeline: shows where it would go.</summary>
    private void OnFootageDragOver(object sender, DragEventArgs e)
    {
        var target = DropTarget(e);
        if (target is null)
        {
            e.AcceptedOperation = DataPackageOperation.None;
            ClearGhosts();
            return;
        }
        // Previews show even where the drop is not allowed, drawn in ShowGhosts' not-allowed
        // style.
        ShowGhosts(target);
        e.AcceptedOperation = target.Allowed ? DataPackageOperation.Link : DataPackageOperation.None;
        // What the drop will do, where the system shows it under the pointer.
        e.DragUIOverride.Caption = target.Allowed ? "Place here" : "Cannot place here";
        e.Handled = true;
    }

    /// <summary>Places the dragged Footage where it was dropped: on the Track row under the pointer, or
    /// below the Tracks for a new one. A drop on the ruler does nothing.</summary>
    private void OnFootageDrop(object sender, DragEventArgs e)
    {
        // Previews are cleared first so they go on every path, including the early returns.
        ClearGhosts();
        if (DraggedFootage is not { } footage || _vm is not { } vm)
        {
            return;
        }
        var at = e.GetPosition(_canvas);
        if (at.Y < RulerHeight)
        {
            return;
        }
        // TrackAt gives null both below the rows and in the gaps between them; both reach the
        // ViewModel as a null Track id. Snapping follows the Alt modifier the drag event reports,
        // not the key state.
        vm.PlaceEditFootageAt(footage, TrackAt(at.Y)?.Id, FreeTimeAt(at.X),
            SnapWithin(e.Modifiers.HasFlag(DragDropModifiers.Alt)));
        e.Handled = true;
    }

    /// <summary>Where the dragged Footage would go, as the ViewModel decides it; null when nothing is
    /// dragged or the pointer is over the ruler.</summary>
    private EditDropTarget? DropTarget(DragEventArgs e)
    {
        if (DraggedFootage is not { } footage || _vm is not { } vm)
        {
            return null;
        }
        var at = e.GetPosition(_canvas);
        var trackId = at.Y < RulerHeight ? null : TrackAt(at.Y)?.Id;
        // The ruler test must match OnFootageDrop's, or the preview would promise a drop that does
        // nothing.
        return at.Y < RulerHeight
            ? null
            : vm.EditPlaceTarget(footage, trackId, FreeTimeAt(at.X), SnapWithin(e.Modifiers.HasFlag(DragDropModifiers.Alt)));
    }

    /// <summary>Shows a drop target's Segments over the Tracks they would go into. The Canvas is redrawn
    /// while the drag is in progress, so the previews are laid on top and taken off again afterwards.</summary>
    private void ShowGhosts(EditDropTarget target)
    {
        // Clearing first makes each call replace the previews rather than stack them.
        ClearGhosts();
        foreach (var place in target.Places)
        {
            double top, height;
            // A place with no Track id, or with one not drawn this frame, goes on the new-Track
            // strip's band.
            if (place.TrackId is not null && _rows.TryGetValue(place.TrackId, out var row))
            {
                (top, height) = row;
            }
            else
            {
                (top, height) = (_newTrackTop, NewTrackHeight);
            }
            var left = XOf(place.Start);
            var ghost = new Border
            {
                Width = Math.Max(4, XOf(place.Start + place.Length) - left),
                Height = height - 4,
                CornerRadius = new CornerRadius(4),
                Background = Brush(target.Allowed ? "SkinAccent" : "SkinBackground"),
                BorderBrush = Brush("SkinText"),
                BorderThickness = new Thickness(target.Allowed ? 0 : 2),
                Opacity = target.Allowed ? 0.55 : 0.85,
                Child = target.Allowed ? null : new FontIcon { Glyph = "\uE711", Foreground = Brush("SkinText"), FontSize = 12 },
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(ghost, left);
            Canvas.SetTop(ghost, top + 2);
            // Kept in _ghosts so ClearGhosts can take them off and Redraw can put them back.
            _ghosts.Add(ghost);
            _canvas.Children.Add(ghost);
        }
    }

    private void ClearGhosts()
    {
        foreach (var ghost in _ghosts)
        {
            // Removal is by reference; a preview that is no longer on the Canvas is simply not
            // found.
            _canvas.Children.Remove(ghost);
        }
        _ghosts.Clear();
    }

    private Button RemoveTrackButton(EditTrackItem track, double top, double height)
    {
        var button = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 }, Padding = new Thickness(4), MinWidth = 0, MinHeight = 0 };
        AutomationProperties.SetName(button, $"Remove {track.Name}");
        ToolTipService.SetToolTip(button, $"Remove {track.Name}");
        button.Click += async (_, _) =>
        {
            if (_vm is not { } vm)
            {
                return;
            }
            // A Track with nothing to ask about is removed without a dialog.
            if (vm.EditTrackRemovePrompt(track) is not { } prompt)
            {
                vm.RemoveEditTrack(track);
                return;
            }
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = $"Remove {track.Name}?",
                Content = prompt,
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Only the Remove button removes; Cancel or dismissing the dialog leaves the Track.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                vm.RemoveEditTrack(track);
            }
        };
        Canvas.SetLeft(button, HeaderWidth - 24);
        Canvas.SetTop(button, top + (height - 20) / 2);
        return button;
    }

    private double DrawNewTrackStrip(double top)
    {
        // ShowGhosts places previews for a new Track on this band.
        _newTrackTop = top;
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Height = NewTrackHeight };
        strip.Children.Add(AddTrackButton(TrackKind.Video, "Add video Track"));
        strip.Children.Add(AddTrackButton(TrackKind.Audio, "Add audio Track"));
        strip.Children.Add(new TextBlock { Text = "Drop Footage here for a new Track", FontSize = 12, Foreground = Brush("SkinMuted"), VerticalAlignment = VerticalAlignment.Center });
        Canvas.SetLeft(strip, HeaderWidth);
        Canvas.SetTop(strip, top);
        _canvas.Children.Add(strip);
        // The returned bottom edge becomes the view's Height in Redraw.
        return top + NewTrackHeight;
    }

    private Button AddTrackButton(TrackKind kind, string text)
    {
        var button = new Button { Content = text, FontSize = 12, Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => _vm?.AddEditTrack(kind);
        return button;
    }
}
