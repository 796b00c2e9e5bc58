using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>Start at login: the OS-side door, and the value the Settings toggle is shown.</summary>
public interface IStartupRegistration
{
    bool IsEnabled { get; }

    /// <summary>
    /// True when the stored registration names a path that is not this binary.
    /// </summary>
    bool PointsElsewhere { get; }

    /// <summary>
    /// Non-null when Start at login cannot be offered at all.
    /// </summary>
    string? Unavailable { get; }

    /// <summary>
    /// Defaults to null, so implementations supply it only when they have a notice to show.
    /// </summary>
    string Notice => null;

    /// <summary>Turns the registration on or off; the result states a change that did not take.</summary>
    Result SetEnabled(bool enabled);
}
