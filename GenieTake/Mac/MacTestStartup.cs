using System;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>The button-driving test mode's fake login item, so the checkbox has somewhere
/// observable to go — never a real registration.</summary>
sealed class MacTestStartup(Action<string> log) : IStartupRegistration
{
    public bool IsEnabled { get; private set; }
    public bool PointsElsewhere => false;
    public string? Unavailable => null;
    public Result SetEnabled(bool enabled)
    {
        // Kept only in memory, so the setting resets each run and the system's login items are
        // never touched.
        IsEnabled = enabled;
        log($"Test mode: Open at login set to {enabled} (no login item).");
        return Result.Success;
    }
}
