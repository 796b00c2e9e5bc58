using System.Diagnostics;
using System.Numerics;
using GenieTake.Core;
using GenieTake.Core.Persona;
using GenieTake.Core.Pets;

namespace GenieTake.Engine;

/// <summary>The overlays drawn over the output, the pets among them, and the face the pets follow.</summary>
public sealed partial class GenieTakeEngine
{
    /// <summary>Guards the layers. The tick holds it while it draws.</summary>
    private readonly Lock _overlayGate = new();
    private readonly List<Layer> _layers = [];
    private readonly long _epoch = Stopwatch.GetTimestamp();

    // ---- the face sensor ----
    private readonly Thread _faceThread;
    private readonly AutoResetEvent _faceSignal = new(false);
    private readonly byte[] _faceFrame = new byte[FrameBytes];
    private volatile bool _faceWanted;
    private volatile bool _faceBusy;
    private long _faceFrameSequence = -1;
    private volatile FaceSample? _face;
    private volatile string _faceFolder;
    private volatile string? _faceProblem;
    private IFaceSensor? _sensor;
    private string? _sensorFolder;

    /// <summary>Raised when the engine has moved pets to follow a face.</summary>
    public event Action? PetsFollowed;

    /// <summary>The overlays, bottom first.</summary>
    public IReadOnlyList<Overlay> Overlays
    {
        get { using (_overlayGate.EnterScope()) return [.. _layers.Select(l => l.Overlay)]; }
    }

    /// <summary>Ticks of 100 ns since the engine began: the clock animations and pets run on.</summary>
    private long Now => Stopwatch.GetElapsedTime(_epoch).Ticks;

    /// <summary>What the text takes, drawn as a text overlay draws it.</summary>
    public static Result<(int Width, int Height)> MeasureText(string text, string fontFamily, float fontSize)
    {
        try
        {
            return OverlayImageFile.MeasureText(text, fontFamily, fontSize);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return Result<(int, int)>.Fail($"The text could not be measured: {e.Message}");
        }
    }

    public Result<Overlay> AddTextOverlay(string text, int x, int y, float fontSize)
    {
        var overlay = Overlay.CreateText(NewOverlayId(), text, x, y, 1, 1, fontSize);
        var measured = MeasureText(text, overlay.FontFamily, fontSize);
        if (!measured.Ok) return Result<Overlay>.Fail(measured.Error);
        overlay = overlay with
        {
            Width = Math.Min(measured.Value.Width, Overlay.MaxSize),
            Height = Math.Min(measured.Value.Height, Overlay.MaxSize),
        };
        return Add(overlay);
    }

    /// <summary>A picture, or a pet by its manifest, as an overlay of the given place and size.</summary>
    public Result<Overlay> AddImageOverlay(string path, int x, int y, int width, int height) =>
        Add(Overlay.CreateImage(NewOverlayId(), path, x, y, width, height, 1.0));

    /// <summary>Points a picture overlay at another file, drawn at that picture's own size (a drawing's
    /// new render is pixel for pixel).</summary>
    public Result<Overlay> SetOverlayImage(string id, string path)
    {
        if (Find(id) is not { } layer) return Result<Overlay>.Fail($"No overlay \"{id}\".");
        if (layer.Overlay.Kind != OverlayKind.Image || PetManifest.IsPet(layer.Overlay.ImagePath ?? ""))
        {
            return Result<Overlay>.Fail("Only a picture overlay can show another picture.");
        }
        using var codec = File.Exists(path) ? SkiaSharp.SKCodec.Create(path) : null;
        if (codec is null) return Result<Overlay>.Fail($"\"{Path.GetFileName(path)}\" could not be opened as an image.");
        var size = codec.Info.Size;
        return UpdateOverlay(id, o => o with
        {
            ImagePath = path,
            Width = Math.Min(size.Width, Overlay.MaxSize),
            Height = Math.Min(size.Height, Overlay.MaxSize),
        });
    }

