using System;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>The editor's player and writer, both projections of one <see cref="GenieTake.Core.Project"/>.</summary>
public interface IEditEngine : IAsyncDisposable
{
    /// <summary>
    /// Describes the file without loading it into the player.
    /// </summary>
    Task<FootageProbe> ProbeAsync(string path);

    /// <summary>PNG of the picture <paramref name="at"/> seconds into the footage, already scaled to <paramref name="width"/> across.</summary>
    Task<byte[]> ThumbnailAsync(string path, TimeSpan at, int width, int height);
    /// <summary>
    /// Sets what Play, Pause and the seeks act on. Export takes its own project, so what is written
    /// need not be what is loaded here.
    /// </summary>
    Task LoadAsync(Project timeline);

    void Play();
    void Pause();

    /// <summary>Frame-accurate: decodes forwards from the nearest key frame, so this costs what the distance travelled costs. Use <see cref="PlayIntoAsync"/> for scrubbing.</summary>
    Task SeekAsync(TimeSpan at);

    /// <summary>Keeps decoding rather than seeking.</summary>
    Task PlayIntoAsync(TimeSpan at);

    /// <summary>
    /// Subscribers stay attached until removed, so detach before the engine is disposed.
    /// </summary>
    event Action<TimeSpan, bool>? PlaybackChanged;

    /// <summary>Writes <paramref name="snapshot"/> to <paramref name="path"/>.</summary>
    Task ExportAsync(Project snapshot, string path,
        RecordingQuality quality, int framesPerSecond,
        IProgress<double>? progress,
        CancellationToken cancel,
        ShrinkPlan? shrink = null);
}
