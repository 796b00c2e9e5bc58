using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Engine;

/// <summary>The Clip Library, the selected Clip as the stand-in, and recording new Clips from the live source.</summary>
public sealed partial class GenieTakeEngine
{
    /// <summary>The frames a Clip's end is blended into its start over, at every wrap.</summary>
    private const int Crossfade = 15;

    /// <summary>The file type recordings are written as.</summary>
    private const string RecordingExtension = ".mp4";

    /// <summary>Guards the library, which is single-threaded by contract, and the selection.</summary>
    private readonly Lock _clipsGate = new();
    private readonly ClipLibrary _library;
    private ClipInfo? _selected;
    private Recording? _recording;

    public IReadOnlyList<ClipInfo> Clips
    {
        get { using (_clipsGate.EnterScope()) return [.. _library.Clips]; }
    }

    public ClipInfo? SelectedClip => Volatile.Read(ref _selected);

    /// <summary>The selected Clip's first frame, 1920×1080 NV12; null with no Clip ready.</summary>
    public ReadOnlyMemory<byte>? SelectedClipFirstFrame
    {
        get { using (_gate.EnterScope()) return _player?.FirstFrame; }
    }

    public bool IsRecording => Volatile.Read(ref _recording) is not null;

    /// <summary>Makes the Clip the stand-in: it is opened, and on air it takes over from its first frame.</summary>
    public Result<ClipInfo> SelectClip(string id)
    {
        using (_clipsGate.EnterScope())
        {
            if (_library.Find(id) is not { } clip) return Result<ClipInfo>.Fail($"No Clip \"{id}\".");
            var opened = OpenPlayer(clip);
            if (!opened.Ok) return Result<ClipInfo>.Fail(opened.Error);
            ClipPlayer? previous;
            using (_gate.EnterScope())
            {
                previous = _player;
                _player = opened.Value;
                _clipPosition = 0;
                _reportedClipError = null;
            }
            previous?.Dispose();
            Volatile.Write(ref _selected, clip);
            var saved = SaveSettings();
            return saved.Ok ? Result<ClipInfo>.Success(clip) : Result<ClipInfo>.Fail(saved.Error);
        }
    }

    public Result RenameClip(string id, string newName)
    {
        using (_clipsGate.EnterScope())
        {
            var renamed = _library.Rename(id, newName);
            // The selection follows its Clip's new name.
            if (renamed.Ok && _selected is { } selected && _library.Find(selected.Id) is { } now)
            {
                Volatile.Write(ref _selected, now);
            }
            return renamed;
        }
    }

    /// <summary>Deletes the Clip and its file; refused for the Clip on air.</summary>
    public Result DeleteClip(string id)
    {
        using (_clipsGate.EnterScope())
        {
            if (_library.Find(id) is not { } clip) return Result.Fail($"No Clip \"{id}\".");
            var selected = _selected?.Id == clip.Id;
            if (selected)
            {
                ClipPlayer? player;
                using (_gate.EnterScope())
                {
                    if (_switch.State != SwitchState.Live)
                    {
                        return Result.Fail($"\"{clip.Name}\" is on air; go back to live before deleting it.");
                    }
                    player = _player;
                    _player = null;
                }
                // The player holds the file open; it goes before the file does.
                player?.Dispose();
                Volatile.Write(ref _selected, null);
            }
            var removed = _library.Remove(clip.Id);
            if (!removed.Ok) return removed;
            return selected ? SaveSettings() : Result.Success;
        }
    }

    /// <summary>Copies a video into the Clip Library as a new Clip, named after its file.</summary>
    public Result<ClipInfo> ImportClip(string path)
    {
        var name = Path.GetFileName(path);
        if (!File.Exists(path)) return Result<ClipInfo>.Fail($"\"{name}\" was not found.");
        var counted = ClipDecoder.CountFrames(path);
        if (!counted.Ok) return Result<ClipInfo>.Fail(counted.Error);
        if (ClipLibrary.CheckLength(counted.Value) is { Ok: false } tooShort) return Result<ClipInfo>.Fail(tooShort.Error);
        using (_clipsGate.EnterScope())
        {
            var fileName = _library.NewFileName(Path.GetExtension(path));
            var target = Path.Combine(_library.Folder, fileName);
            try
            {
                Directory.CreateDirectory(_library.Folder);
                File.Copy(path, target);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Result<ClipInfo>.Fail($"\"{name}\" could not be copied into the Clip Library: {e.Message}");
            }
            var added = _library.Add(Path.GetFileNameWithoutExtension(path), fileName, counted.Value, DateTimeOffset.Now);
            if (!added.Ok) TryDelete(target);
            return added;
        }
    }