    /// <summary>Changes an overlay; what it draws is made again only where the change needs it.</summary>
    /// <param name="persist">False leaves the saved settings as they were, for a drag's many steps.</param>
    public Result<Overlay> UpdateOverlay(string id, Func<Overlay, Overlay> change, bool persist = true)
    {
        if (Find(id) is not { } layer) return Result<Overlay>.Fail($"No overlay \"{id}\".");
        var before = layer.Overlay;
        var after = change(before);
        if (after.Id != before.Id || after.Kind != before.Kind)
        {
            return Result<Overlay>.Fail("An overlay's id and kind cannot change.");
        }
        if (after.Validate() is { Ok: false } invalid) return Result<Overlay>.Fail(invalid.Error);

        var built = Rebuild(layer, before, after);
        if (!built.Ok) return Result<Overlay>.Fail(built.Error);
        using (_overlayGate.EnterScope())
        {
            if (!_layers.Contains(layer)) return Result<Overlay>.Fail($"No overlay \"{id}\".");
            built.Value.Apply(layer, after);
        }
        if (persist && SaveSettings() is { Ok: false } unsaved) return Result<Overlay>.Fail(unsaved.Error);
        return Result<Overlay>.Success(after);
    }

    public Result RemoveOverlay(string id)
    {
        using (_overlayGate.EnterScope())
        {
            var index = _layers.FindIndex(l => l.Overlay.Id == id);
            if (index < 0) return Result.Fail($"No overlay \"{id}\".");
            _layers.RemoveAt(index);
        }
        return SaveSettings();
    }

    /// <summary>Writes the selected Clip and the overlays to the settings file.</summary>
    public Result SaveSettings()
    {
        List<Overlay> overlays;
        using (_overlayGate.EnterScope()) overlays = [.. _layers.Select(l => l.Overlay)];
        return new GenieTakeSettings(SelectedClip?.Id, overlays).Save(_options.DataFolder);
    }

    // ---- pets ----

    /// <summary>The names <see cref="CommandPet"/> takes for this pet: its actions, then its loops.</summary>
    public IReadOnlyList<string> PetActions(string id) =>
        Find(id)?.Pet is { } pet ? [.. pet.Actions, .. pet.Loops] : [];

    public Result CommandPet(string id, string action)
    {
        if (Find(id) is not { } layer || layer.Pet is not { } pet) return Result.Fail($"No pet \"{id}\".");
        using (_overlayGate.EnterScope())
        {
            // A climbing pet hears a jump or a ball as a request on its way.
            if (layer.Overlay.Climbs) layer.Climb.Request(action);
            return pet.Command(action, Now);
        }
    }

    public IReadOnlyDictionary<FaceCue, string> PetReactions(string id) =>
        Find(id) is { Pet: not null, Image: { } image } ? image.Reactions : new Dictionary<FaceCue, string>();

    /// <summary>The face the sensor saw last, in frame pixels; null when it saw none.</summary>
    public FaceBox? Face => _face?.Box;

    /// <summary>Whether something besides the pets (the Bubble following the face) wants the face sensed.</summary>
    public bool FaceWatched { get; set; }

    /// <summary>What is missing for pets to sense a face; null when the face models are there to load.</summary>
    public string? FaceSensingUnavailable => OnnxFaceSensor.Missing(_faceFolder) ?? _faceProblem;

    public string? PetClimbUnavailable(string id) =>
        Find(id) is not { Pet: { } pet, Image: { } image }
            ? "Only a pet can climb."
            : PetClimb.Missing(pet.Loops, pet.Actions, image.Feet is not null);

    /// <summary>A held pet stays where it is put, whatever its face says, until it is let go.</summary>
    public void HoldPet(string id, bool held)
    {
        if (Find(id) is not { } layer) return;
        using (_overlayGate.EnterScope())
        {
            layer.Held = held;
            if (held) return;
            layer.Follow.Reanchor();
            layer.Climb.Release();
        }
    }

