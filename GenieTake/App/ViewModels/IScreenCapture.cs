using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public interface IScreenCapture
{
    /// <summary>Where a screen recording is written.</summary>
    string Folder { get; }

    /// <summary>
    /// Listing can fail, unlike ListTargets, so it comes back as a Result.
    /// </summary>
    Result<IReadOnlyList<Microphone>> ListMicrophones();

    IReadOnlyList<CaptureCandidate> ListTargets();

    /// <summary>Null is a cancellation.</summary>
    Task<CaptureCandidate?> ChoosePartAsync();

    /// <summary>
    /// Shows the picker. Nothing is recorded until StartAsync.
    /// </summary>
    void ShowPicker(CapturePickerViewModel picker);

    /// <summary>Which microphone this person would pick if asked, or null on a machine with none.</summary>
    string? DefaultMicrophoneId { get; }

    /// <summary>
    /// The recording belongs to the caller, who must stop it. The capture service will not stop it.
    /// </summary>
    Task<Result<IScreenRecording>> StartAsync(ScreenRecordingChoice choice, CaptureCandidate picked);

    /// <summary>Dispose the result to stop.</summary>
    IDisposable WatchMicrophoneLevel(string? microphoneId, Action<float> level);

    /// <summary>Roughly, for choosing between qualities on screen: it is a bitrate, not a promise.</summary>
    long EstimateBytesPer10Minutes(ScreenQuality quality, int framesPerSecond, bool withAudio);

    /// <summary>
    /// Shows the file where it lies, without opening it.
    /// </summary>
    void Reveal(string path);

    void OpenFolder(string folder);

    /// <summary>Opens the settings app where the microphone can be allowed.</summary>
    void OpenMicrophonePrivacySettings();
}

/// <summary>One recording in progress, owned by whoever started it rather than the capture service.</summary>
public interface IScreenRecording
{
    /// <summary>Fires only when this finished on its own.</summary>
    event Action<Result<string>, string> StoppedByItself;

    /// <summary>Microphone trouble mid-recording.</summary>
    event Action<string> AudioLost;

    /// <summary>
    /// Raised repeatedly while recording. Subscribers should be quick and tolerate many calls.
    /// </summary>
    event Action<float> MicrophoneLevel;

    /// <summary>
    /// True after Stop, or once the recording ended on its own and raised StoppedByItself.
    /// </summary>
    bool HasStopped { get; }

    TimeSpan Elapsed { get; }

    string Path { get; }

    /// <summary>
    /// Check HasStopped first. A recording that ended by itself already reported through
    /// StoppedByItself.
    /// </summary>
    Result<string> Stop();
}
