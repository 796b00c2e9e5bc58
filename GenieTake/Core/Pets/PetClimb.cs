using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using GenieTake.Core.Persona;

namespace GenieTake.Core.Pets;

/// <summary>
/// Where the climb stands, for the host to show and for "Release" to reset.
/// </summary>
public enum ClimbPhase
{
    Arriving,
    Jumping,
    Shoulder,
    Head,
    Falling,
    /// <summary>
    /// After a fall: the pet licks, then climbs again.
    /// </summary>
    Floor,
}

/// <summary>
/// Pure pet behaviour, like <see cref="FaceFollow"/>: no clock but the <c>now</c> handed in.
///
/// It decides what the pet does and where it stands; the host moves the window. What the
/// body loops is one thing (the clip sent to the body); where it is standing is another
/// (the position <see cref="Step"/> returns).
///
/// Distances are measured in face-widths, so the pet's perches scale with the face.
/// </summary>
public sealed class PetClimb
{
    /// <summary>
    /// Where a shoulder is, in face-widths: horizontally from the face's middle, and down
    /// from the chin. Both sides are tried.
    /// </summary>
    public const double ShoulderSide = 1.25;
    public const double ShoulderDrop = 0.6;

    /// <summary>
    /// Where the top of the head is, in face-widths above the face box.
    /// </summary>
    public const double HeadRise = 0.2;

    /// <summary>
    /// How far, in face-widths, the screen edges may push the paws from a shoulder before
    /// that shoulder counts as out of reach.
    /// </summary>
    public const double MaxClamp = 0.5;

    /// <summary>
    /// Reach for the head: more clamping than a shoulder allows, in face-widths.
    /// </summary>
    public const double HeadMaxClamp = 0.75;

    /// <summary>
    /// Within this many face-widths vertically the pet walks to a perch instead of jumping.
    /// </summary>
    public const double SameHeight = 0.25;

    // Walking speed in face-widths per second, the farthest jump in face-widths, the height
    // of a jump's arc, and how close in px counts as arrived.
    public const double WalkSpeed = 1.2;
    public const double JumpReach = 1.5;
    public const double JumpArc = 0.5;
    public const double ArrivedPx = 2;

    /// <summary>
    /// On a perch, awake this long before the next trick, and asleep at least this long before
    /// waking to a face. A set has this many balls, and one pass counts for at most MaxStepMs.
    /// </summary>
    public const double AwakeMs = 3000;
    public const double AsleepMs = 4000;
    public const int Balls = 2;
    public const double MaxStepMs = 100;

    /// <summary>
    /// How long a key or a click keeps asking before it lapses.
    /// </summary>
    public const double RequestMs = 3000;
    /// <summary>
    /// After a fall lands, this long must pass before a shake can knock the pet down again.
    /// </summary>
    public const double CalmMs = 3000;

    private bool _started;
    /// <summary>
    /// The window as last seen or placed, and the clock of the last pass.
    /// </summary>
    private PixelRect _last;
    private long _lastNow;

    /// <summary>Where the pet is: rides, jumps, falls and walks.</summary>
    private (double X, double Y) _pos;
    private (double X, double Y) _goal;

    // The current action, captured from the body: when it fired and when it should end.
    private string _clip;
    private long _start;
    private long _end;

    /// <summary>
    /// The nap stage on a shoulder, when that stage began, and how many balls this head visit has
    /// played.
    /// </summary>
    private Stage _stage;
    private long _since;
    private int _balls;

    // The jump in flight: where it lands, from where, and how high it arcs.
    private ClimbPhase _destination;
    private (double X, double Y) _from;
    private (double X, double Y) _to;
    private double _arc;

    // Which shoulder (+1 = the one on the pet's right), the next trick, what a key or a
    // click asked for and when that was first seen, and whether the pet is crossing to the
    // other shoulder.
    private int _side = -1;
    private Trick _next;
    private string _request;
    private long? _requestSeen;
    private bool _crossing;

    /// <summary>
    /// After a fall the pet cannot be knocked down again until this moment.
    /// </summary>
    private long _calmUntil = long.MinValue;

    public ClimbPhase Phase { get; private set; }