    /// <summary>Where the face models are, and the ONNX Runtime to load them with when the platform needs one.</summary>
    public void UseFaceModels(string face, string? runtime)
    {
        if (runtime is not null) OnnxRuntimeFiles.LoadBeside(runtime);
        _faceFolder = face;
        _faceProblem = null;
    }

    // ---- layers ----

    private static string NewOverlayId() => Guid.NewGuid().ToString("N")[..12];

    private Layer? Find(string id)
    {
        using (_overlayGate.EnterScope()) return _layers.Find(l => l.Overlay.Id == id);
    }

    private Result<Overlay> Add(Overlay overlay)
    {
        if (overlay.Validate() is { Ok: false } invalid) return Result<Overlay>.Fail(invalid.Error);
        var layer = new Layer(overlay);
        var built = Rebuild(layer, null, overlay);
        if (!built.Ok) return Result<Overlay>.Fail(built.Error);
        built.Value.Apply(layer, overlay);
        using (_overlayGate.EnterScope()) _layers.Add(layer);
        var saved = SaveSettings();
        return saved.Ok ? Result<Overlay>.Success(overlay) : Result<Overlay>.Fail(saved.Error);
    }

    /// <summary>The saved overlays, each drawn again; one that cannot be is kept, undrawn, so it can be removed.</summary>
    private void LoadOverlays(IReadOnlyList<Overlay> overlays)
    {
        foreach (var overlay in overlays)
        {
            var layer = new Layer(overlay);
            var built = Rebuild(layer, null, overlay);
            if (built.Ok) built.Value.Apply(layer, overlay);
            else _log($"Overlay {overlay.Id} is not shown: {built.Error}");
            _layers.Add(layer);
        }
    }

    /// <summary>
    /// What <paramref name="after"/> draws. A move alone shifts what is drawn already; a new place
    /// or opacity places the kept pixels again; a new picture, size or text makes them afresh.
    /// </summary>
    private static Result<Drawn> Rebuild(Layer layer, Overlay? before, Overlay after)
    {
        var image = layer.Image;
        var samePixels = before is not null && image is not null
            && before.Width == after.Width && before.Height == after.Height
            && before.ImagePath == after.ImagePath && before.Text == after.Text
            && before.FontFamily == after.FontFamily && before.FontSize == after.FontSize && before.Color == after.Color;
        if (samePixels && before!.Opacity == after.Opacity && layer.Frames is { } frames
            && frames.MovedBy(after.X - before.X, after.Y - before.Y) is { } moved)
        {
            return Result<Drawn>.Success(new Drawn(image!, moved));
        }
        if (!samePixels)
        {
            if (after.Kind == OverlayKind.Text)
            {
                image = new OverlayImage([OverlayImageFile.RenderText(after)], [0]);
            }
            else
            {
                var loaded = OverlayImageFile.Load(after.ImagePath!, after.Width, after.Height);
                if (!loaded.Ok) return Result<Drawn>.Fail(loaded.Error);
                image = loaded.Value;
            }
        }
        var pet = after.ImagePath is { } path && PetManifest.IsPet(path);
        return Result<Drawn>.Success(new Drawn(image!, Place(image!, after, pet ? layer.PetState : null)));
    }

