using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The whole drawing state: the sticky <see cref="Mode"/>, whether the one-off picture
/// select is on, and which window the whiteboard is held on while it lasts.
///
/// The mode is the host's intent and is sticky until toggled or Stopped.
/// Selecting is a separate one-off.
/// The whiteboard holds to one window.
/// </summary>
public readonly record struct ScreenInkState(ScreenInkMode Mode, int Whiteboard, bool Selecting)
{
    /// <summary>Nothing held: no drawing, no whiteboard, no select.</summary>
    public static ScreenInkState Off => new(ScreenInkMode.Off, -1, false);
}

/// <summary>
/// What one command sends to the cast's windows, and the state it leaves.
///
/// Every cast window has its own drawing, and the host's drawer is forwarded to all of
/// them. A whiteboard, a click-wave, a text, an undo or a pen step goes to one window: the one the host is
/// pointing at, or the first when the host points at none.
/// </summary>
public sealed record ScreenInkPlan(
    IReadOnlyList<(int Window, ScreenInkCommand Command)> Sends,
    ScreenInkState Next)
{
    /// <summary>The sends and the next state one command produces.</summary>
    /// <param name="windows">How many cast windows are up.</param>
    /// <param name="pointer">The window the host's cursor is over, or -1 when none of them.</param>
    /// <param name="typing">The window whose page the host is typing into right now, or -1 when none of them.</param>
    public static ScreenInkPlan For(ScreenInkState state, ScreenInkCommand command, int windows, int pointer, int typing)
    {
        var sends = new List<(int Window, ScreenInkCommand Command)>();
        void All(ScreenInkCommand c)
        {
            for (var window = 0; window < windows; window++)
            {
                sends.Add((window, c));
            }
        }

        // This covers Stop as well: with no windows, even the selecting flag stays as it is.
        if (windows <= 0)
        {
            // Nothing is up to be drawn with or captured from: nothing is sent and
            // nothing flips.
            return new ScreenInkPlan(sends, state);
        }

        // A pointer outside the windows falls back to window 0.
        var target = pointer >= 0 && pointer < windows ? pointer : 0;
        var next = state;
        switch (command)
        {
            // These guarded cases sit above the bare Draw and Whiteboard labels, so those labels
            // only see a repeat toggle. Stop goes first so every window ends its old mode before
            // it starts drawing. Nothing is stopped when the mode was Off.
            case ScreenInkCommand.Draw when state.Mode != ScreenInkMode.Draw:
                // A drawer toggled on: everything stops whatever it was doing,
                // and every window draws.
                if (state.Mode != ScreenInkMode.Off)
                {
                    All(ScreenInkCommand.Stop);
                }
                All(ScreenInkCommand.Draw);
                // Selecting is kept, so a capture in progress survives a mode switch.
                next = state with { Mode = ScreenInkMode.Draw, Whiteboard = -1 };
                break;

            case ScreenInkCommand.Stop:
                // Always everywhere. A capture still waiting is given up with it.
                All(ScreenInkCommand.Stop);
                if (state.Selecting)
                {
                    All(ScreenInkCommand.CancelCapture);
                }
                // Off also clears Selecting. CancelCapture follows Stop, and only while selecting.
                next = ScreenInkState.Off;
                break;

            case ScreenInkCommand.Whiteboard when state.Mode != ScreenInkMode.Whiteboard:
                // One window's whiteboard.
                if (state.Mode != ScreenInkMode.Off)
                {
                    All(ScreenInkCommand.Stop);
                }
                sends.Add((target, ScreenInkCommand.Whiteboard));
                // The whiteboard's window is recorded here, so later text goes to it even if the
                // pointer moves.
                next = state with { Mode = ScreenInkMode.Whiteboard, Whiteboard = target };
                break;

            case ScreenInkCommand.Draw:
            case ScreenInkCommand.Whiteboard:
                // Toggled again while on: the mode goes off everywhere.
                All(ScreenInkCommand.Stop);
                next = state with { Mode = ScreenInkMode.Off, Whiteboard = -1 };
                break;

            case ScreenInkCommand.WriteText:
                // Typing wins over the whiteboard, and the whiteboard wins over the pointer.
                if (typing >= 0 && typing < windows)
                {
                    // The host is typing into one window, so only it answers.
                    sends.Add((typing, ScreenInkCommand.WriteText));
                }
                else if (state.Mode == ScreenInkMode.Whiteboard && state.Whiteboard >= 0 && state.Whiteboard < windows)
                {
                    // A whiteboard answers only on its own window.
                    sends.Add((state.Whiteboard, ScreenInkCommand.WriteText));
                }
                else
                {
                    // With the drawer off, every window picks up its pen first.
                    if (state.Mode == ScreenInkMode.Off)
                    {
                        All(ScreenInkCommand.Draw);
                        next = state with { Mode = ScreenInkMode.Draw };
                    }
                    // If the drawer is already on, or the whiteboard's index is out of range, the
                    // text goes to the pointed window without a mode change.
                    sends.Add((target, ScreenInkCommand.WriteText));
                }
                break;

            case ScreenInkCommand.ClickWave:
                // A click-wave goes only to the window the host is pointing at.
                if (target >= 0 && target < windows)
                {
                    sends.Add((target, ScreenInkCommand.ClickWave));
                }
                break;

            case ScreenInkCommand.CaptureText:
            case ScreenInkCommand.Snapshot:
            case ScreenInkCommand.ChoosePart:
                // A one-off: asking again while selecting gives it up.
                if (state.Selecting)
                {
                    // Any capture kind asked for while selecting cancels the select instead of
                    // starting a new one.
                    All(ScreenInkCommand.CancelCapture);
                    next = state with { Selecting = false };
                }
                else
                {
                    // The same capture command goes to every window. The mode is left as it is.
                    All(command);
                    next = state with { Selecting = true };
                }
                break;

            case ScreenInkCommand.CancelCapture:
                // CancelCapture is sent even when nothing is selecting.
                All(ScreenInkCommand.CancelCapture);
                next = state with { Selecting = false };
                break;

            case ScreenInkCommand.ClearStrokes:
            case ScreenInkCommand.ToggleStraightLine:
                // Every window's ink is cleared, and every window's pen goes straight or free alike.
                All(command);
                break;

            case ScreenInkCommand.UndoStroke:
            case ScreenInkCommand.CycleColor:
            case ScreenInkCommand.CycleWidth:
                // Only the pointed window answers, so one press is one step.
                sends.Add((target, command));
                break;

            // Any other command sends nothing and leaves the state as it is.
            default:
                break;
        }

        // Sends keep the order they were added in, so a Stop always precedes the Draw that follows
        // it.
        return new ScreenInkPlan(sends, next);
    }
}