    /// <summary>
    /// What a pet lacks to climb on a face, as a message, or null when it has everything.
    /// </summary>
    public static string Missing(
        IReadOnlyList<string> loops,
        IReadOnlyList<string> actions,
        bool hasFeet
    )
    {
        var missing = new List<string>();
        // Names match without regard to case. Loops and actions are looked up in their own lists.
        missing.AddRange(new[] { "idle", "walk", "walkLeft", "sleep" }.Where(l => !Has(loops, l)));
        missing.AddRange(
            new[] { "fallAsleep", "wakeUp", "jump", "ball", "fall", "lick" }.Where(a => !Has(actions, a))
        );
        missing.AddRange(hasFeet ? Array.Empty<string>() : new[] { "feet" });
        return missing.Count == 0
            ? null
            : "This pet cannot live on you: it has no " + string.Join(", ", missing) + ".";
    }

    /// <summary>
    /// A key or a click on the pet's window asks for a jump or a ball; any other action is
    /// ignored. The request is honoured on a later pass, and lapses after
    /// <see cref="RequestMs"/> or when the pet falls.
    /// </summary>
    public void Request(string action)
    {
        // Matched without regard to case but stored lower-case, since PlayBall compares with ==.
        if (Same(action, "jump") || Same(action, "ball"))
            _request = Same(action, "jump") ? "jump" : "ball";
    }

    /// <summary>The pet returns to the desktop and its routine.</summary>
    public void Release()
    {
        // The side, nap stage and calm period are kept. The next pass re-reads the window's
        // position.
        Phase = ClimbPhase.Arriving;
        _clip = null;
        _started = false;
        _request = null;
        _crossing = false;
    }

    /// <summary>
    /// One pass: moves the pet along its climb on the face it is given (null when there is
    /// none), knocks it down when <paramref name="shaken"/>, starts the clips the day needs,
    /// and returns where the window should go, or null to leave it where it is.
    /// </summary>
    public (int X, int Y)? Step(
        long now,
        FaceBox? face,
        bool shaken,
        PixelRect pet,
        Vector2 feet,
        IPetBody body
    )
    {
        // A window bigger than the screen is left where it is.
        if (pet.Width > 1920 || pet.Height > 1080)
            return null;

        // now counts ticks, 10,000 per millisecond. The first pass moves nothing. A gap counts as
        // at most MaxStepMs and a clock that steps back counts as zero. An oversized window leaves
        // _lastNow alone, so that time lands, capped, in the next step.
        var dtMs = _started ? Math.Clamp((now - _lastNow) / 10000.0, 0, MaxStepMs) : 0;
        _lastNow = now;

        // _last is the window as Place last moved it. Any other window means it was moved from
        // outside, so the pet takes the window's position and forgets its goal.
        if (!_started || pet != _last)
        {
            // From the pet's own window: someone else moved it, or this is the first pass.
            _pos = _goal = (pet.X, pet.Y);
            _started = true;
            _last = pet;
        }

        // An empty box is no face at all.
        FaceBox? f = face is { } box && box.X2 - box.X1 > 1 ? face : null;

        var activity = body.Activity(now);
        // Adopts the body's own timing for the clip this class started, so the phase timings
        // follow the clip actually playing.
        switch (_clip is not null && Same(activity.Action, _clip))
        {
            case true:
                (_start, _end) = (activity.ActionStart, activity.ActionEnd);
                break;
        }

        // Only what the pet could still act on by now; a fall drops any request.
        _requestSeen = _request is null ? null : _requestSeen ?? now;
        // A press first seen at t lapses on the first pass more than 3 s (30,000,000 ticks) later.
        if (Phase is ClimbPhase.Falling or ClimbPhase.Floor
            || now - _requestSeen > Ms(RequestMs))
            _request = null;

        var result = Phase switch
        {
            ClimbPhase.Arriving =>
                _crossing && Knocked(now, shaken, body) ? "idle"
                : Arrive(now, f, pet, feet, body, activity, dtMs),
            ClimbPhase.Jumping => Fly(now, f, pet, feet),
            ClimbPhase.Shoulder or ClimbPhase.Head => Ride(
                now,
                f,
                shaken,
                pet,
                feet,
                body,
                activity,
                dtMs
            ),
            ClimbPhase.Falling => Drop(now, pet),
            _ => Lick(now, body),
        };

        // The loop is sent only when no action is running and it is not already playing;
        // a loop the body refuses while asleep wakes the pet instead.
        activity = body.Activity(now);
        if (activity.Action is null || now >= activity.ActionEnd)
            if (!Same(activity.Loop, result))
                if (!body.Command(result, now).Ok && Same(activity.Pose, "asleep") && result != "sleep")
                    body.Command("wakeUp", now);

        // Place runs in every phase, even when nothing moved, so _pos is refitted to the screen on
        // each pass.
        return Place(pet);
    }

