namespace GenieTake.App.ViewModels;

/// <summary>The left rail's tabs, by the names the view gives them.</summary>
public static class RailTabs
{
    public static IReadOnlyList<string> Names { get; } =
        ["Clips", "Overlays", "Camera", "Recording", "Video", "Photo", "Present", "Settings"];

    /// <summary>The saved tab when it is still one of <see cref="Names"/>, else the first.</summary>
    public static string Restore(string? saved) => saved is not null && Names.Contains(saved) ? saved : Names[0];
}
