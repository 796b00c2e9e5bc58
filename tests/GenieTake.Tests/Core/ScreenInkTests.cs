using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.Tests.Core;

public class ScreenInkTests
{
    static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void DrawingLaysStrokesThatTheEraserTakesAway()
    {
        var ink = new ScreenInk();
        Assert.False(ink.BeginStroke(new(10, 10), InkColor.Red, 4));

        ink.ToggleDraw();
        Assert.True(ink.BeginStroke(new(10, 10), InkColor.Blue, 4));
        ink.ExtendStroke(new(10, 10));
        ink.ExtendStroke(new(110, 10));
        ink.EndStroke(S(1));

        var stroke = Assert.Single(ink.Strokes);
        Assert.Equal([new InkPoint(10, 10), new InkPoint(110, 10)], stroke.Points);
        Assert.False(stroke.Fading);
        Assert.Equal(1f, ink.Alpha(stroke, S(100)));
        Assert.False(ink.Erase(new(60, 20), 5));
        Assert.True(ink.Erase(new(60, 15), 5));
        Assert.Empty(ink.Strokes);
    }

    [Fact]
    public void UndoTakesBackTheLastFinishedStrokeButNotOneInFlight()
    {
        var ink = new ScreenInk();
        ink.ToggleDraw();
        ink.BeginStroke(new(10, 10), InkColor.Red, 4);
        ink.EndStroke(S(1));
        ink.BeginStroke(new(20, 20), InkColor.Red, 4);
        ink.EndStroke(S(2));
        ink.BeginStroke(new(30, 30), InkColor.Red, 4);

        ink.Undo();

        Assert.Equal([new InkPoint(10, 10), new InkPoint(30, 30)], ink.Strokes.Select(s => s.Points[0]));
    }

    [Fact]
    public void AStraightStrokeKeepsItsFirstAndLatestPoint()
    {
        var ink = new ScreenInk { Straight = true };
        ink.ToggleDraw();
        ink.BeginStroke(new(10, 10), InkColor.Red, 4);
        ink.ExtendStroke(new(50, 80));
        ink.ExtendStroke(new(100, 20));

        Assert.Equal([new InkPoint(10, 10), new InkPoint(100, 20)], ink.Strokes[0].Points);
    }

    [Fact]
    public void TheWhiteboardKeepsInkOnTheBoardAndLeavingAModeClearsIt()
    {
        var ink = new ScreenInk();
        ink.ToggleWhiteboard(1920, 1080, 50);
        Assert.Equal(new InkRect(480, 270, 960, 540), ink.Board);

        Assert.False(ink.BeginStroke(new(10, 10), InkColor.Red, 4));
        Assert.True(ink.BeginStroke(new(500, 300), InkColor.Red, 4));
        ink.ExtendStroke(new(5000, 5000));
        Assert.Equal(new InkPoint(1440, 810), ink.Strokes[0].Points[^1]);

        ink.ToggleDraw();
        Assert.Equal(ScreenInkMode.Draw, ink.Mode);
        Assert.Null(ink.Board);
        Assert.Empty(ink.Strokes);
        Assert.Equal(new InkRect(1920 * 0.025f, 1080 * 0.025f, 1920 * 0.95f, 1080 * 0.95f), ScreenInk.BoardRect(1920, 1080, 100));
    }

    [Fact]
    public void InkDrawnWhileHoldingFadesOutAfterItsLife()
    {
        var ink = new ScreenInk();
        ink.SetHolding(true, S(0));
        ink.BeginStroke(new(1, 1), InkColor.Green, 3);
        ink.SetHolding(false, S(2));
        var stroke = ink.Strokes[0];

        Assert.True(stroke.Fading);
        Assert.Equal(1f, ink.Alpha(stroke, S(2 + 3.5)));
        Assert.Equal(0.5f, ink.Alpha(stroke, S(2 + 3.75)), 5);
        Assert.True(ink.NeedsAnimation(S(5.9)));
        Assert.True(ink.Prune(S(6)));
        Assert.Empty(ink.Strokes);
        Assert.False(ink.IsVisible);
    }

    [Fact]
    public void TypedNotesTakePrintedCharactersAndEmptyOnesAreDropped()
    {
        var ink = new ScreenInk();
        Assert.False(ink.BeginText(new(0, 0), InkColor.Red, 20));
        ink.ToggleDraw();

        ink.BeginText(new(100, 100), InkColor.Red, 20);
        foreach (char c in "hix\b\r\tthere") ink.Type(c);
        ink.BeginText(new(500, 500), InkColor.Red, 20);
        ink.EndText();

        var text = Assert.Single(ink.Texts);
        Assert.Equal("hi\nthere", text.Text);
        // Unmeasured: 0.6 of the size a character, 1.3 a line, so 60 x 52.
        Assert.Same(text, ink.TextAt(new(160, 152)));
        Assert.Null(ink.TextAt(new(161, 152)));
    }

