using System.Text.Json;
using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.Tests.Core;

static class Wire
{
    public static JsonElement Read(string message) => JsonDocument.Parse(message).RootElement.Clone();

    public static string Type(string message) => Read(message).GetProperty("t").GetString()!;

    public static string[] Types(IEnumerable<string> messages) => [.. messages.Select(Type)];
}

public class MarkupSessionTests
{
    static readonly DateTimeOffset T0 = new(2030, 5, 1, 9, 0, 0, TimeSpan.Zero);

    readonly MarkupSession _session = new(InkColor.Red);

    MarkupChange Say(string json, double seconds = 0) => _session.Receive(json, T0.AddSeconds(seconds));

    void Admit(int id, string name = "Ann")
    {
        Say($$"""{"t":"join","from":{{id}},"name":"{{name}}"}""");
        _session.Allow(id);
    }

    [Fact]
    public void TheRoomOpensOnlyWithAValidCodeAndLink()
    {
        Assert.Equal(MarkupChange.None, Say("""{"t":"room","code":"abc234","link":"https://markup.test/j"}"""));
        Assert.Equal(1, _session.Dropped);

        Assert.Equal(MarkupChange.Session, Say("""{"t":"room","code":"ABC234","link":"https://markup.test/j/ABC234"}"""));
        Assert.Equal("ABC234", _session.Code);
        Assert.Equal("https://markup.test/j/ABC234", _session.Link);
    }

    [Fact]
    public void AGuestAsksIsLetInWithAFreeColourAndDraws()
    {
        Assert.Equal(MarkupChange.Guests, Say("""{"t":"join","from":7,"name":"  Ann\u0007 "}"""));
        Assert.Equal(new MarkupGuest(7, "Ann", GuestState.Waiting, null), Assert.Single(_session.Guests));
        Assert.Equal(MarkupChange.None, Say("""{"t":"down","from":7,"id":1,"x":0.1,"y":0.2,"w":3}"""));
        Assert.Equal(1, _session.Dropped);

        Assert.True(_session.Allow(7));
        Assert.Equal("""{"t":"allow","to":7,"color":1,"rgb":"#FFD60A"}""", Assert.Single(_session.TakeOutbox()));
        Assert.Equal(MarkupChange.Markup, Say("""{"t":"down","from":7,"id":1,"x":0.1,"y":0.2,"w":3}"""));
        Assert.Equal(MarkupChange.Markup, Say("""{"t":"pts","from":7,"id":1,"p":[0.3,0.4,0.5,0.6]}"""));
        Assert.Equal(MarkupChange.Markup, Say("""{"t":"up","from":7,"id":1}"""));

        var stroke = Assert.Single(_session.Markup());
        Assert.Equal((7, InkColor.Yellow, 3f), (stroke.Guest, stroke.Color, stroke.Width));
        Assert.Equal([new InkPoint(0.1f, 0.2f), new InkPoint(0.3f, 0.4f), new InkPoint(0.5f, 0.6f)], stroke.Points);
        Assert.Equal(1, _session.Dropped);
    }

    [Fact]
    public void WhatAGuestMayNotSayIsDropped()
    {
        Admit(7);
        Say("""{"t":"down","from":7,"id":1,"x":0.1,"y":0.2,"w":3}""");

        Say("""{"t":"down","from":9,"id":1,"x":0.1,"y":0.2,"w":3}""");           // not in the room
        Say("""{"t":"down","from":7,"id":2,"x":1.5,"y":0.2,"w":3}""");           // off the picture
        Say("""{"t":"down","from":7,"id":1,"x":0.1,"y":0.2,"w":3}""");           // id in use
        Say("""{"t":"pts","from":7,"id":1,"p":[0.3,0.4,0.5]}""");                 // half a point
        Say("""{"t":"pts","from":7,"id":1,"p":[[[[[[[[1]]]]]]]]}""");              // nested too deep
        Say("{ not json");
        Say($$"""{"t":"text","from":7,"id":1,"x":0,"y":0,"s":12,"v":"{{new string('a', MarkupSession.MaxMessageLength)}}"}""");

        Assert.Equal(7, _session.Dropped);
        Assert.Single(Assert.Single(_session.Markup()).Points);
    }