    /// <summary>Starts recording the live picture, as it is shown, into a new Clip.</summary>
    public Result StartRecording()
    {
        using (_clipsGate.EnterScope())
        {
            if (_recording is not null) return Result.Fail("A Clip is already being recorded.");
            if (_liveStatus != LiveSourceStatus.Running)
            {
                return Result.Fail("There is no live picture to record" + (LiveSourceError is { } why ? $": {why}" : "."));
            }
            var fileName = _library.NewFileName(RecordingExtension);
            var path = Path.Combine(_library.Folder, fileName);
            try
            {
                Directory.CreateDirectory(_library.Folder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Result.Fail($"Recording cannot start: {e.Message}");
            }
            var opened = ClipEncoder.Open(path);
            if (!opened.Ok) return opened;
            Volatile.Write(ref _recording, new Recording(opened.Value, path, fileName, DateTimeOffset.Now));
            _log($"Recording a Clip into {fileName}.");
            return Result.Success;
        }
    }

    /// <summary>Finishes the recording and adds it to the Library; a recording shorter than a Clip may be is dropped.</summary>
    public Result<(ClipInfo Clip, RecordingSummary Summary)> StopRecording()
    {
        using (_clipsGate.EnterScope())
        {
            if (Interlocked.Exchange(ref _recording, null) is not { } recording)
            {
                return Result<(ClipInfo, RecordingSummary)>.Fail("No Clip is being recorded.");
            }
            var finished = recording.Finish();
            if (!finished.Ok)
            {
                TryDelete(recording.Path);
                return Result<(ClipInfo, RecordingSummary)>.Fail(finished.Error);
            }
            var summary = finished.Value;
            if (ClipLibrary.CheckLength(summary.Frames) is { Ok: false } tooShort)
            {
                TryDelete(recording.Path);
                return Result<(ClipInfo, RecordingSummary)>.Fail(tooShort.Error);
            }
            var added = _library.Add($"Clip {recording.Started.LocalDateTime:yyyy-MM-dd HH.mm.ss}", recording.FileName,
                summary.Frames, recording.Started);
            if (!added.Ok)
            {
                TryDelete(recording.Path);
                return Result<(ClipInfo, RecordingSummary)>.Fail(added.Error);
            }
            _log($"Recorded the Clip \"{added.Value.Name}\": {summary.Frames} frames, {summary.RepeatedFrames} repeated.");
            return Result<(ClipInfo, RecordingSummary)>.Success((added.Value, summary));
        }
    }

    /// <summary>The tick's part: the live frame goes into the recording, if one runs.</summary>
    private void Record(ReadOnlySpan<byte> live, long sequence, long frame)
    {
        if (Volatile.Read(ref _recording) is not { } recording) return;
        if (recording.Append(live, sequence, frame) is { Ok: false } failed)
        {
            // A recording that cannot go on is dropped, and the person told.
            if (Interlocked.CompareExchange(ref _recording, null, recording) == recording)
            {
                recording.Cancel();
                TryDelete(recording.Path);
                _log(failed.Error);
                Error?.Invoke(new EngineMessage(EngineMessageKind.Error, failed.Error));
            }
        }
    }

    private void StopRecordingOnDispose()
    {
        if (Interlocked.Exchange(ref _recording, null) is { } recording)
        {
            recording.Cancel();
            TryDelete(recording.Path);
        }
    }

    /// <summary>A player for the Clip, counting its frames first when the Library does not know them.</summary>
    private Result<ClipPlayer> OpenPlayer(ClipInfo clip)
    {
        var path = _library.PathOf(clip);
        int frames;
        if (clip.FrameCount is int known)
        {
            frames = known;
        }
        else
        {
            var counted = ClipDecoder.CountFrames(path);
            if (!counted.Ok) return Result<ClipPlayer>.Fail(counted.Error);
            frames = counted.Value;
        }
        return ClipPlayer.Open(path, frames, Crossfade);
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"Could not delete {path}: {e.Message}");
        }
    }

    /// <summary>One Clip being recorded. Frames are numbered on the output's clock from the first one, so
    /// a tick without a new live frame repeats the last one and the Clip keeps real time.</summary>
    private sealed class Recording(ClipEncoder encoder, string path, string fileName, DateTimeOffset started)
    {
        private readonly Lock _gate = new();
        private long _index = -1;
        private long _first = -1;
        private long _lastSequence = -1;
        private int _repeated;
        private bool _done;

        public string Path { get; } = path;
        public string FileName { get; } = fileName;
        public DateTimeOffset Started { get; } = started;

        public Result Append(ReadOnlySpan<byte> frame, long sequence, long number)
        {
            using (_gate.EnterScope())
            {
                if (_done) return Result.Success;
                if (_first < 0) _first = number;
                _index = number - _first;
                if (sequence == _lastSequence) _repeated++;
                _lastSequence = sequence;
                return encoder.Append(frame, _index);
            }
        }

        public Result<RecordingSummary> Finish()
        {
            using (_gate.EnterScope())
            {
                _done = true;
                var frames = (int)(_index + 1);
                var finished = frames == 0 ? Result.Fail("No frames were recorded.") : encoder.Finish();
                if (frames == 0) encoder.Dispose();
                return finished.Ok
                    ? Result<RecordingSummary>.Success(new RecordingSummary(frames, _repeated,
                        TimeSpan.FromSeconds(frames / (double)ClipEncoder.FramesPerSecond)))
                    : Result<RecordingSummary>.Fail(finished.Error);
            }
        }

        public void Cancel()
        {
            using (_gate.EnterScope())
            {
                _done = true;
                encoder.Dispose();
            }
        }
    }
}