    // ---- the phases --------------------------------------------------

    private string Arrive(
        long now,
        FaceBox? face,
        PixelRect pet,
        Vector2 feet,
        IPetBody body,
        PetActivity activity,
        double dtMs
    )
    {
        // The face moves, so the shoulder is chosen again on every pass.
        if (face is not { } f || Shoulder(f, pet, feet) is not { } at)
            return "idle";

        var fw = f.X2 - f.X1;
        var dx = at.X - _pos.X;
        var dy = at.Y - _pos.Y;
        // With a 200 px face, up to 50 px of height difference counts as the same height.
        var sideways = Math.Abs(dy) <= SameHeight * fw;
        // Arrival needs the same height and no more than ArrivedPx of distance to the shoulder
        // spot.
        if (sideways && Math.Sqrt(dx * dx + dy * dy) <= ArrivedPx)
        {
            Enter(ClimbPhase.Shoulder, now);
            return "idle";
        }

        // Beyond JumpReach no jump is tried, so the pet walks even across heights. With a 200 px
        // face that is past 300 px sideways.
        if (sideways || Math.Abs(dx) > JumpReach * fw)
        {
            var walk = dx >= 0 ? "walk" : "walkLeft";

            // An action in flight (the landing after a jump) has its time; the next step
            // waits for it.
            if (Same(activity.Loop, walk) && !Acting(activity, now))
            {
                // When heights differ, only the horizontal part is walked. The pet goes under the
                // shoulder until it is within jump reach.
                var (gxVal, gyVal) = sideways ? (dx, dy) : (dx, 0.0);
                var reach = Math.Sqrt(gxVal * gxVal + gyVal * gyVal);
                // Never past the spot. A 200 px face and a 100 ms step give 1.2 × 200 × 0.1 = 24
                // px.
                var move = Math.Min(reach, WalkSpeed * fw * dtMs / 1000);
                if (reach > 0)
                    _pos = (_pos.X + gxVal / reach * move, _pos.Y + gyVal / reach * move);
            }

            // The walk loop is returned before any move, so movement starts once the body plays
            // it.
            return walk;
        }

        Jump(ClimbPhase.Shoulder, at, fw, now, body, activity);
        return "idle";
    }

    /// <summary>
    /// Takes off for a perch when the pet is idling and the jump clip starts; the arc is
    /// flown by <see cref="Fly"/>.
    /// </summary>
    private bool Jump(
        ClimbPhase destination,
        (double X, double Y) spot,
        double fw,
        long now,
        IPetBody body,
        PetActivity activity
    )
    {
        // The 800 ms is used only when the body does not report the jump's own timing.
        if (!Same(activity.Loop, "idle") || !Begin("jump", 800, now, body))
            return false; // busy, or no jump: the next pass tries again

        Phase = ClimbPhase.Jumping;
        (_destination, _from, _to, _arc) = (destination, _pos, spot, JumpArc * fw);
        return true;
    }

    private string Fly(long now, FaceBox? face, PixelRect pet, Vector2 feet)
    {
        // The perch follows the face while the pet is in the air.
        if (face is { } f)
            _to = Fitted(_destination == ClimbPhase.Head ? HeadFeet(f) : ShoulderFeet(f, _side), pet, feet);

        // Times count from the jump clip's start: 200 ms crouched, 400 ms in the air, landing at
        // 600 ms.
        var rise = _start + Ms(200);
        var splash = _start + Ms(600);
        if (now >= splash)
        {
            // Snaps onto the perch, whatever fraction of the flight the last pass reached.
            _pos = _to;
            Enter(_destination, now);
        }
        else if (now > rise)
        {
            // t runs 0 to 1 over the flight, and the arc lifts the pet by _arc × 4t(1 − t). With a
            // 200 px face the arc is 100 px: 100 px above the straight line at t = 0.5, 75 px at t
            // = 0.25.
            var t = (double)(now - rise) / (splash - rise);
            _pos = (_from.X + (_to.X - _from.X) * t, _from.Y + (_to.Y - _from.Y) * t - _arc * 4 * t * (1 - t));
        }

        return "idle";
    }