    [Fact]
    public void ASmearLeavesThePictureAsItsGuestLifts()
    {
        Admit(7);
        Say("""{"t":"down","from":7,"id":4,"x":0.1,"y":0.2,"w":3,"fade":true}""");

        Assert.Equal(MarkupChange.Markup | MarkupChange.Moments, Say("""{"t":"up","from":7,"id":4}"""));

        Assert.Empty(_session.Markup());
        var moments = _session.TakeMoments();
        Assert.True(Assert.Single(moments.Faded).Fading);
        Assert.True(_session.TakeMoments().IsEmpty);
    }

    [Fact]
    public void ANewcomerIsCaughtUpOnOtherGuestsMarkupInBatches()
    {
        Admit(7);
        Admit(8, "Bo");
        Say("""{"t":"down","from":7,"id":1,"x":0,"y":0,"w":2}""");
        for (int batch = 0; batch < 3; batch++)
        {
            int count = batch < 2 ? 1000 : 500;
            Say($$"""{"t":"pts","from":7,"id":1,"p":[{{string.Join(",", Enumerable.Repeat("0.5", 2 * count))}}]}""");
        }
        Say("""{"t":"up","from":7,"id":1}""");
        Say("""{"t":"text","from":7,"id":3,"x":0.5,"y":0.5,"s":13,"v":"hi"}""");
        _session.TakeOutbox();

        _session.CatchUp(8);

        var sent = _session.TakeOutbox();
        Assert.Equal(["down", "pts", "pts", "pts", "up", "text"], Wire.Types(sent));
        Assert.All(sent, m => Assert.Equal(8, Wire.Read(m).GetProperty("to").GetInt32()));
        Assert.Equal([2000, 2000, 1000], sent.Skip(1).Take(3).Select(m => Wire.Read(m).GetProperty("p").GetArrayLength()));
        Assert.Equal(12, Wire.Read(sent[^1]).GetProperty("s").GetSingle());
    }

    [Fact]
    public void AFullRoomTurnsTheNextGuestAway()
    {
        for (int id = 1; id <= MarkupSession.MaxGuests; id++) Say($$"""{"t":"join","from":{{id}},"name":"G{{id}}"}""");
        _session.TakeOutbox();

        Assert.Equal(MarkupChange.None, Say("""{"t":"join","from":99,"name":"Late"}"""));

        Assert.Equal("""{"t":"deny","to":99,"why":"full"}""", Assert.Single(_session.TakeOutbox()));
        Assert.Equal(0, _session.Dropped);
        Assert.Equal(MarkupSession.MaxGuests, _session.Guests.Count);
    }

    [Fact]
    public void AGuestWhoLeftMayComeBackWithinTheWindow()
    {
        Admit(7);
        Say("""{"t":"text","from":7,"id":1,"x":0.5,"y":0.5,"s":20,"v":"note"}""");

        Say("""{"t":"bye","from":7}""", 10);
        Assert.Equal(new MarkupNotice(7, "Ann", false, true), Assert.Single(_session.Notices));
        Assert.Equal(GuestState.Left, Assert.Single(_session.Guests).State);

        Assert.Equal(MarkupChange.Guests | MarkupChange.Overlay | MarkupChange.Returned | MarkupChange.Notices, Say("""{"t":"back","from":7}""", 60));
        Assert.Equal(GuestState.Admitted, Assert.Single(_session.Guests).State);
        Assert.Empty(_session.Notices);

        Say("""{"t":"bye","from":7}""", 70);
        _session.TakeOutbox();
        Say("""{"t":"back","from":7}""", 70 + MarkupSession.ResumeWindow.TotalSeconds);
        Assert.Equal("""{"t":"deny","to":7,"why":"late"}""", Assert.Single(_session.TakeOutbox()));
    }