    /// <summary>The image's planes at the overlay's place; null when nothing of it shows.</summary>
    private static IOverlayFrames? Place(OverlayImage image, Overlay overlay, PetState? pet)
    {
        OverlayAnimation? Animation(OverlayImage clip)
        {
            var planes = new OverlayPlanes[clip.Frames.Length];
            for (var i = 0; i < planes.Length; i++)
            {
                var frame = clip.Frames[i];
                if (OverlayPlanes.Create(frame.Pixels, frame.Stride, frame.Width, frame.Height, overlay.X, overlay.Y,
                        overlay.Opacity) is not { } placed)
                {
                    return null;
                }
                planes[i] = placed;
            }
            return new OverlayAnimation(planes, clip.DelaysMs);
        }

        if (Animation(image) is not { } idle) return null;
        if (pet is null) return idle;
        List<PetLoop> loops = [new PetLoop(image.IdleName, idle, image.IdleExitsMs)];
        foreach (var loop in image.Loops)
        {
            if (Animation(loop.Clip) is not { } clip) return null;
            loops.Add(new PetLoop(loop.Name, clip, loop.ExitsMs, loop.Pose));
        }
        List<PetAction> actions = [];
        foreach (var action in image.Actions)
        {
            if (Animation(action.Clip) is not { } clip) return null;
            actions.Add(new PetAction(action.Name, clip, action.From, action.To, action.Interrupts));
        }
        return new PetAnimation(loops, actions, pet);
    }

    /// <summary>The tick's part: steps the pets along the face, then blends every visible overlay onto
    /// <paramref name="frame"/>, bottom first. Returns how many were drawn.</summary>
    private int DrawOverlays(Span<byte> frame)
    {
        var now = Now;
        var face = _face;
        var visible = 0;
        var moved = false;
        var wanted = false;
        using (_overlayGate.EnterScope())
        {
            foreach (var layer in _layers)
            {
                var overlay = layer.Overlay;
                if (!overlay.Visible) continue;
                if (layer.Pet is { } pet)
                {
                    wanted |= overlay.FollowsFace || overlay.ReactsToFace || overlay.Climbs;
                    moved |= StepPet(layer, pet, now, face);
                }
                if (layer.Frames is not { } frames) continue;
                frames.FrameAt(now).BlendOnto(frame);
                visible++;
            }
        }
        _faceWanted = wanted || FaceWatched;
        if (moved) PetsFollowed?.Invoke();
        return visible;
    }

    /// <summary>One step of a pet that follows, reacts to or climbs on the face; true when it moved.</summary>
    private bool StepPet(Layer layer, PetAnimation pet, long now, FaceSample? face)
    {
        var dtMs = layer.LastStep is { } last ? (now - last) / (double)TimeSpan.TicksPerMillisecond : 0;
        layer.LastStep = now;
        var fresh = face is not null && face.Sequence != layer.FaceSeen;
        if (fresh) layer.FaceSeen = face!.Sequence;
        if (layer.Held) return false;

        var overlay = layer.Overlay;
        if (overlay.ReactsToFace && fresh)
        {
            var metrics = face!.Landmarks is { } landmarks ? FaceReactions.TryMeasure(landmarks) : null;
            foreach (var cue in layer.Reactions.Sample(face.TimeMs, metrics))
            {
                // A busy pet lets the cue pass.
                if (layer.Image?.Reactions.GetValueOrDefault(cue) is { } action) pet.Command(action, now);
            }
        }

        var rect = new PixelRect(overlay.X, overlay.Y, overlay.Width, overlay.Height);
        (int X, int Y)? to = null;
        if (overlay.Climbs && layer.Image?.Feet is { } feet && PetClimb.Missing(pet.Loops, pet.Actions, true) is null)
        {
            var shaken = fresh && layer.Shake.Sample(face!.TimeMs, face.Five is { } five ? HeadShake.Yaw(five) : null);
            to = layer.Climb.Step(now, face?.Box, shaken, rect, feet, pet);
        }
        else if (overlay.FollowsFace)
        {
            to = layer.Follow.Step(rect, face?.Box, dtMs);
        }
        if (to is not { } place || (place.X == overlay.X && place.Y == overlay.Y)) return false;

        var after = overlay with { X = place.X, Y = place.Y };
        var frames = layer.Frames?.MovedBy(place.X - overlay.X, place.Y - overlay.Y)
            ?? (layer.Image is { } image ? Place(image, after, layer.PetState) : null);
        new Drawn(layer.Image!, frames).Apply(layer, after);
        return true;
    }

    private void DisposeOverlays()
    {
        using (_overlayGate.EnterScope()) _layers.Clear();
        _sensor?.Dispose();
        _sensor = null;
        _faceSignal.Dispose();
    }