    private string Ride(
        long now,
        FaceBox? face,
        bool shaken,
        PixelRect pet,
        Vector2 feet,
        IPetBody body,
        PetActivity activity,
        double dtMs
    )
    {
        // Down, whether or not a face is there.
        if (Knocked(now, shaken, body))
            return "idle";

        if (face is { } fb)
        {
            var fw = fb.X2 - fb.X1;
            var want = Fitted(Phase == ClimbPhase.Head ? HeadFeet(fb) : ShoulderFeet(fb, _side), pet, feet);

            // Small jitters of the face leave the goal alone; the pet eases towards it.
            if (Math.Sqrt(Square(want.X - _goal.X) + Square(want.Y - _goal.Y)) > 0.03 * fw)
                _goal = want;

            // Easing by elapsed time: a 100 ms step closes about 33 % of the gap (1 − e^−0.4), and
            // a zero step closes none.
            var k = dtMs > 0 ? 1 - Math.Exp(-dtMs / 250) : 0;
            _pos = (_pos.X + (_goal.X - _pos.X) * k, _pos.Y + (_goal.Y - _pos.Y) * k);
        }

        return Phase == ClimbPhase.Head
            ? PlayBall(now, face, pet, feet, body, activity)
            : Doze(now, face, pet, feet, body, activity);
    }

    // ---- while the pet is up here ------------------------------------

    private string Doze(
        long now,
        FaceBox? face,
        PixelRect pet,
        Vector2 feet,
        IPetBody body,
        PetActivity activity
    )
    {
        var acting = activity.Action is not null && now < activity.ActionEnd;
        switch (true)
        {
            // Someone else woke the pet, or displaced its nap: it is awake again.
            case true when _stage == Stage.Asleep
                && !acting
                && Same(activity.Pose, "rest"):
            case true when _stage == Stage.Dozing && acting && !Same(activity.Action, "fallAsleep"):
                (_stage, _since) = (Stage.Awake, now);
                _clip = null;
                break;
        }

        var pressed = _request is not null;
        switch (_stage)
        {
            // A while after arriving, the next trick; a press heads for the head at once.
            case Stage.Awake when now - _since >= Ms(AwakeMs) || pressed:
                // A press always heads for the head, whatever trick was next.
                return Perform(pressed ? Trick.Head : _next, now, face, pet, feet, body, activity);

            case Stage.Dozing when now >= _end:
                (_stage, _since) = (Stage.Asleep, _end);
                return "sleep";

            // Asleep for a while with a face to wake to, or pressed: wake up.
            case Stage.Asleep
                when ((now - _since >= Ms(AsleepMs) && face is not null) || pressed)
                    && Begin("wakeUp", 800, now, body):
                _stage = Stage.Waking;
                return "idle";

            case Stage.Waking when now >= _end:
                (_stage, _since, _next) = (Stage.Awake, now - Ms(AwakeMs), Trick.Head);
                return "idle";
        }

        return _stage is Stage.Dozing or Stage.Asleep ? "sleep" : "idle";
    }

    private string Perform(
        Trick trick,
        long now,
        FaceBox? face,
        PixelRect pet,
        Vector2 feet,
        IPetBody body,
        PetActivity activity
    )
    {
        // Whether this pass answers a press.
        var pressed = _request is not null;

        switch (trick)
        {
            case Trick.Head:
                // Taking off answers a pending press; without the jump it stays pending.
                if (face is { } hf && Available(HeadFeet(hf), pet, feet, hf, HeadMaxClamp) is { } at)
                {
                    // A refused jump keeps both the press and the trick, and the next pass tries
                    // again.
                    if (Jump(ClimbPhase.Head, at, hf.X2 - hf.X1, now, body, activity))
                        (_next, _request) = (Trick.OtherShoulder, null);
                    return "idle";
                }

                break;

            case Trick.OtherShoulder:
                // The far shoulder must fit within the tighter MaxClamp.
                if (face is { } sf && Available(ShoulderFeet(sf, -_side), pet, feet, sf) is not null)
                {
                    (_side, _next, Phase, _crossing) = (-_side, Trick.Nap, ClimbPhase.Arriving, true);
                    // Zero elapsed time: this pass picks the shoulder but does not move.
                    return Arrive(now, face, pet, feet, body, activity, 0);
                }

                break;

            case Trick.Nap:
                // A refused fallAsleep leaves the stage Awake, so the nap is tried again on the
                // next pass.
                if (!Begin("fallAsleep", 800, now, body))
                    return "idle"; // busy or missing: the next pass will
                (_stage, _next) = (Stage.Dozing, Trick.Head);
                return "sleep";
        }

        // The trick could not be done: a press lapses, otherwise the next trick gets its turn.
        if (pressed)
            _request = null;
        else
            (_next, _since) = (trick is Trick.Head ? Trick.OtherShoulder : Trick.Nap, now);
        // Rotating the trick resets _since, so the next trick waits another AwakeMs. Nap never
        // reaches this point.
        return "idle";
    }

