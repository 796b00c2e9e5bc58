namespace GenieTake.App.ViewModels;

/// <summary>The names an exported video is offered under, one after the other until one is free.</summary>
public static class ExportFileName
{
    /// <summary>"stem.mp4" first, then "stem (2).mp4", "stem (3).mp4", ...</summary>
    public static string Name(string stem, int n) => n <= 1 ? stem + ".mp4" : $"{stem} ({n}).mp4";
}