    [Fact]
    public void WaitingGuestsTimeOutAndOldNoticesGo()
    {
        Say("""{"t":"join","from":7,"name":"Ann"}""");
        Admit(8, "Bo");
        Say("""{"t":"bye","from":8}""", 1);
        _session.TakeOutbox();

        Assert.False(_session.Expire(T0.AddSeconds(2)));
        Assert.True(_session.Expire(T0 + MarkupSession.AskTimeout));

        Assert.Equal("""{"t":"deny","to":7,"why":"timeout"}""", Assert.Single(_session.TakeOutbox()));
        Assert.Empty(_session.Notices);
        Assert.Empty(_session.Guests);
    }

    [Fact]
    public void TakingThePenEndsTheStrokeAndIgnoresWhatIsInFlight()
    {
        Admit(7);
        Say("""{"t":"down","from":7,"id":1,"x":0.1,"y":0.2,"w":3}""");
        _session.TakeOutbox();

        Assert.True(_session.SetCanDraw(7, false));
        Assert.False(_session.SetCanDraw(7, false));

        Assert.Equal(["draw", "up"], Wire.Types(_session.TakeOutbox()));
        Assert.Equal(MarkupChange.None, Say("""{"t":"pts","from":7,"id":1,"p":[0.3,0.4]}"""));
        Assert.Equal(0, _session.Dropped);
    }

    [Fact]
    public void AGuestMayTakeOnlyAFreeColourAndTheirLabelsFollow()
    {
        Admit(7);
        Admit(8, "Bo");
        Say("""{"t":"text","from":7,"id":1,"x":0.5,"y":0.5,"s":20,"v":"note"}""");

        Assert.Equal(MarkupChange.None, Say("""{"t":"color","from":7,"c":0}"""));         // the host's
        Assert.Equal(MarkupChange.None, Say("""{"t":"color","from":7,"c":2}"""));         // Bo's
        Say("""{"t":"color","from":7,"c":3.5}""");                                   // not a colour: dropped
        Assert.NotEqual(MarkupChange.None, Say("""{"t":"color","from":7,"c":3}"""));

        Assert.Equal(InkColor.Blue, Assert.Single(_session.Texts()).Color);
        Assert.Equal(1, _session.Dropped);
    }

    [Fact]
    public void StoppingEndsTheRoomForEveryoneOnce()
    {
        Admit(7);
        _session.TakeOutbox();

        _session.Stop();
        _session.Stop();

        Assert.Equal([MarkupWire.End], _session.TakeOutbox());
        Assert.Equal(MarkupChange.None, Say("""{"t":"join","from":9,"name":"X"}"""));
        Assert.Empty(_session.Guests);
        Assert.False(_session.Allow(9));
    }
}

public class MarkupWireTests
{
    [Fact]
    public void MessagesAreCompactJsonWithTheColoursABrowserDraws()
    {
        Assert.Equal("""{"t":"deny","to":4,"why":"full"}""", MarkupWire.Deny(4, "full"));
        Assert.Equal("""{"t":"aspect","w":1280,"h":720,"scale":1.5}""", MarkupWire.Aspect(1280, 720, 1.5f));
        Assert.Equal("#0A6CFF", MarkupWire.Rgb(InkColor.Blue));

        var roster = Wire.Read(MarkupWire.Roster([(3, "Ann", InkColor.Green)], InkColor.Red));
        Assert.Equal(0, roster.GetProperty("host").GetInt32());
        Assert.Equal("#00C853", roster.GetProperty("list")[0].GetProperty("rgb").GetString());
        Assert.Equal(Enum.GetValues<InkColor>().Length, roster.GetProperty("colors").GetArrayLength());
    }

    [Fact]
    public void GuestTextIsCleanedAndBounded()
    {
        Assert.Equal("Ann", MarkupWire.Name("\u0001 Ann \t"));
        Assert.Equal(new string('x', 39), MarkupWire.Name(new string('x', 39) + " yyyy"));
        Assert.Equal("a\nb", MarkupWire.Text("a\n\u0007b"));
        Assert.Equal(MarkupSession.MaxTextLength, MarkupWire.Text(new string('z', 900)).Length);
    }

