using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.App;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Screen recording on macOS: listing the displays and windows, choosing a
/// part, recording it and listing the microphones, all through the native
/// library.
/// </summary>
/// <remarks>
/// Denied Screen Recording is shown as "do this in System Settings", not as
/// an error.
/// </remarks>
internal sealed partial class MacScreenCapture : IScreenCapture {
  /// <summary>
  /// Shown when Screen Recording access is missing - what the user should do.
  /// </summary>
  public const string NoAccess =
    "GenieTake needs Screen Recording access. Allow GenieTake in System Settings › Privacy & Security › Screen & System Audio Recording, then quit and reopen GenieTake and try again.";

  public string Folder => folder;
  public event Action? PartRequested;
  private readonly ConcurrentDictionary<nint, (double X, double Y, double Scale)> _displays = [];
  // The capture scale of every listed display and window, by kind and handle.
  private readonly ConcurrentDictionary<(bool isDisplay, nint handle), double> _scales = [];

  private string folder;
  private Action<string>? log;
  private Action<string>? showError;
  private Func<IReadOnlyList<uint>>? helperWindows;
  // The part being chosen - its result is null when it was cancelled.
  private TaskCompletionSource<CaptureCandidate?>? _part;
  // Set once macOS was asked for Screen Recording access, so the system
  // dialog appears once, not once per failing share.
  private int _askedForAccess;

  /// <param name="folder">Where captures are saved.</param>
  /// <param name="helperWindows">GenieTake's own windows, left out of a recording.</param>
  public MacScreenCapture(string folder, Action<string> log, Action<string> showError, Func<IReadOnlyList<uint>> helperWindows) {
    this.folder = folder;
    this.log = log;
    this.showError = showError;
    this.helperWindows = helperWindows;
  }

  /// <summary>
  /// Empty without access or when the library gives no answer within 2 s. Every call refreshes the
  /// scales and display origins that ScaleOf and PartChosen read later.
  /// </summary>
  public IReadOnlyList<CaptureCandidate> ListTargets() {
    // Without Screen Recording access there is nothing to list.
    if (Native.ScreenAllowed() == 0) {
      return [];
    }
    var task = Task.Run(Native.ScreenListJson);
    // On a timeout the native call keeps running on its pool thread and its answer is dropped.
    var json = task.Wait(TimeSpan.FromSeconds(2)) ? task.Result : null;
    if (json is null) {
      // IsCompleted tells a null answer from no answer in time.
      log($"Screen recording: the displays and windows could not be listed{(task.IsCompleted ? "" : " within 2 s")}.");
      return [];
    }

    var targets = new List<CaptureCandidate>();
    foreach (var element in JsonDocument.Parse(json).RootElement.EnumerateArray()) {
      var id = (nint)element.GetProperty("id").GetUInt32();
      var name = element.GetProperty("name").GetString() ?? "";
      var width = element.GetProperty("w").GetInt32();
      var height = element.GetProperty("h").GetInt32();
      // Kind 0 is a display, and anything else is a window.
      var isDisplay = element.GetProperty("kind").GetInt32() == 0;
      var scale = element.GetProperty("scale").GetDouble();
      // Keyed by kind as well, so a display and a window with the same number keep separate
      // scales.
      _scales[(isDisplay, id)] = scale;
      if (isDisplay) {
        var x = element.GetProperty("x").GetInt32();
        var y = element.GetProperty("y").GetInt32();
        // Kept for PartChosen to turn a dragged rectangle in points into this display's pixels.
        _displays[id] = (x, y, scale);
        targets.Add(new(id, new(name, element.GetProperty("monitor").GetString(), null, x, y, width, height)));
      } else {
        // A window has no position on the desktop here, so its origin is 0,0.
        targets.Add(new(id, new(name, null, element.GetProperty("program").GetString(), 0, 0, width, height)));
      }
    }
    return targets;
  }

  /// <summary>
  /// A target that was never listed counts as scale 1.
  /// </summary>
  public double ScaleOf(CaptureCandidate target)
    => _scales.TryGetValue((target.Target.IsDisplay, target.Handle), out var scale) ? scale : 1;

  public void ShowPicker(CapturePickerViewModel picker) {
    if (Native.ScreenAllowed() == 0) {
      // Nothing to list and nothing to show as a list - cancel the picker
      // and say what to do.
      picker.Cancel();
      AskForScreenAccess();
      return;
    }
    CapturePickerWindow.Show(picker, 0, log);
  }

