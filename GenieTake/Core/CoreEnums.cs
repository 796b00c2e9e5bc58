namespace GenieTake.Core;

// The value sets Core and its callers share. Where callers spell one value two ways, the second
// spelling is the same value under another name.

/// <summary>The kind of access an entitlement grants ("trial", "subscription", "comp" in the token).</summary>
public enum AccessKind { Trial, Subscription, Comp }

/// <summary>What an access check decided.</summary>
public enum AccessStatus
{
    Valid,
    /// <summary>Granted, but the token is past its renewal point and should be renewed.</summary>
    Overdue,
    Denied,
    OfflineCheckDue = Overdue,
}

/// <summary>Why an access check denied; <see cref="None"/> when it granted.</summary>
public enum DeniedReason
{
    None,
    NoAccess,
    Expired,
    WrongDevice,
    Tampered,
    Malformed,
    ClockProblem,
    ClockWentBackALot = ClockProblem,
    OfflineTooLong = Expired,
}

/// <summary>What verifying a token's signature and claims found.</summary>
public enum TokenCheck { Valid, Expired, WrongDevice, BadSignature, Malformed }

/// <summary>Which protocol line an <see cref="EngineMessage"/> is.</summary>
public enum EngineMessageKind { Error, LiveSourceFailure }

/// <summary>What a piece of footage holds: a picture (with or without sound) or sound only.</summary>
public enum FootageKind { Video, Sound, Audio = Sound }

/// <summary>What a timeline track carries.</summary>
public enum TrackKind { Video, Audio }

/// <summary>Which edge of a segment a trim moves.</summary>
public enum TrimEdge { Start, End, Left = Start }

/// <summary>The outcome of one read of the output feed.</summary>
public enum FrameReadStatus
{
    /// <summary>A whole frame, stamped within the age limit, was copied.</summary>
    Fresh,
    /// <summary>A whole frame was copied, but its stamp is too old.</summary>
    Stale,
    /// <summary>The mapping's header is wrong, or both attempts overlapped a commit.</summary>
    Invalid,
    /// <summary>Nothing is mapped yet.</summary>
    NoBuffer,
    Available = Fresh,
    New = Fresh,
    NoFrame = NoBuffer,
    NoFrameYet = NoBuffer,
    Unavailable = NoBuffer,
}

/// <summary>Where the base source stands between the live camera and the stand-in clip.</summary>
public enum SwitchState
{
    Live,
    SwitchingToStandIn,
    StandIn,
    SwitchingToLive,
    Clip = StandIn,
    TurningToClip = SwitchingToStandIn,
    TurningToLive = SwitchingToLive,
}

/// <summary>The answer to a request to switch the base source.</summary>
public enum SwitchRequestResult { Accepted, AlreadyThere, NoClipReady, LiveSourceUnavailable }

/// <summary>A screen recording's quality, which sets its bitrate.</summary>
public enum RecordingQuality { Small, Balanced, High }

/// <summary>How hard a shrunk copy is compressed.</summary>
public enum ShrinkQuality { Small, Medium, High }

/// <summary>The cap on a shrunk copy's shorter side.</summary>
public enum ShrinkResolution { Original, P1080, P720, P480 }

/// <summary>What screen ink is doing: nothing, drawing over the screen, or a whiteboard.</summary>
public enum ScreenInkMode
{
    Off,
    Draw,
    Whiteboard,
    None = Off,
    Drawing = Draw,
    DrawOnScreen = Draw,
}

/// <summary>
/// The ink colours. The order is the wire's and the pickers': a colour travels as its number,
/// and stepping runs through them in this order.
/// </summary>
public enum InkColor { Red, Yellow, Green, Blue, Black, White, Orange, Purple, Pink, Cyan, Brown, Grey }

/// <summary>The screen edges where an auto-hidden bar may appear.</summary>
[Flags]
public enum InkEdges { None = 0, Left = 1, Top = 2, Right = 4, Bottom = 8 }

/// <summary>What an overlay shows.</summary>
public enum OverlayKind { Image, Text }
