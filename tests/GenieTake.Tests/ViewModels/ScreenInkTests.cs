using GenieTake.App.ViewModels;
using GenieTake.Core;
using static GenieTake.App.ViewModels.ScreenInkCommand;

namespace GenieTake.Tests.ViewModels;

/// <summary>Which of the screens' ink surfaces each ink command reaches (what MacScreenInk carries out).</summary>
public sealed class ScreenInkTests
{
    private static ScreenInkPlan Press(ref ScreenInkState state, ScreenInkCommand command, int windows = 2, int pointer = 1, int typing = -1)
    {
        var plan = ScreenInkPlan.For(state, command, windows, pointer, typing);
        state = plan.Next;
        return plan;
    }

    [Fact]
    public void Drawing_then_a_whiteboard_with_a_note_then_stop()
    {
        var state = ScreenInkState.Off;

        Assert.Equal([(0, Draw), (1, Draw)], Press(ref state, Draw).Sends);
        Assert.Equal([(0, Stop), (1, Stop), (1, Whiteboard)], Press(ref state, Whiteboard).Sends);
        Assert.Equal([(1, WriteText)], Press(ref state, WriteText, pointer: 0).Sends);
        Assert.Equal([(0, ScreenInkCommand.ClickWave)], Press(ref state, ScreenInkCommand.ClickWave, pointer: 0).Sends);
        Assert.Equal([(0, Stop), (1, Stop)], Press(ref state, Stop).Sends);

        Assert.Equal(ScreenInkState.Off, state);
    }

    [Fact]
    public void The_same_mode_pressed_again_stops_it_everywhere()
    {
        var state = ScreenInkState.Off;
        Press(ref state, Whiteboard);

        Assert.Equal([(0, Stop), (1, Stop)], Press(ref state, Whiteboard).Sends);
        Assert.Equal(new ScreenInkState(ScreenInkMode.Off, -1, false), state);
    }

    [Theory]
    [InlineData(-1, 0, new[] { 0, 1, 0 })]
    [InlineData(1, 0, new[] { 1 })]
    [InlineData(-1, 5, new[] { 0, 1, 0 })]
    public void Typed_text_goes_to_the_window_being_typed_in_else_the_pointed_one_with_the_pen_out(int typing, int pointer, int[] windows)
    {
        var state = ScreenInkState.Off;

        var sends = Press(ref state, WriteText, pointer: pointer, typing: typing).Sends;

        Assert.Equal(windows, sends.Select(s => s.Window));
        Assert.Equal(WriteText, sends[^1].Command);
    }

    [Fact]
    public void A_second_capture_request_or_stop_gives_up_the_choosing()
    {
        var state = ScreenInkState.Off;
        Assert.Equal([(0, Snapshot), (1, Snapshot)], Press(ref state, Snapshot).Sends);
        Assert.True(state.Selecting);

        Assert.Equal([(0, CancelCapture), (1, CancelCapture)], Press(ref state, CaptureText).Sends);
        Assert.False(state.Selecting);

        Press(ref state, Draw);
        Press(ref state, ChoosePart);
        Assert.Equal([(0, Stop), (1, Stop), (0, CancelCapture), (1, CancelCapture)], Press(ref state, Stop).Sends);
    }

    [Fact]
    public void Clear_and_straight_line_reach_every_screen_while_undo_colour_and_width_reach_the_pointed_one()
    {
        var state = ScreenInkState.Off;
        Press(ref state, Draw);

        Assert.Equal([(0, ClearStrokes), (1, ClearStrokes)], Press(ref state, ClearStrokes).Sends);
        Assert.Equal([(0, ToggleStraightLine), (1, ToggleStraightLine)], Press(ref state, ToggleStraightLine).Sends);
        Assert.Equal([(1, UndoStroke)], Press(ref state, UndoStroke).Sends);
        Assert.Equal([(1, CycleColor)], Press(ref state, CycleColor).Sends);
        Assert.Equal([(1, CycleWidth)], Press(ref state, CycleWidth).Sends);
        Assert.Equal(new ScreenInkState(ScreenInkMode.Draw, -1, false), state);
    }

    [Fact]
    public void With_no_screens_up_nothing_is_sent_and_nothing_changes()
    {
        var state = new ScreenInkState(ScreenInkMode.Draw, -1, true);

        var plan = ScreenInkPlan.For(state, Stop, 0, -1, -1);

        Assert.Empty(plan.Sends);
        Assert.Equal(state, plan.Next);
    }

    [Fact]
    public void Ink_settings_out_of_range_fall_back_to_their_defaults()
    {
        var valid = new ScreenInkSettings((InkColor)99, PenWidth: 25, FadeSeconds: 0, WhiteboardPercent: 96, Fade: true, TextSize: 8).Valid();

        Assert.Equal(new ScreenInkSettings(Fade: true), valid);
        Assert.Equal(new ScreenInkSettings(PenWidth: 20, WhiteboardPercent: 40), new ScreenInkSettings(PenWidth: 20, WhiteboardPercent: 40).Valid());
    }
}
