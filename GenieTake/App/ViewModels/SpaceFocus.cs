namespace GenieTake.App.ViewModels;

/// <summary>What the Space key is pointed at in a window.</summary>
public enum SpaceFocus
{
    /// <summary>Nothing worth claiming the press for.</summary>
    Nothing,
    /// <summary>
    /// These name what holds focus. Nothing is the only one described as not claiming the press.
    /// </summary>
    Photo,
    Button,
    ListItem,
    Other
}
