using System.IO;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Persona;
using GenieTake.Core.Pets;
using GenieTake.Engine;
using GenieTake.Engine.Background;
using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>The macOS engine: a <see cref="GenieTakeEngine"/> fed by the Mac's camera, with the Camera
/// Extension as its virtual camera.</summary>
internal sealed class MacEngine : IGenieTakeEngine, IOutputFeedPreview
{
    /// <summary>What the UI says when the user tries to choose Persona, the one source that cannot run on
    /// the Mac.</summary>
    public const string PersonaUnavailable = "Persona is not available on the Mac: it needs an NVIDIA graphics card with its driver installed.";
    private readonly GenieTakeEngine _engine;
    private readonly BackgroundEffect _background;
    private readonly Func<string> _aiModels;
    private readonly string _dataFolder;
    private readonly Action<string> _log;
    private readonly bool _testPattern;
    private string _cameraName;

    private MacEngine(GenieTakeEngine engine, BackgroundEffect background, Func<string> aiModels,
        string dataFolder, Action<string> log, bool testPattern, string cameraName)
    {
        _engine = engine;
        _background = background;
        _aiModels = aiModels;
        _dataFolder = dataFolder;
        _log = log;
        _testPattern = testPattern;
        _cameraName = cameraName;
    }

    /// <summary>
    /// Opens the camera and brings the engine up with background removal on the ONNX Runtime. The virtual
    /// camera is not the engine's: the Camera Extension delivers the feed.</summary>
    public static async Task<MacEngine> StartAsync(Action<string> log, string dataFolder,
        Func<string> aiModels, Func<string> faceModels, bool testPattern = false)
    {
        Pipeline.Attach();

        // The ONNX sessions - the segmenter and, once chosen, the face detectors - log through these.
        OnnxSessions.Log = log;
        OnnxSessions.DataFolder = dataFolder;

        // The segmenter is loaded through a callback that asks aiModels again each time it runs,
        // so the models folder is read when loading happens rather than fixed here.
        BackgroundEffect background = new(() => OnnxSegmenter.Load(aiModels()), log);

        // What the person chose last time - the background, its image and how much the blur hides - is
        // back before the engine starts.
        Result<AppPreferences?> preferences = AppPreferences.TryLoad(dataFolder);
        if (preferences.Value is not null)
        {
            // A saved strength outside 0-100 is pulled back in: 150 becomes 100 and -5 becomes 0.
            background.BlurStrength = Math.Clamp(preferences.Value.BlurStrength, 0, 100);
            // The last argument tells the restore whether the segmenter's models are missing; any
            // note it returns goes to the log.
            if (await BackgroundChoice.RestoreAtStartAsync(background, preferences.Value.Background,
                    preferences.Value.BackgroundImage, OnnxSegmenter.Missing(aiModels()) != null) is { } mark)
                log(mark);
        }

        // A test pattern ignores the saved source. With no preferences or no saved source, the
        // placeholder "(default camera)" is used, and Camera turns it into null.
        string cameraName = testPattern ? MacTestPatternSource.PatternName : preferences.Value?.LiveSource ?? MacCameraLiveSource.DefaultName;

        // No virtual camera engine: the Camera Extension delivers the feed.
        EngineOptions options = new() { CreateVirtualCamera = false, DataFolder = dataFolder, FaceModelsFolder = faceModels() };

        // The engine's start runs on a pool thread, off the calling thread.
        EngineStartResult engine = await Task.Run(() => GenieTakeEngine.StartAsync(options,
            new BackgroundLiveSource(Camera(cameraName, testPattern, log), background), log));
        // On failure no MacEngine will own the background effect, so it is disposed here before
        // the error is thrown.
        if (!engine.Ok)
        {
            background.Dispose();
            throw new InvalidOperationException(engine.Error);
        }
        return new MacEngine(engine.Value, background, aiModels, dataFolder, log, testPattern, cameraName);
    }

    /// <summary>
    /// This placeholder must match the one StartAsync stores; it reaches the camera source as null,
    /// not as a name.
    /// </summary>
    private static ILiveSource Camera(string name, bool testPattern, Action<string> log) =>
        testPattern ? new MacTestPatternSource() : new MacCameraLiveSource(name == MacCameraLiveSource.DefaultName ? null : name, log);

    /// <summary>Lines written off the UI thread are taken across here into the log.</summary>
    public void DrainLog()
    {
        while (Pipeline.Log.TryDequeue(out string? line)) _log(line);
    }

