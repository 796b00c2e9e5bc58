namespace GenieTake.App.ViewModels;

/// <summary>Which colors the window follows.</summary>
public enum AppearanceMode
{
    /// <summary>
    /// System comes first, so a default value follows the system's colors.
    /// </summary>
    System,
    Light,
    Dark
}

/// <summary>How the window's surfaces are drawn.</summary>
public enum AppearanceStyle
{
    Solid,
    Glass,
    Frost
}

/// <summary>Which part of the camera picture the bubble shows.</summary>
public enum BubbleCrop
{
    /// <summary>
    /// Center is the default value.
    /// </summary>
    Center,
    Manual,
    FollowFace
}

/// <summary>The outline of the bubble.</summary>
public enum BubbleShape
{
    Circle,
    RoundedSquare
}

/// <summary>The outcome of offering to install the camera.</summary>
public enum CameraInstallOutcome
{
    Installed,
    Declined,
    Failed
}

/// <summary>What a drag on an overlay takes hold of.</summary>
public enum DragHandle
{
    /// <summary>
    /// Drag moves the left edge only for the two left handles and the top edge only for the two top
    /// handles; every other corner handle moves right and bottom.
    /// </summary>
    Move,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

/// <summary>What the user is asked to do before a feature opens.</summary>
public enum GateAction
{
    /// <summary>
    /// None is the default value and asks nothing of the user.
    /// </summary>
    None,
    SignIn,
    Subscribe,
    ManageDevices
}

/// <summary>What a hotkey does.</summary>
public enum HotkeyAction
{
    RecordScreen,
    Draw,
    FadingDraw,
    Whiteboard,
    ClickWave,
    WriteText,
    Fade,
    ColorWheel,
    SizeWheel,
    // The Mac hotkeys' own Screen Ink actions; none has a hotkey by default.
    ClearScreenInk,
    UndoScreenInk,
    ScreenInkColor,
    ScreenInkWidth,
    ScreenInkStraightLine,
    CaptureText,
    Snapshot,
    StopMarkup,
    NextText,
    Text1,
    Text2,
    Text3,
    Text4,
    Text5,
    Text6,
    Text7,
    Text8,
    Text9,
    Text10,
    Switch,
    Preset1,
    Preset2,
    Preset3,
    Preset4
}
