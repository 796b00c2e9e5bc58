using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Windows.Foundation;
using Windows.System;

namespace GenieTake.App;

/// <summary>
/// Pointer handling for the edit feature's Timeline: a click or drag over the ruler scrubs the playhead,
/// and one over a Track selects the Segment under it. The playhead itself only moves through the
/// ViewModel, so the transport and the mouse always agree.
/// </summary>
public sealed partial class EditTimelineView
{
    private void InitializeInput()
    {
        _canvas.PointerPressed += OnPressed;
        _canvas.PointerMoved += OnMoved;
        _canvas.PointerReleased += OnReleased;
        _canvas.PointerCaptureLost += (_, _) =>
        {
            // Losing capture ends every gesture without committing it. A drag or trim cut short
            // this way changes nothing in the ViewModel.
            _scrubbing = false;
            CancelSegmentDrag();
            CancelTrim();
        };
        KeyDown += OnKeyDown;
        InitializeNavigation();
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_vm is not { } vm)
        {
            return;
        }
        // Focus moves to the timeline on any press, so its keys work right after a click.
        Focus(FocusState.Pointer);
        var point = e.GetCurrentPoint(_canvas).Position;
        e.Handled = true;
        if (point.Y < RulerHeight)
        {
            // The press scrubs either way; later moves only keep scrubbing if capture succeeded.
            _scrubbing = _canvas.CapturePointer(e.Pointer);
            vm.ScrubEditPlayhead(TimeAt(point.X));
            return;
        }
        if (point.X >= HeaderWidth && TrackAt(point.Y) is { } track)
        {
            // The first Segment whose start is at or before the time and whose end is after it. An
            // empty spot gives null, and a plain click passes that on to clear the selection.
            var segment = track.Segments.FirstOrDefault(s => s.Start <= TimeAt(point.X) && TimeAt(point.X) < s.End);
            if (e.KeyModifiers.HasFlag(CommandKey.Modifier))
            {
                // Ctrl-click takes the clicked Segment in or out of the selection; it does not move the
                // playhead, so specifying a range never scrubs the footage under it.
                if (segment is not null)
                {
                    vm.ToggleEditSegment(segment.Id);
                }
                return;
            }
            // A plain press selects before deciding between trim and move, so both always act on a
            // selected Segment.
            vm.SelectEditSegment(segment?.Id);
            // Over an edge, the drag trims; anywhere else it picks the Segment up to move it.
            if (segment is not null && !BeginTrim(e, segment, point))
            {
                BeginSegmentDrag(e, track, segment, point);
            }
            return;
        }
        // Presses in the header column, in the gaps between rows or below the Tracks clear the
        // selection.
        vm.SelectEditSegment(null);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        // A Segment drag comes first. MoveTrim also sets the hover cursor when no edge drag is
        // running. Scrubbing only follows a move neither of them took.
        if (MoveSegmentDrag(e) || MoveTrim(e))
        {
            return;
        }
        if (_scrubbing && _vm is { } vm)
        {
            vm.ScrubEditPlayhead(TimeAt(e.GetCurrentPoint(_canvas).Position.X));
        }
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        if (EndSegmentDrag(e) || EndTrim(e))
        {
            return;
        }
        if (!_scrubbing || _vm is not { } vm)
        {
            return;
        }
        _scrubbing = false;
        // The final position is written to EditPlayhead itself, not passed through
        // ScrubEditPlayhead.
        vm.EditPlayhead = TimeAt(e.GetCurrentPoint(_canvas).Position.X);
        _canvas.ReleasePointerCapture(e.Pointer);
    }

    /// <summary>Keys on the focused Timeline: Space plays and pauses, the command key with Z or Y undoes and
    /// redoes, and the navigation, cut and link keys follow.</summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_vm is not { } vm)
        {
            return;
        }
        // Space means playback while no button has focus. A selected button still lets Space press
        // itself (including the transport's play button).
        if (e.Key == VirtualKey.Space && e.OriginalSource is ButtonBase)
        {
            return;
        }
        if (e.Key == VirtualKey.Space)
        {
            // From the timeline's own key route, so "no button has focus" is pinned to something
            // that actually happened.
            vm.Log?.Invoke("Edit focus: Space reached the timeline");
            vm.ToggleEditPlayback();
            e.Handled = true;
            return;
        }
        // Groups as (Z or Y), then the command key must be down.
        if (e.Key is VirtualKey.Z or VirtualKey.Y && CommandKey.IsDown())
        {
            if (e.Key == VirtualKey.Z)
            {
                vm.UndoEdit();
            }
            else
            {
                vm.RedoEdit();
            }
            e.Handled = true;
            return;
        }
        // Navigation and cut keys refuse when the command key or Alt is down, and the link key
        // requires the command key. A key press therefore reaches at most one of them.
        if (OnNavigationKey(vm, e.Key))
        {
            e.Handled = true;
            return;
        }
        if (OnCutKey(e.Key))
        {
            e.Handled = true;
            return;
        }
        if (OnLinkKey(e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>Makes the selected Segments a Linked pair, or announces a reason they cannot be.</summary>
    public void LinkSelection()
    {
        if (_vm?.LinkEditSelection() is { } said)
        {
            Announce(said);
        }
    }

    /// <summary>Takes the selected Segment out of its Linked pair.</summary>
    public void UnlinkSelection()
    {
        if (_vm?.UnlinkEditSelection() is { } said)
        {
            Announce(said);
        }
    }

    /// <summary>Ctrl+L links the selection, Ctrl+Shift+L unlinks it; not with Alt held.</summary>
    private bool OnLinkKey(VirtualKey key)
    {
        // The command key is required, Alt rules it out, and Shift turns linking into unlinking.
        if (key != VirtualKey.L || !CommandKey.IsDown(IsDown) || IsDown(VirtualKey.Menu))
        {
            return false;
        }
        if (IsDown(VirtualKey.Shift))
        {
            UnlinkSelection();
        }
        else
        {
            LinkSelection();
        }
        return true;
    }
}
