namespace GenieTake.App.ViewModels;

/// <summary>Where the live source stands: starting, delivering frames, or paused (see <see cref="IGenieTakeEngine.LiveSourceError"/>).</summary>
public enum LiveSourceStatus
{
    Starting,
    Running,
    Paused,
}