    [Fact]
    public void AMovedNoteStaysInsideTheBoard()
    {
        var ink = new ScreenInk();
        ink.ToggleWhiteboard(1000, 1000, 50);
        ink.BeginText(new(300, 300), InkColor.Red, 10);
        ink.Type('a');
        ink.EndText();

        Assert.True(ink.BeginMove(new(302, 302)));
        ink.MoveTo(new(2000, 0), new InkRect(0, 0, 1000, 1000));
        ink.EndMove();

        Assert.Equal(new InkPoint(750 - 6, 250), ink.Texts[0].At);
    }

    [Fact]
    public void AClickWaveIsTwoRingsForSixTenthsOfASecond()
    {
        var wave = new ClickWave(new(0, 0), InkColor.Red, S(1));

        Assert.Empty(ScreenInk.Rings(wave, S(0.9), 100));
        var rings = ScreenInk.Rings(wave, S(1.3), 100);
        // Halfway: the first ring eases out to 3/4 of the radius at half opacity; the second,
        // a third of its way, is at 1 - (2/3)^2 of 60 % of the radius.
        Assert.Equal(2, rings.Count);
        Assert.Equal(75, rings[0].Radius, 3);
        Assert.Equal(0.5f, rings[0].Alpha, 4);
        Assert.Equal(60 * (1 - 4 / 9f), rings[1].Radius, 3);
        Assert.Equal(2 / 3f, rings[1].Alpha, 4);
        Assert.Single(ScreenInk.Rings(wave, S(1.1), 100));
        Assert.Empty(ScreenInk.Rings(wave, S(1.6), 100));
    }

    [Fact]
    public void OnlyTheWorkAreaCatchesClicksOutsideAnyHole()
    {
        var work = new InkRect(0, 0, 1920, 1040);
        var hole = new InkRect(100, 100, 50, 50);

        Assert.True(ScreenInk.CatchesAt(new(10, 10), 1920, 1080, true, hole, work));
        Assert.False(ScreenInk.CatchesAt(new(120, 120), 1920, 1080, true, hole, work));
        Assert.False(ScreenInk.CatchesAt(new(10, 1050), 1920, 1080, true, hole, work));
        Assert.False(ScreenInk.CatchesAt(new(10, 10), 1920, 1080, false, hole, work));
        Assert.Contains(new InkRect(0, 1080 - ScreenInk.AutoHideStrip, 1920, ScreenInk.AutoHideStrip),
            ScreenInk.ClickThroughAreas(1920, 1080, true, null, new InkRect(0, 0, 1920, 1080), InkEdges.Bottom));
    }

    [Fact]
    public void ModesCombineWithTheWhiteboardOnTop()
    {
        Assert.Equal(ScreenInkMode.Whiteboard, ScreenInk.Combined([ScreenInkMode.Whiteboard, ScreenInkMode.Draw]));
        Assert.Equal(ScreenInkMode.Draw, ScreenInk.Combined([ScreenInkMode.Off, ScreenInkMode.Draw]));
        Assert.Equal(ScreenInkMode.Off, ScreenInk.Combined([]));
    }

    [Fact]
    public void ColoursStepRoundInBothDirections()
    {
        Assert.Equal(InkColor.Grey, ScreenInk.StepColor(InkColor.Red, -1));
        Assert.Equal(InkColor.Red, ScreenInk.StepColor(InkColor.Grey, 1));
    }

    [Fact]
    public void ASelectionNeedsAFewPixelsEachWay()
    {
        var ink = new ScreenInk();
        ink.StartSelecting();
        ink.PressSelection(new(50, 50));
        ink.DragSelection(new(10, 47));
        Assert.Null(ink.FinishSelection());

        ink.StartSelecting();
        ink.PressSelection(new(50, 50));
        ink.DragSelection(new(10, 40));
        Assert.Equal(new InkRect(10, 40, 40, 10), ink.FinishSelection());
        Assert.False(ink.Selecting);
    }

    [Fact]
    public void GuestWavesLandOnTheTargetAndAClearTakesTheirFadingInk()
    {
        var ink = new ScreenInk();
        ink.PlaceGuestTarget(new InkRect(100, 100, 200, 100));
        var faded = new GuestStroke(3, InkColor.Blue, 2, [new(0.5f, 0.5f)]);

        ink.AddGuestMoments(new GuestMoments([new GuestWave(3, InkColor.Blue, new(0.5f, 0.5f))], [faded], []), S(1));
        var wave = Assert.Single(ink.Waves);
        Assert.Equal(new InkPoint(200, 150), wave.Center);
        Assert.True(ink.IsFromGuest(wave));
        Assert.Single(ink.GuestFading);

        ink.AddGuestMoments(new GuestMoments([], [], [3]), S(1.1));
        Assert.Empty(ink.GuestFading);

        ink.PlaceGuestTarget(null);
        ink.AddGuestMoments(new GuestMoments([new GuestWave(3, InkColor.Blue, new(0, 0))], [], []), S(1.2));
        Assert.Single(ink.Waves);
    }
}