  public void AskForScreenAccess() {
    // The system's own dialog asks exactly once; after that, choosing again
    // opens the right pane of Privacy & Security.
    var firstTime = Interlocked.Exchange(ref _askedForAccess, 1) == 0;
    log($"Screen recording: no Screen Recording access; {(firstTime ? "asking macOS" : "opening System Settings")}.");
    if (firstTime) {
      Native.ScreenRequestAccess();
    } else {
      Open("x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenCapture");
    }
    // Shown on the first request too, because the system dialog alone does not make access work
    // until the app is reopened.
    showError(NoAccess);
  }

  public Task<CaptureCandidate?> ChoosePartAsync() {
    // Continuations do not run inline on the thread that calls PartChosen or PartCancelled.
    var chosen = new TaskCompletionSource<CaptureCandidate?>(TaskCreationOptions.RunContinuationsAsynchronously);
    // Only one part is chosen at a time. A second request while one is open gets null at once, and
    // the open one is left untouched.
    if (Interlocked.CompareExchange(ref _part, chosen, null) is not null) {
      return Task.FromResult<CaptureCandidate?>(null);
    }
    var requested = PartRequested;
    if (requested is null) {
      log("Screen recording: there is no way to drag around a part yet.");
      // This clears the slot and completes the returned task with null, so the caller is not left
      // waiting.
      PartCancelled();
      return chosen.Task;
    }
    requested();
    return chosen.Task;
  }

  public void PartChosen(double x, double y, double width, double height, uint displayId) {
    // The displays are listed again, so the bounds are current. Without access the list is empty
    // and the result is null.
    var display = ListTargets().FirstOrDefault(c => c.Handle == displayId && c.Target.IsDisplay);
    CaptureCandidate? chosen = null;
    if (display is not null && _displays.TryGetValue(display.Handle, out var bounds)) {
      // Points times the display's scale, less its origin. For example, x = 1540 points at scale 2
      // on a display whose origin X is 2880 gives 3080 − 2880 = 200 pixels into that display.
      var rect = new PixelRect(
        (int)Math.Round(x * bounds.Scale - bounds.X),
        (int)Math.Round(y * bounds.Scale - bounds.Y),
        (int)Math.Round(width * bounds.Scale),
        (int)Math.Round(height * bounds.Scale));
      // The rectangle is relative to the display, so the display is offered at origin 0,0 to match
      // it.
      var part = ScreenTargets.PartOn(new[] { display with { Target = display.Target with { X = 0, Y = 0 } } }, rect);
      if (part is not null) {
        chosen = part with { };
        // The real origin goes back on the copy, so the chosen part carries the display's actual
        // position.
        chosen.Target = part.Target with { X = display.Target.X, Y = display.Target.Y };
      }
    }
    if (chosen is null) {
      log($"Screen recording: the part at ({x}, {y}) {width}x{height} points is not on display {displayId}.");
    }
    // The slot is cleared before completing, so a late second answer does nothing and a new choice
    // can start. With no choice open, this does nothing.
    Interlocked.Exchange(ref _part, null)?.TrySetResult(chosen);
  }

  public void PartCancelled() => Interlocked.Exchange(ref _part, null)?.TrySetResult(null);

  public async Task<Result<IScreenRecording>> StartAsync(ScreenRecordingChoice choice, CaptureCandidate picked) {
    var target = picked.Target;
    // Where this recording goes: the choice's folder, else the capture folder.
    var folder = choice.Folder ?? Folder;
    try {
      Directory.CreateDirectory(folder);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return Result<IScreenRecording>.Fail($"Could not create {folder}: {ex.Message}");
    }
    // A recording does not start on a volume that is too full for it.
    if (FreeBytes(folder) is { } space) {
      var failure = RecordingDiskSpace.RefuseStart(space, folder);
      if (failure is not null) {
        return Result<IScreenRecording>.Fail(failure);
      }
    }
    var path = ScreenRecordingFile.PathFor(folder, DateTime.Now);
    // The part's own pixels (or the whole target's), fitted into the frame
    // that is recorded.
    var size = ScreenRecordingSize.Fit(target.Part is { } part ? part.Width : target.Width, target.Part is { } half ? half.Height : target.Height);
    if (!size.Ok) {
      return Result<IScreenRecording>.Fail(size.Error);
    }
    var bitrate = ScreenRecordingQuality.Bitrate(ScreenQualities.ToRecordingQuality(choice.Quality), size.Value.Width, size.Value.Height, choice.FramesPerSecond);

    var recording = new MacScreenRecording(path, folder, log);
    // The picked target and GenieTake's own windows, which are left out.
    var result = await Task.Run(() => recording.Start(picked, choice, size.Value, bitrate, helperWindows!()));
    if (!result.Ok) {
      return Result<IScreenRecording>.Fail(result.Error);
    }
    log($"Screen recording started: {Describe(target)} to {path}, {size.Value.Width}x{size.Value.Height}, {choice}.");
    return Result<IScreenRecording>.Success(recording);
  }

