namespace GenieTake.Engine;

/// <summary>A live frame producer: <see cref="StartAsync"/> delivers frames to the handler
/// and reports failures; disposing it stops delivery.</summary>
public interface ILiveSource : IAsyncDisposable
{
    string Name { get; }

    Task StartAsync(LiveFrameHandler onFrame, Action<string> onFailed);

    /// <summary>
    /// Defaults: not shared with another app, and no replacement source.
    /// </summary>
    bool SharedWithAnotherApp => false;

    ILiveSource? CreateReplacement() => null;
}
