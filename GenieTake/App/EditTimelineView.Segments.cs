using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Windows.Foundation;
using Windows.System;

namespace GenieTake.App;

/// <summary>Cutting and joining the selected Segment, and muting a Track - the edit feature's first
/// editing actions.</summary>
public sealed partial class EditTimelineView
{
    private ToggleButton MuteTrackButton(EditTrackItem track, double top, double height)
    {
        // The icon shows whether the Track is muted; for a Video Track the tooltip says that it mutes
        // its Linked sound.
        var button = new ToggleButton { IsChecked = track.Muted, Content = new FontIcon { Glyph = track.Muted ? "\uE74F" : "\uE767", FontSize = 10 }, Padding = new Thickness(4), MinWidth = 0, MinHeight = 0 };
        var tip = track.Kind == TrackKind.Video ? $"Mute {track.Name} (its Linked sound)" : $"Mute {track.Name}";
        AutomationProperties.SetName(button, $"Mute {track.Name}");
        // Spaces are removed from the name, so two Tracks whose names differ only in spaces get
        // the same automation id.
        AutomationProperties.SetAutomationId(button, $"EditMute{track.Name.Replace(" ", "")}");
        ToolTipService.SetToolTip(button, tip);
        button.Click += (_, _) =>
        {
            // The toggle has already flipped on click. If the ViewModel refuses, it goes back to
            // the Track's own state and nothing is announced.
            if (_vm?.MuteEditTrack(track, button.IsChecked == true) == true)
            {
                Announce(button.IsChecked == true ? $"{track.Name} muted" : $"{track.Name} unmuted");
            }
            else
            {
                button.IsChecked = track.Muted;
            }
        };
        Canvas.SetLeft(button, VideoRowHeight);
        Canvas.SetTop(button, top + (height - 20) / 2);
        return button;
    }

    /// <summary>The edit section's Split command: splits the Segment (and its Linked partner) at the
    /// playhead, and announces what happened.</summary>
    public void SplitAtPlayhead()
    {
        // Announces only when the ViewModel returns text to say.
        if (_vm?.SplitEditAtPlayhead() is { } said)
        {
            Announce(said);
        }
    }

    /// <summary>Puts the selected Segment's footage back together with what it was split from.</summary>
    public void JoinSelection()
    {
        if (_vm?.JoinEditSelection() is { } said)
        {
            Announce(said);
        }
    }

    /// <summary>Deletes the selected Segments.</summary>
    public void DeleteSelection()
    {
        if (_vm?.DeleteEditSelection() is { } said)
        {
            Announce(said);
        }
    }

    private bool OnCutKey(VirtualKey key)
    {
        // S splits, J joins and Delete deletes; not with the command key or Alt held.
        if (CommandKey.IsDown(IsDown) || IsDown(VirtualKey.Menu) || key is not (VirtualKey.Delete or VirtualKey.J or VirtualKey.S))
        {
            return false;
        }
        // After the check above only S, J and Delete remain, so the last branch is Delete.
        if (key == VirtualKey.S)
        {
            SplitAtPlayhead();
        }
        else if (key == VirtualKey.J)
        {
            JoinSelection();
        }
        else
        {
            DeleteSelection();
        }
        return true;
    }
}