    [Fact]
    public void TextSizesSnapToStepsOfFour()
    {
        Assert.Equal(12, MarkupWire.TextSize(5));
        Assert.Equal(12, MarkupWire.TextSize(13.9f));
        Assert.Equal(16, MarkupWire.TextSize(14));
        Assert.Equal(120, MarkupWire.TextSize(500));
    }

    [Fact]
    public void JoinCodesAreSixCharactersFromTheClearAlphabet()
    {
        Assert.True(JoinCode.IsValid("ABC234"));
        Assert.False(JoinCode.IsValid("abc234"));
        Assert.False(JoinCode.IsValid("ABC1O2"));
        Assert.False(JoinCode.IsValid("ABC23"));
    }

    [Fact]
    public void PicturesGoOutWhenDueAndChangedOrToANewcomer()
    {
        var pictures = new MarkupPictures();
        var now = TimeSpan.FromSeconds(10);
        byte[] one = [1, 2, 3], two = [1, 2, 4];

        Assert.True(pictures.Offer(one, 4, 3, now, out var aspect));
        Assert.Equal(MarkupWire.Aspect(4, 3), aspect);
        Assert.False(pictures.Offer(two, 4, 3, now + TimeSpan.FromMilliseconds(100), out _));
        Assert.False(pictures.Offer(one, 4, 3, now + MarkupPictures.Gap, out _));
        Assert.True(pictures.Offer(two, 4, 3, now + MarkupPictures.Gap, out aspect));
        Assert.Null(aspect);

        pictures.Admitted();
        Assert.True(pictures.Offer(two, 4, 3, now + 2 * MarkupPictures.Gap, out aspect));
        Assert.NotNull(aspect);
    }
}

public class HostInkMirrorTests
{
    static readonly InkRect Target = new(100, 0, 800, 400);
    static TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

    static ScreenInk Drawing()
    {
        var ink = new ScreenInk();
        ink.ToggleDraw();
        return ink;
    }

    [Fact]
    public void AStrokeGoesOutAsDownPointsAndUpInUnitsOfTheTarget()
    {
        var ink = Drawing();
        var mirror = new HostInkMirror();
        ink.BeginStroke(new(500, 100), InkColor.Blue, 6);
        ink.ExtendStroke(new(900, 400));

        var first = mirror.Changes(ink, Target, 2, Ms(0));
        Assert.Equal(["down", "pts"], Wire.Types(first));
        var down = Wire.Read(first[0]);
        Assert.Equal((0.5, 0.25, 3.0, "#0A6CFF"), (down.GetProperty("x").GetDouble(), down.GetProperty("y").GetDouble(),
            down.GetProperty("w").GetDouble(), down.GetProperty("rgb").GetString()));
        Assert.Equal("[1,1]", Wire.Read(first[1]).GetProperty("p").GetRawText());

        ink.ExtendStroke(new(100, 0));
        Assert.Empty(mirror.Changes(ink, Target, 2, Ms(10)));
        Assert.Equal(["pts"], Wire.Types(mirror.Changes(ink, Target, 2, Ms(40))));

        ink.EndStroke(Ms(50));
        Assert.Equal(["up"], Wire.Types(mirror.Changes(ink, Target, 2, Ms(50))));
        Assert.Empty(mirror.Changes(ink, Target, 2, Ms(200)));
    }