    /// <summary>Stops the engine and then disposes the background effect. Logs rather than waiting on when
    /// the engine does not finish in 10 s.</summary>
    public void Stop()
    {
        // The background effect is disposed only after the engine has stopped, because the
        // engine's live source draws through it. The caller is blocked for up to 10 s.
        Task stop = _engine.DisposeAsync().AsTask();
        if (stop.Wait(TimeSpan.FromSeconds(10))) _background.Dispose();
        else
        {
            _log("Stopping the engine took over 10 s; quitting anyway.");
            // Dispose the segmenter once the stop really does return, rather than racing it.
            stop.ContinueWith(_ => _background.Dispose(), TaskScheduler.Default);
        }
    }

    /// <summary>Reopens the camera last chosen.</summary>
    public Task<Result> RestartLiveSourceAsync() => ChangeLiveSourceAsync(_cameraName);

    /// <summary>Copies the engine's finished output feed.</summary>
    public FrameReadStatus ReadOutputFeed(Span<byte> destination) => _engine.ReadOutputFeed(destination);

    /// <summary>Permits - or stops - the per-frame render of the live preview, so the pipeline does that
    /// render only while the app's window is on screen and showing the camera.</summary>
    public bool LivePreviewWanted
    {
        get => _engine.LivePreviewWanted;
        set => _engine.LivePreviewWanted = value;
    }

    /// <inheritdoc cref="IGenieTakeEngine.ReadLivePreview"/>
    public bool ReadLivePreview(Span<byte> destination) => _engine.ReadLivePreview(destination);

    public SwitchState State => _engine.State;
    public LiveSourceStatus LiveStatus => _engine.LiveStatus;
    public string LiveSourceError => _engine.LiveSourceError;
    public string LiveSourceName => _engine.LiveSourceName;
    public bool LiveSourceShared => _engine.LiveSourceShared;
    public event Action<SwitchState>? StateChanged
    {
        add => _engine.StateChanged += value;
        remove => _engine.StateChanged -= value;
    }
    public event Action<LiveSourceStatus>? LiveStatusChanged
    {
        add => _engine.LiveStatusChanged += value;
        remove => _engine.LiveStatusChanged -= value;
    }
    public event Action<EngineMessage>? Error
    {
        add => _engine.Error += value;
        remove => _engine.Error -= value;
    }
    public event Action? PetsFollowed
    {
        add => _engine.PetsFollowed += value;
        remove => _engine.PetsFollowed -= value;
    }

    public Result RequestStandIn() => _engine.RequestStandIn();

    public Result RequestLive() => _engine.RequestLive();

    public IReadOnlyList<ClipInfo> Clips => _engine.Clips;
    public ClipInfo? SelectedClip => _engine.SelectedClip;
    public ReadOnlyMemory<byte>? SelectedClipFirstFrame => _engine.SelectedClipFirstFrame;
    public bool IsRecording => _engine.IsRecording;

    public Result StartRecording() => _engine.StartRecording();

    public Result<ClipInfo> StopRecording()
    {
        Result<(ClipInfo Clip, RecordingSummary Summary)> stopped = _engine.StopRecording();
        // The recording summary is dropped; only the clip or the error goes back.
        return stopped.Ok ? Result<ClipInfo>.Success(stopped.Value.Clip) : Result<ClipInfo>.Fail(stopped.Error);
    }

    public Result<ClipInfo> ImportClip(string path) => _engine.ImportClip(path);

    public Result<ClipInfo> SelectClip(string id) => _engine.SelectClip(id);

    public Result RenameClip(string id, string newName) => _engine.RenameClip(id, newName);

    public Result DeleteClip(string id) => _engine.DeleteClip(id);

    public IReadOnlyList<Overlay> Overlays => _engine.Overlays;

    public Result<Overlay> AddTextOverlay(string text, int x, int y, float fontSize) =>
        _engine.AddTextOverlay(text, x, y, fontSize);

    public async Task<Result<Overlay>> AddImageOverlayAsync(string path, int x, int y)
    {
        // The image header is read on a pool thread; a missing file, or one SKCodec cannot read,
        // gives null.
        SKSizeI? size = await Task.Run(() =>
        {
            using SKCodec? codec = File.Exists(path) ? SKCodec.Create(path) : null;
            return codec?.Info.Size;
        });
        if (size is not { } real) return Result<Overlay>.Fail($"\"{Path.GetFileName(path)}\" could not be opened as an image.");
        (int width, int height) = FitQuarterFrame(real.Width, real.Height);
        return await Task.Run(() => _engine.AddImageOverlay(path, x, y, width, height));
    }

    public Result<Overlay> SetOverlayImage(string id, string path) => _engine.SetOverlayImage(id, path);