    private string PlayBall(
        long now,
        FaceBox? face,
        PixelRect pet,
        Vector2 feet,
        IPetBody body,
        PetActivity activity
    )
    {
        // A "ball" press adds one more ball; a "jump" press ends the set.
        if (_clip == "ball" && now >= _end)
            (_balls, _clip) = (_balls + 1, null);
        // A ball press lowers the count to allow one more. A jump press sets it to two, the set's
        // size, so the pet leaves.
        if (_request is not null)
            (_balls, _request) = (_request == "ball" ? _balls - 1 : 2, null);

        // A ball still playing is left to finish.
        if (_clip == "ball")
            return "idle";

        // After the set the pet jumps back to a reachable shoulder. Without one it stays on the
        // head.
        if (_balls < Balls)
            Begin("ball", 1600, now, body);
        else if (face is { } f && Shoulder(f, pet, feet) is { } at)
            Jump(ClimbPhase.Shoulder, at, f.X2 - f.X1, now, body, activity);
        return "idle";
    }

    private bool Knocked(long now, bool shaken, IPetBody body)
    {
        if (!shaken || now < _calmUntil || !Begin("fall", 1000, now, body))
            return false; // still calm, or no "fall" on this pet

        Phase = ClimbPhase.Falling;
        _from = _pos;
        _request = null; // a knock overrides any request
        (_side, _crossing) = (-1, false); // the next climb starts from the first side
        return true;
    }

    private string Drop(long now, PixelRect pet)
    {
        // The fall accelerates from where the pet was knocked to the bottom of the screen.
        var sprung = _start + Ms(MaxStepMs);
        var splash = _start + Ms(600);
        // The calm lasts CalmMs from the landing and is recomputed on every falling pass.
        _calmUntil = splash + Ms(CalmMs);

        // The ground puts the window's bottom edge at the bottom of a 1080 px screen.
        var ground = 1080 - (double)pet.Height;
        if (now >= splash)
            _pos.Y = ground;
        else if (now > sprung)
        {
            var t = (double)(now - sprung) / (splash - sprung);
            // Quadratic, so the fall speeds up. From y = 200 to a ground of 880, half the time
            // covers a quarter of the drop: y = 370.
            _pos.Y = _from.Y + (ground - _from.Y) * t * t;
        }

        // The floor phase begins when the fall clip ends, which can come after landing.
        if (now >= _end)
            (Phase, _clip) = (ClimbPhase.Floor, null);
        return "idle";
    }

    private string Lick(long now, IPetBody body)
    {
        switch (_clip)
        {
            case null:
                // A refused lick leaves _clip null, so the lick is tried again next pass.
                Begin("lick", 1600, now, body);
                break;

            case { } when now >= _end:
                // After the lick the pet heads back up.
                (Phase, _clip) = (ClimbPhase.Arriving, null);
                break;
        }

        return "idle";
    }

    // ---- shared ------------------------------------------------------

    /// <summary>
    /// Starts an action clip and records when it runs, taken from the body when it reports
    /// that action, otherwise from <paramref name="ms"/>.
    /// </summary>
    private bool Begin(string clip, double ms, long now, IPetBody body)
    {
        var r = body.Command(clip, now);
        if (!r.Ok)
            return false;

        // Read back after the command, because the body may time the clip its own way.
        var a = body.Activity(now);
        (_clip, _start, _end) = !Same(a.Action, clip)
            ? (clip, now, now + Ms(ms))
            : (clip, a.ActionStart, a.ActionEnd);
        return true;
    }