    // ---- the face sensor's thread ----

    /// <summary>The tick's part: a live frame for the face sensor, when a pet or the Bubble wants a face and the sensor is free.</summary>
    private void OfferFaceFrame(ReadOnlySpan<byte> live, long sequence)
    {
        if (!_faceWanted || _faceBusy || sequence == _faceFrameSequence) return;
        live.CopyTo(_faceFrame);
        _faceFrameSequence = sequence;
        _faceBusy = true;
        _faceSignal.Set();
    }

    private void FaceLoop()
    {
        var landmarks = new Vector2[CropGeometry.LandmarkPointCount];
        var five = new Vector2[PersonaTensor.FivePointCount];
        long sequence = 0;
        while (!_stop.IsCancellationRequested)
        {
            _faceSignal.WaitOne();
            if (_stop.IsCancellationRequested) break;
            if (!_faceBusy) continue;
            try
            {
                if (Sensor() is not { } sensor) continue;
                var box = sensor.Detect(_faceFrame);
                var hasLandmarks = box is not null && sensor.Landmarks(_faceFrame, landmarks);
                var hasFive = box is not null && sensor.FivePoints(five);
                _face = new FaceSample(++sequence, Stopwatch.GetElapsedTime(_epoch).TotalMilliseconds, box,
                    hasLandmarks ? [.. landmarks] : null, hasFive ? [.. five] : null);
            }
            catch (Exception e)
            {
                // A sensor that fails on a frame is dropped; the next offer loads it again.
                _faceProblem = $"Face sensing stopped: {e.Message}";
                _log(_faceProblem);
                _sensor?.Dispose();
                _sensor = null;
                _sensorFolder = null;
            }
            finally
            {
                _faceBusy = false;
            }
        }
    }

    /// <summary>The sensor over the current face models, loaded once per folder; null while they cannot be.</summary>
    private IFaceSensor? Sensor()
    {
        var folder = _faceFolder;
        if (folder == _sensorFolder) return _sensor;
        _sensor?.Dispose();
        _sensor = null;
        _sensorFolder = folder;
        if (OnnxFaceSensor.Missing(folder) is not null) return null;
        try
        {
            _sensor = OnnxFaceSensor.Load(folder);
            _faceProblem = null;
            _log($"Face sensing runs with the models in {folder}.");
        }
        catch (Exception e)
        {
            _faceProblem = $"Face sensing is unavailable: {e.Message}";
            _log(_faceProblem);
        }
        return _sensor;
    }

    /// <summary>What the face sensor saw on one live frame.</summary>
    private sealed record FaceSample(long Sequence, double TimeMs, FaceBox? Box, Vector2[]? Landmarks, Vector2[]? Five);

    /// <summary>An overlay's pixels and their planes, ready to be put on its layer.</summary>
    private readonly record struct Drawn(OverlayImage Image, IOverlayFrames? Frames)
    {
        public void Apply(Layer layer, Overlay overlay)
        {
            layer.Overlay = overlay;
            layer.Image = Image;
            layer.Frames = Frames;
        }
    }

    /// <summary>One overlay on the output, with a pet's state and its ways of following a face.</summary>
    private sealed class Layer(Overlay overlay)
    {
        public Overlay Overlay { get; set; } = overlay;
        public OverlayImage? Image { get; set; }
        public IOverlayFrames? Frames { get; set; }
        public PetAnimation? Pet => Frames as PetAnimation;

        /// <summary>The pet's schedule, kept across every rebuild of its planes.</summary>
        public PetState PetState { get; } = new();
        public FaceFollow Follow { get; } = new();
        public FaceReactions Reactions { get; } = new();
        public PetClimb Climb { get; } = new();
        public HeadShake Shake { get; } = new();
        public bool Held { get; set; }
        public long? LastStep { get; set; }
        public long FaceSeen { get; set; }
    }
}
