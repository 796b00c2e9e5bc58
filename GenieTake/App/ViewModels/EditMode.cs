namespace GenieTake.App.ViewModels;

/// <summary>A project as the Edit mode control lists it: its id, a display name, and whether it is the open project.</summary>
public sealed record EditProjectItem(string Id, string Name, bool IsOpen)
{
    /// <summary>
    /// Screen-reader text; only the open project gets ", open" appended, as in "Demo, open".
    /// </summary>
    public string AccessibleName => IsOpen ? Name + ", open" : Name;
}

/// <summary>Where a drag ends on the timeline: a track, a start and a length.</summary>
public sealed record EditDropPlace(string TrackId, TimeSpan Start, TimeSpan Length);
