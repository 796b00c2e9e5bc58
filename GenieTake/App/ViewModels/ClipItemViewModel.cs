/*
 * A clip list row's display data: a screen-reader label joining name, duration and selection
 * state, and minutes:seconds duration text.
 */
namespace GenieTake.App.ViewModels;

public sealed record ClipItemViewModel(string Id, string Name, string DurationText, bool IsSelected)
{
    public string AccessibleName => Name + ", " + DurationText + (IsSelected ? ", selected" : "");

    /// <summary>Minutes and seconds, with no hours place.</summary>
    public static string FormatDuration(TimeSpan duration) =>
        $"{(int)duration.TotalMinutes}:{duration.Seconds:00}";
}