    /// <summary>A picture keeps its shape, in a frame no larger than a quarter of the output.</summary>
    private static (int Width, int Height) FitQuarterFrame(double width, double height)
    {
        // The frame is at most 960x540. For 1920x1080, fit is 0.5, giving 960x540; for 4000x1000,
        // fit is 0.24, giving 960x240; 300x200 keeps fit 1 and stays as it is. A side that rounds
        // down to 0, such as the 5 of 10000x5, becomes 1.
        double fit = Math.Min(1, Math.Min(960 / width, 540 / height));
        return ((int)(width * fit) is var w && w < 1 ? 1 : w, (int)(height * fit) is var h && h < 1 ? 1 : h);
    }

    /// <summary>Where the starter pets ship with the app.</summary>
    private static string ShippedPets => Path.Combine(AppContext.BaseDirectory, "pets");

    public IReadOnlyList<string> StarterPets => PetLibrary.Starters(ShippedPets);

    public async Task<Result<Overlay>> AddStarterPetAsync(string name, int x, int y, string? startersFolder = null)
    {
        // Pets are installed from the given folder, or the shipped one, into the data folder's
        // Pets before they can be shown.
        Result<string> installed = PetLibrary.Install(startersFolder ?? ShippedPets, name, Path.Combine(_dataFolder, "Pets"));
        if (!installed.Ok) return Result<Overlay>.Fail(installed.Error);

        // The pet's manifest gives its size, and that sizes its frame.
        Result<PetManifest> manifest = PetManifest.Load(installed.Value);
        if (!manifest.Ok) return Result<Overlay>.Fail(manifest.Error);
        (int width, int height) = FitQuarterFrame(manifest.Value.Width, manifest.Value.Height);
        // The pet is added as an image overlay by its installed path.
        return await Task.Run(() => _engine.AddImageOverlay(installed.Value, x, y, width, height));
    }

    public IReadOnlyList<string> PetActions(string id) => _engine.PetActions(id);
    public Result CommandPet(string id, string action) => _engine.CommandPet(id, action);
    public IReadOnlyDictionary<FaceCue, string> PetReactions(string id) => _engine.PetReactions(id);
    public string? FaceSensingUnavailable => _engine.FaceSensingUnavailable;
    public FaceBox? Face => _engine.Face;
    public bool FaceWatched { set => _engine.FaceWatched = value; }
    public string? PetClimbUnavailable(string id) => _engine.PetClimbUnavailable(id);
    public void HoldPet(string id, bool held) => _engine.HoldPet(id, held);

    public Result<Overlay> UpdateOverlay(string id, Func<Overlay, Overlay> change, bool persist = true) =>
        _engine.UpdateOverlay(id, change, persist);

    public Result SaveSettings() => _engine.SaveSettings();

    public Result RemoveOverlay(string id) => _engine.RemoveOverlay(id);

    public Result<(int Width, int Height)> MeasureText(string text, string fontFamily, float fontSize) =>
        GenieTakeEngine.MeasureText(text, fontFamily, fontSize);

    /// <summary>
    /// In test mode the pattern is the only source offered, whatever cameras are attached.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListLiveSourcesAsync() =>
        _testPattern
            ? [MacTestPatternSource.PatternName]
            : LiveSourceChooser.OrderForListing(await Task.Run(Native.CameraNames));

    public Task<Result> ChangeLiveSourceAsync(string name)
    {
        // The name is kept before the change finishes, so a restart reopens it even when this
        // change fails.
        _cameraName = name;
        // Each change wraps a new camera around the same background effect.
        return Task.Run(() => _engine.ChangeLiveSourceAsync(
            new BackgroundLiveSource(Camera(name, _testPattern, _log), _background)));
    }

    /// <summary>
    /// This always fails with PersonaUnavailable, and its arguments are not used.
    /// </summary>
    public Task<Result> ChangePersonaLiveSourceAsync(string name, IPersonaPhoto photo, Task<IPersonaPortrait> portrait) =>
        Task.FromResult<Result>(Result.Fail(PersonaUnavailable));

    /// <inheritdoc cref="IGenieTakeEngine.LiveSourceIsPersona"/>
    public bool LiveSourceIsPersona => false;

    /// <summary>
    /// This asks aiModels afresh on each read, so models added later are seen.
    /// </summary>
    public string? BackgroundUnavailable => OnnxSegmenter.Missing(_aiModels());

    public bool UsesAiAddOn => true;

    public void UseAiAddOns(string? runtime, string? face)
    {
        // The runtime is used only together with face models; a null face changes nothing.
        if (face is not null) _engine.UseFaceModels(face, runtime);
    }

    /// <summary>The background effect's current failure, if there is one.</summary>
    public string? BackgroundProblem => _background.Failure;

    public void SetBlurStrength(int percent) => _background.BlurStrength = percent;

    public void SetMirror(bool on) => _engine.Mirror = on;

    public Task<Result> SetBackgroundAsync(BackgroundMode mode, string? imagePath) =>
        BackgroundChoice.ApplyAsync(_background, mode, imagePath, waitForModel: true);
}