    [Fact]
    public void LeavingTheTargetSplitsAStrokeAndEveryPieceIsDeletedWithIt()
    {
        var ink = Drawing();
        var mirror = new HostInkMirror();
        ink.BeginStroke(new(200, 100), InkColor.Red, 2);
        ink.ExtendStroke(new(50, 100));
        ink.ExtendStroke(new(300, 100));
        ink.EndStroke(Ms(1));

        var sent = mirror.Changes(ink, Target, 1, Ms(0));
        Assert.Equal(["down", "up", "down", "up"], Wire.Types(sent));
        var ids = sent.Where(m => Wire.Type(m) == "down").Select(m => Wire.Read(m).GetProperty("id").GetInt32()).ToArray();

        ink.Erase(new(200, 100), 3);
        var deleted = mirror.Changes(ink, Target, 1, Ms(100));
        Assert.Equal(ids, deleted.Select(m => Wire.Read(m).GetProperty("id").GetInt32()));
        Assert.All(deleted, m => Assert.Equal("del", Wire.Type(m)));
    }

    [Fact]
    public void TextsKeepTheirIdAcrossEditsAndGoWhenEmptied()
    {
        var ink = Drawing();
        var mirror = new HostInkMirror();
        ink.BeginText(new(500, 200), InkColor.Black, 20);
        ink.Type('a');

        var first = Wire.Read(Assert.Single(mirror.Changes(ink, Target, 1, Ms(0))));
        Assert.Empty(mirror.Changes(ink, Target, 1, Ms(10)));
        ink.Type('b');
        var edited = Wire.Read(Assert.Single(mirror.Changes(ink, Target, 1, Ms(20))));
        Assert.Equal(first.GetProperty("id").GetInt32(), edited.GetProperty("id").GetInt32());
        Assert.Equal("ab", edited.GetProperty("v").GetString());

        ink.Type('\b'); ink.Type('\b');
        Assert.Equal(["del"], Wire.Types(mirror.Changes(ink, Target, 1, Ms(30))));
    }

    [Fact]
    public void TheHostsOwnWavesGoOutOnceAndGuestsWavesNever()
    {
        var ink = Drawing();
        var mirror = new HostInkMirror();
        ink.AddWave(new(500, 200), InkColor.Red, Ms(0));
        ink.PlaceGuestTarget(Target);
        ink.AddGuestMoments(new GuestMoments([new GuestWave(3, InkColor.Blue, new(0.5f, 0.5f))], [], []), Ms(0));

        Assert.Equal(["wave"], Wire.Types(mirror.Changes(ink, Target, 1, Ms(0))));
        Assert.Empty(mirror.Changes(ink, Target, 1, Ms(10)));
    }

    [Fact]
    public void AGuestEndsWithTheHostsStraightLineFromWhereItBeganToWhereItEnded()
    {
        var ink = Drawing();
        ink.Straight = true;
        var mirror = new HostInkMirror();
        var guest = new GenieTake.App.ViewModels.MarkupGuestSide("Ana");
        void Send(double ms) { foreach (var m in mirror.Changes(ink, Target, 1, Ms(ms))) guest.Receive(m, DateTimeOffset.UnixEpoch); }

        ink.BeginStroke(new(100, 0), InkColor.Red, 4);
        Send(0);
        ink.ExtendStroke(new(150, 30));
        Send(40);
        ink.ExtendStroke(new(300, 10));
        Send(50);
        ink.ExtendStroke(new(500, 200));
        ink.EndStroke(Ms(60));
        Send(60);

        var line = Assert.Single(guest.Scene(DateTimeOffset.UnixEpoch).Strokes);
        Assert.Equal([new InkPoint(0, 0), new InkPoint(0.5f, 0.5f)], line.Points);
    }

    [Fact]
    public void AResetClearsFirstAndResendsUnderNewIds()
    {
        var ink = Drawing();
        var mirror = new HostInkMirror();
        ink.BeginStroke(new(500, 100), InkColor.Blue, 6);
        var before = Wire.Read(mirror.Changes(ink, Target, 1, Ms(0))[0]).GetProperty("id").GetInt32();

        mirror.Reset();
        var after = mirror.Changes(ink, Target, 1, Ms(100));

        Assert.Equal(["clear", "down"], Wire.Types(after));
        Assert.NotEqual(before, Wire.Read(after[1]).GetProperty("id").GetInt32());
    }
}