  /// <summary>The recording, as the log says it.</summary>
  /// <remarks>
  /// A chosen area says its own pixels and the display it is on; a whole
  /// display names itself with its pixels; a window names itself and its
  /// program.
  /// </remarks>
  private static string Describe(ScreenTarget target) => target.IsDisplay
    ? $"{(target.Part is { } part ? $"a {part.Width}x{part.Height} part at {part.X},{part.Y} of " : "")}{target.Name} ({target.Width}x{target.Height})"
    : $"the window '{target.Name}' of {target.Program}";

  /// <summary>The bytes free on the volume <paramref name="folder"/> is on, or null when it cannot be asked.</summary>
  internal static long? FreeBytes(string folder) {
    try {
      return new DriveInfo(folder).AvailableFreeSpace;
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
      return null;
    }
  }

  public Result<IReadOnlyList<Microphone>> ListMicrophones() {
    var names = Native.ScreenMicrophonesJson();
    return names is null
      ? Result<IReadOnlyList<Microphone>>.Fail("The microphones could not be listed.")
      : Result<IReadOnlyList<Microphone>>.Success(JsonDocument.Parse(names).RootElement.EnumerateArray()
        .Select(m => new Microphone(m.GetProperty("id").GetString() ?? "", m.GetProperty("name").GetString() ?? "")).ToList());
  }

  public string? DefaultMicrophoneId => Native.ScreenDefaultMicrophoneId();

  public IDisposable? WatchMicrophoneLevel(string microphoneId, Action<float> level)
    => new MicrophoneWatch(microphoneId, level, log);

  public unsafe long EstimateBytesPer10Minutes(ScreenQuality quality, int framesPerSecond, bool withAudio) {
    // What a whole screen would record on THIS Mac - for the Settings row to
    // show before the first part is ever chosen. A part is at most this.
    var width = 0;
    var height = 0;
    // If the library writes nothing, both stay 0.
    Native.ScreenMainDisplayPixels(&width, &height);
    var size = ScreenRecordingSize.Fit(width, height);
    // When Fit rejects the reported size, the estimate uses 1920x1080.
    var (w, h) = size.Ok ? (size.Value.Width, size.Value.Height) : (1920, 1080);
    return ScreenRecordingQuality.EstimateBytesPer10Minutes(ScreenQualities.ToRecordingQuality(quality), w, h, framesPerSecond, withAudio);
  }

  public void OpenMicrophonePrivacySettings() => Open("x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone");

  public void Reveal(string path) => Run("open", "-R", path);

  public void OpenFolder(string folder) {
    try {
      Directory.CreateDirectory(folder);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      log($"Could not create {folder}: {ex.Message}");
    }
    Run("open", folder);
  }

  private void Open(string url) => Run("open", url);