    private void Enter(ClimbPhase phase, long now)
    {
        Phase = phase;
        // The goal starts at the landing spot, so the ride eases from there and not towards an old
        // goal.
        _goal = _pos;
        _crossing = false;
        (_stage, _since, _balls, _clip) = (Stage.Awake, now, 0, null);
    }

    /// <summary>
    /// The current shoulder, then the other one; the first within reach becomes the
    /// current side.
    /// </summary>
    private (double X, double Y)? Shoulder(FaceBox f, PixelRect pet, Vector2 feet)
    {
        // Preferring the current side keeps the pet from swapping shoulders while both are in
        // reach.
        ReadOnlySpan<int> sides = [_side, -_side];
        for (var i = 0; i < sides.Length; i++)
        {
            var side = sides[i];
            switch (Available(ShoulderFeet(f, side), pet, feet, f))
            {
                case var spot when spot.HasValue:
                    _side = side;
                    return spot.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Where the paws go for the top of the head: centred, a little above the face box.
    /// </summary>
    private static (double X, double Y) HeadFeet(FaceBox f) =>
        ((f.X1 + f.X2) / 2, f.Y1 - HeadRise * (f.X2 - f.X1));

    /// <summary>
    /// Where the paws go for a shoulder: beside the face and below the chin.
    /// </summary>
    private static (double X, double Y) ShoulderFeet(FaceBox f, int side) =>
        ((f.X1 + f.X2) / 2 + side * ShoulderSide * (f.X2 - f.X1), f.Y2 + ShoulderDrop * (f.X2 - f.X1));

    /// <summary>
    /// The spot the window needs (its paws belong where they should be), clamped the same
    /// way its position is: the window's own edges often bite first and leave the paws
    /// short of the mark.
    /// </summary>
    private static (double X, double Y) Fitted(
        (double X, double Y) spot,
        PixelRect pet,
        Vector2 feet
    ) => (FaceFollow.Fit(spot.X - feet.X, pet.Width, 1920), FaceFollow.Fit(spot.Y - feet.Y, pet.Height, 1080));

    /// <summary>
    /// Reachable: the clamped window leaves the paws within <paramref name="clamp"/>
    /// face-widths of the mark.
    /// </summary>
    private static (double X, double Y)? Available(
        (double X, double Y) spot,
        PixelRect pet,
        Vector2 feet,
        FaceBox f,
        double clamp = MaxClamp
    ) =>
        Math.Sqrt(Square(Fitted(spot, pet, feet).X - (spot.X - feet.X)) + Square(Fitted(spot, pet, feet).Y - (spot.Y - feet.Y))) <= clamp * (f.X2 - f.X1) ? Fitted(spot, pet, feet) : null;


    /// <summary>
    /// The window wants to be where the pet is (only whole pixels move a window), clamped
    /// to the desktop: this is placement, not behaviour, so it happens on every pass.
    /// </summary>
    private (int X, int Y)? Place(PixelRect pet)
    {
        // Keeps _pos on the screen, so walking or falling never carries it off.
        _pos = (FaceFollow.Fit(_pos.X, pet.Width, 1920), FaceFollow.Fit(_pos.Y, pet.Height, 1080));
        var x = FaceFollow.Snap(pet.X, _pos.X, pet.Width, 1920);
        var y = FaceFollow.Snap(pet.Y, _pos.Y, pet.Height, 1080);
        if (x == pet.X && y == pet.Y)
            return null;

        var placed = pet with { X = x, Y = y };
        // Recorded so the next pass sees its own move and not an outside one.
        _last = placed;
        return (x, y);
    }

    /// <summary>
    /// Unlike the check in Doze, this also needs the action to have started.
    /// </summary>
    private static bool Acting(PetActivity a, long now) => a.Action is not null && now >= a.ActionStart && now < a.ActionEnd;

    /// <summary>
    /// Clip, loop and pose names compare without regard to case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Has(IReadOnlyList<string> names, string name) => names.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Milliseconds to ticks, 10,000 per millisecond.
    /// </summary>
    private static long Ms(double ms) => (long)(ms * 10000);

    private static double Square(double v) => v * v;

    private enum Stage
    {
        Awake,
        Dozing,
        Asleep,
        Waking,
    }

    private enum Trick
    {
        Head,
        OtherShoulder,
        Nap,
    }
}
