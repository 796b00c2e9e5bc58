using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using GenieTake.App.ViewModels;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace GenieTake.App;

/// <summary>
/// Keyboard and pointer way of moving around the edit feature's Timeline: the wheel scrolls it
/// sideways, <c>⌘</c> with the wheel zooms the time ruler around the pointer, <c>Shift</c> with the wheel
/// scrolls the Tracks, and the arrow keys move the playhead one frame at a time (<c>⇧</c>+arrow, one
/// second).
/// </summary>
public sealed partial class EditTimelineView
{
    /// <summary>The wheel delta one notch of a mouse wheel reports; the zoom and scroll count in notches.</summary>
    private const double WheelNotch = 120;

    /// <summary>How much one notch of the wheel zooms the ruler by.</summary>
    private const double ZoomPerNotch = 1.25;

    /// <summary>
    /// A peer for the view itself, so Announce has one to raise notifications from and screen
    /// readers get the name set in the constructor.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

    private void InitializeNavigation() => _canvas.PointerWheelChanged += OnWheel;

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        if (_vm is not { } vm)
        {
            return;
        }
        var wheel = e.GetCurrentPoint(_canvas);
        // Example: a delta of 240 is two notches. Smaller deltas give fractions of a notch.
        var notches = wheel.Properties.MouseWheelDelta / WheelNotch;
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
        {
            // The Tracks can be taller than the area the edit section has for them; when this view sits in
            // a ScrollViewer, Shift and the wheel scroll it.
            if (Parent is ScrollViewer tracks)
            {
                // Scrolls by the raw delta in pixels, not by notches.
                tracks.ChangeView(null, tracks.VerticalOffset - wheel.Properties.MouseWheelDelta, null);
            }
        }
        else if (e.KeyModifiers.HasFlag(CommandKey.Modifier))
        {
            // Example: two notches zoom by 1.25² = 1.5625, and minus two by 0.64. The anchor is
            // the pointer's place in the time column, held at 0 over the header.
            vm.ZoomEditTimeline(Math.Pow(ZoomPerNotch, notches), Math.Max(0, wheel.Position.X - HeaderWidth), TimelineWidth);
        }
        else
        {
            // The plain wheel moves along the time ruler, a tenth of its width per notch; a horizontal
            // wheel scrolls the other way round.
            vm.ScrollEditTimeline((wheel.Properties.IsHorizontalMouseWheel ? notches : -notches) * TimelineWidth / 10, TimelineWidth);
        }
        // Marked handled in every case, so the wheel does not also reach a parent ScrollViewer.
        e.Handled = true;
    }

    /// <summary>Left/Right move the playhead one frame (with Shift one second); Up/Down select the previous
    /// or next Segment, taking Shift to select several. Not with the command key or Alt held.</summary>
    private bool OnNavigationKey(MainViewModel vm, VirtualKey key)
    {
        // Refuses command-key and Alt chords, so they reach the undo and link handlers.
        if (CommandKey.IsDown(IsDown) || IsDown(VirtualKey.Menu))
        {
            return false;
        }
        switch (key)
        {
            case VirtualKey.Left:
            case VirtualKey.Right:
                vm.NudgeEditPlayhead(key == VirtualKey.Right ? 1 : -1, IsDown(VirtualKey.Shift));
                Announce(vm.EditTimeText);
                return true;
            case VirtualKey.Up:
            case VirtualKey.Down:
                if (vm.SelectNextEditSegment(key == VirtualKey.Down ? 1 : -1, IsDown(VirtualKey.Shift)) is { } segment)
                {
                    Announce(segment.AccessibleName);
                }
                // Up and Down count as handled even when there is no Segment to announce.
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads the key's state now, not the modifiers carried by the key event.
    /// </summary>
    private static bool IsDown(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>Announces a line to screen readers, such as the playhead position after frame-by-frame
    /// navigation or the name of a newly selected Segment.</summary>
    private void Announce(string text) => FrameworkElementAutomationPeer.CreatePeerForElement(this)
        .RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.MostRecent, text, "EditTimeline");
}