  // FileName + ArgumentList, never an "open " command string Process parses
  // itself: "open" resolves through PATH and no shell is involved, so a
  // capture path with a space in it cannot become two arguments (and so off
  // to whichever app resolves the first one), and there is nothing to escape.
  private void Run(string program, params string[] arguments) {
    try {
      var start = new ProcessStartInfo(program);
      foreach (var argument in arguments) {
        start.ArgumentList.Add(argument);
      }
      // Only the launch is awaited; the started process is released at once.
      Process.Start(start)?.Dispose();
    } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) {
      log($"Could not run {program} {string.Join(' ', arguments)}: {ex.Message}");
    }
  }

  /// <summary>
  /// The native library's events, routed by their context to the listener
  /// that was added for it.
  /// </summary>
  internal static partial class Events {
    private static long _next;
    private static readonly ConcurrentDictionary<nint, Action<int, float, string?>> Listeners = new();

    public static nint Add(Action<int, float, string?> listener) {
      // Contexts start at 1 and only grow, so no two listeners share one and 0 is never handed
      // out.
      var context = (nint)Interlocked.Increment(ref _next);
      Listeners[context] = listener;
      return context;
    }

    /// <summary>
    /// After removal, events that still arrive for this context are dropped by OnEvent. An unknown
    /// id is a no-op.
    /// </summary>
    public static void Remove(nint id) => Listeners.TryRemove(id, out _);

    [UnmanagedCallersOnly]
    private static unsafe void OnEvent(nint context, int kind, float value, byte* message) {
      try {
        if (Listeners.TryGetValue(context, out var listener)) {
          // The message is copied into a managed string before the callback returns.
          listener(kind, value, message == null ? null : Marshal.PtrToStringUTF8((nint)message));
        }
      } catch {
        // Never unwind into the native side.
      }
    }
  }

  /// <summary>A microphone's level meter, stopped when disposed.</summary>
  private sealed class MicrophoneWatch : IDisposable {
    private readonly nint _events;
    private readonly object _sync = new();
    private nint _meter;
    private bool _disposed;

    public unsafe MicrophoneWatch(string microphoneId, Action<float> level, Action<string> log) {
      _events = Events.Add((kind, value, _) => {
        // 2: the microphone's level.
        if (kind == 2) {
          level(value);
        }
      });
      // Starting the meter can block, so never on the caller's thread - and
      // Dispose() can run BEFORE the start finishes, so the meter goes to
      // whichever side of the race got there.
      _ = Task.Run(() => {
        // 0 means the meter did not start.
        var meter = Native.ScreenMicWatch(microphoneId, Events.Callback, _events);
        if (meter == 0) {
          log("The microphone level meter could not start (no microphone, or no access).");
        }
        lock (_sync) {
          if (!_disposed) {
            // Still wanted: from here on, Dispose stops the meter.
            _meter = meter;
            return;
          }
        }
        // Dispose already ran and saw no meter, so stopping it falls to this side.
        if (meter != 0) {
          Native.ScreenMicUnwatch(meter);
        }
      });
    }

    public void Dispose() {
      nint meter;
      lock (_sync) {
        if (_disposed) {
          return;
        }
        _disposed = true;
        meter = _meter;
        _meter = 0;
      }
      // The listener goes first, so no level is reported once Dispose has begun.
      Events.Remove(_events);
      if (meter != 0) {
        Native.ScreenMicUnwatch(meter);
      }
    }
  }
}

/// <summary>
/// One recording - the native writer, its clock, its disk space check, and
/// finishing the file when it stops itself.
/// </summary>
internal sealed class MacScreenRecording : IScreenRecording {
  private readonly string _folder;
  private readonly Action<string> _log;
  private readonly nint _events;
  private Timer? _diskTimer;
  private nint _handle;
  private double _seconds;
  private int _reported;
  private int _stopped;
  private Task<Result<string>>? _finishing;
  private readonly object _sync = new();
  private readonly Stopwatch _clock = new();

  public MacScreenRecording(string path, string folder, Action<string> log) {
    Path = path;
    _folder = folder;
    _log = log;
    // Removed again when the start fails, or when the writer has been stopped.
    _events = MacScreenCapture.Events.Add(OnEvent);
  }

  public string Path { get; }

  public TimeSpan Elapsed => _clock.Elapsed;

  public bool HasStopped => Volatile.Read(in _stopped) != 0;

  public event Action<Result<string>, string>? StoppedByItself;
  public event Action<string>? AudioLost;
  public event Action<float>? MicrophoneLevel;

  // Every recording's finishing, so a quit can wait for the files to be
  // written.
  private static readonly ConcurrentBag<Task> Finishes = [];

