namespace GenieTake.App.ViewModels;

/// <summary>
/// Commands for the ink drawn over the screen during recording.
/// </summary>
public enum ScreenInkCommand
{
    /// <summary>Left mouse-down begins a stroke tracked to the cursor until mouse-up.</summary>
    Draw,

    Whiteboard,
    ClickWave,
    Stop,
    WriteText,
    CaptureText,
    CancelCapture,
    Snapshot,
    ChoosePart,

    // The Mac hotkeys' own ink commands.
    ClearStrokes,
    UndoStroke,
    CycleColor,
    CycleWidth,
    ToggleStraightLine,

    // The names the App's start and menu bar use for the commands above.
    ChooseSnapshot = Snapshot,
    ChooseText = CaptureText,
    /// <summary>The menu bar's "Stop drawing"/"Close the whiteboard" item, shown only while ink is on.</summary>
    Toggle = Stop,
}

public static class ScreenCaptureErrors
{
    /// <summary>
    /// Shown to the person as is, so it is written as a plain sentence.
    /// </summary>
    public const string MicrophoneDenied = "Windows does not allow GenieTake to use the microphone.";
}

/// <summary>
/// Compared on screen through EstimateBytesPer10Minutes.
/// </summary>
public enum ScreenQuality { Small, Balanced, High }


public enum SignInOutcome
{
    SignedIn,
    Cancelled,
    TimedOut,
    Failed
}

public enum UpdateState { None, Checking, Downloading, Ready, Failed }

public enum PanCursor { None, Hand, Move }

public enum InkWheel { Color, Size }

/// <summary>
/// Switching covers the time between Live and StandIn.
/// </summary>
public enum IndicatorKind { Live, StandIn, Switching, CameraUnavailable, Updating }

/// <summary>
/// Only Renewed keeps the person working as before. Each other outcome needs its own message.
/// </summary>
public enum RenewOutcome { Renewed, SignedOut, NoAccess, DeviceLimit, DeviceRemoved, Offline, Refused }