  public unsafe Result<bool> Start(CaptureCandidate picked, ScreenRecordingChoice choice, PixelSize size, uint bitrate, IReadOnlyList<uint> excluded) {
    var target = picked.Target;
    // The part's rectangle, or all zeros for the whole window or display.
    var source = target.Part;
    // An empty list pins to a null pointer, which is passed with length 0.
    var excluding = excluded.ToArray();
    var denied = 0;
    byte* message = null;
    nint handle;
    fixed (uint* excludeBuffer = excluding) {
      handle = Native.ScreenRecordStart(
        target.IsDisplay ? 0 : 1,
        (uint)picked.Handle,
        source?.X ?? 0,
        source?.Y ?? 0,
        source?.Width ?? 0,
        source?.Height ?? 0,
        size.Width,
        size.Height,
        choice.FramesPerSecond,
        (int)bitrate,
        choice.Microphone ? 1 : 0,
        choice.Microphone ? choice.MicrophoneId : null,
        choice.SystemSound ? 1 : 0,
        Path,
        excludeBuffer,
        excluding.Length,
        MacScreenCapture.Events.Callback,
        _events,
        &denied,
        &message);
    }
    if (handle == 0) {
      MacScreenCapture.Events.Remove(_events);
      var what = Native.TakeString(message) ?? "Could not start the screen recording.";
      // 2: the microphone was denied.
      return Result<bool>.Fail(denied == 2 ? "macOS does not allow GenieTake to use the microphone." : what);
    }
    _handle = handle;
    // The clock runs only once the native writer exists, and Finishing stops it.
    _clock.Start();
    // Checked every second, starting one second in.
    _diskTimer = new Timer(_ => CheckDiskSpace(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    return Result<bool>.Success(true);
  }

  /// <summary>
  /// Library events: the recording stopped by itself, a sound source's
  /// stream stopped (the recording carries on with silence for it), or the
  /// microphone's level.
  /// </summary>
  private void OnEvent(int kind, float value, string? message) {
    switch (kind) {
      case 0:
        // Not inside the callback: Report finishes the file, which waits on
        // the native side.
        Volatile.Write(ref _stopped, 1);
        _ = Task.Run(() => Report(message ?? "The recording stopped."));
        break;
      case 1:
        AudioLost?.Invoke(message ?? "A sound source stopped; the recording carries on with silence for it.");
        break;
      case 2:
        MicrophoneLevel?.Invoke(value);
        break;
    }
  }

  /// <summary>
  /// Checks the volume this recording is on and stops the recording when it
  /// runs low.
  /// </summary>
  private void CheckDiskSpace() {
    if (MacScreenCapture.FreeBytes(_folder) is { } free && RecordingDiskSpace.IsRunningLow(free)) {
      // Never on a timer thread: finishing writes a file, and the report
      // below runs GenieTake's own callback.
      _ = Task.Run(() => Report(RecordingDiskSpace.RunningLow(free, _folder)));
    }
  }

  private void Report(string reason) {
    // The disk space check and the native side can both end a recording;
    // only the first one says anything.
    if (Interlocked.Exchange(ref _reported, 1) != 0) {
      return;
    }
    try {
      _log($"Screen recording stopped by itself: {reason}");
      // This blocks until the shared finish is done, which is why Report only ever runs on a pool
      // thread.
      var finished = Finishing().Result;
      // Finish writes _seconds before its task completes, so the value read here is the saved
      // length.
      StoppedByItself?.Invoke(finished, finished.Ok ? $"{reason} Saved {_seconds:F1} s to {Path}." : $"{reason} {finished.Error}");
    } catch (Exception ex) {
      _log($"Stopping the screen recording failed: {ex}");
    }
  }

  public Result<string> Stop() {
    var finishing = Finishing();
    // Half a second for the file to be finished; slower than that, the
    // caller goes on with the path and the file is finished in the
    // background.
    return finishing.Wait(TimeSpan.FromMilliseconds(500)) ? finishing.Result : Result<string>.Success(Path);
  }

  /// <summary>
  /// Waits for every recording this process started to finish writing.
  /// </summary>
  public static void WaitForFinishing(TimeSpan time) {
    try {
      // A timeout returns false and is ignored, so a quit waits at most this long.
      Task.WaitAll([.. Finishes], time);
    } catch (AggregateException) {
      // A finish reports its own failure; Stop gets the same result.
    }
  }

  /// <summary>
  /// Stops the writer and drains it - once; Stop(), a stop by itself and the
  /// quit can all ask at once.
  /// </summary>
  private Task<Result<string>> Finishing() {
    // The lock makes Stop, a stop by itself and the quit all share one Finish.
    lock (_sync) {
      if (_finishing is not null) {
        return _finishing;
      }
      Volatile.Write(ref _stopped, 1);
      // No further disk check starts. A check already under way reaches Finishing and gets this
      // same task.
      _diskTimer?.Dispose();
      _clock.Stop();
      _finishing = Task.Run(Finish);
      Finishes.Add(_finishing);
      return _finishing;
    }
  }

  private unsafe Result<string> Finish() {
    double seconds = 0;
    byte* message = null;
    var saved = Native.ScreenRecordStop(_handle, &seconds, &message) == 1;
    // Removed only after the writer has stopped, so events sent while it drains still arrive.
    MacScreenCapture.Events.Remove(_events);
    _seconds = seconds;
    var result = saved ? Result<string>.Success(Path) : Result<string>.Fail(Native.TakeString(message) ?? "The recording could not be saved.");
    _log(saved ? $"Screen recording saved: {seconds:F1} s to {Path}." : $"Screen recording not saved: {result.Error}");
    return result;
  }
}
