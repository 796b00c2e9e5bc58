using System.Net;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Pets;

namespace GenieTake.Tests.ViewModels;

/// <summary>A scratch folder that goes with the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("genietake-vm-").FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>The test's own HTTP answers: one function from request to response.</summary>
public sealed class Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Asked { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Asked.Add(request);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
}

/// <summary>An access token source that records what it was asked.</summary>
public sealed class Tokens : IAccessTokens
{
    public List<bool> Asked { get; } = [];
    public bool SignedOut { get; private set; }
    public Task<string> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken cancel = default)
    {
        Asked.Add(forceRefresh);
        return Task.FromResult(forceRefresh ? "fresh" : "cached");
    }
    public Task SignOutAsync() { SignedOut = true; return Task.CompletedTask; }
}

public sealed class Startup : IStartupRegistration
{
    public bool IsEnabled { get; private set; }
    public bool PointsElsewhere => false;
    public string? Unavailable => null;
    public Result SetEnabled(bool enabled) { IsEnabled = enabled; return Result.Success; }
}

/// <summary>An engine with nothing running: enough for the view model's own jobs (settings, hotkeys, texts, Edit).</summary>
public sealed class IdleEngine : IGenieTakeEngine
{
    public SwitchState State => default;
    public LiveSourceStatus LiveStatus => LiveSourceStatus.Running;
    public string? LiveSourceError => null;
    public string? LiveSourceName => "Test pattern";
    public bool LiveSourceShared => false;
    public event Action<SwitchState>? StateChanged { add { } remove { } }
    public event Action<LiveSourceStatus>? LiveStatusChanged { add { } remove { } }
    public event Action<EngineMessage>? Error { add { } remove { } }
    public event Action? PetsFollowed { add { } remove { } }
    public Result RequestStandIn() => Result.Fail("idle");
    public Result RequestLive() => Result.Fail("idle");
    public IReadOnlyList<ClipInfo> Clips => [];
    public ClipInfo? SelectedClip => null;
    public ReadOnlyMemory<byte>? SelectedClipFirstFrame => null;
    public bool IsRecording => false;
    public Result StartRecording() => Result.Fail("idle");
    public Result<ClipInfo> StopRecording() => Result<ClipInfo>.Fail("idle");
    public Result<ClipInfo> ImportClip(string path) => Result<ClipInfo>.Fail("idle");
    public Result<ClipInfo> SelectClip(string id) => Result<ClipInfo>.Fail("idle");
    public Result RenameClip(string id, string newName) => Result.Fail("idle");
    public Result DeleteClip(string id) => Result.Fail("idle");
    public IReadOnlyList<Overlay> Overlays => [];
    public Result<Overlay> AddTextOverlay(string text, int x, int y, float fontSize) => Result<Overlay>.Fail("idle");
    public Task<Result<Overlay>> AddImageOverlayAsync(string path, int x, int y) => Task.FromResult(Result<Overlay>.Fail("idle"));
    public Result<Overlay> SetOverlayImage(string id, string path) => Result<Overlay>.Fail("idle");
    public Result<Overlay> UpdateOverlay(string id, Func<Overlay, Overlay> change, bool persist = true) => Result<Overlay>.Fail("idle");
    public Result SaveSettings() => Result.Success;
    public Result RemoveOverlay(string id) => Result.Fail("idle");
    public IReadOnlyList<string> StarterPets => [];
    public Task<Result<Overlay>> AddStarterPetAsync(string name, int x, int y, string? startersFolder = null) => Task.FromResult(Result<Overlay>.Fail("idle"));
    public IReadOnlyList<string> PetActions(string id) => [];
    public Result CommandPet(string id, string action) => Result.Fail("idle");
    public IReadOnlyDictionary<FaceCue, string> PetReactions(string id) => new Dictionary<FaceCue, string>();
    public string? FaceSensingUnavailable => null;
    public string? PetClimbUnavailable(string id) => null;
    public void HoldPet(string id, bool held) { }
    public Result<(int Width, int Height)> MeasureText(string text, string fontFamily, float fontSize) => Result<(int, int)>.Success((10, 10));
    public Task<IReadOnlyList<string>> ListLiveSourcesAsync() => Task.FromResult<IReadOnlyList<string>>(["Test pattern"]);
    public Task<Result> ChangeLiveSourceAsync(string name) => Task.FromResult(Result.Success);
    public bool LiveSourceIsPersona => false;
    public Task<Result> ChangePersonaLiveSourceAsync(string name, IPersonaPhoto photo, Task<IPersonaPortrait> portrait) => Task.FromResult(Result.Fail("idle"));
    public string BackgroundUnavailable => "";
    public bool UsesAiAddOn => false;
    public void UseAiAddOns(string runtime, string face) { }
    public void SetBlurStrength(int percent) { }
    public void SetMirror(bool on) { }
    public string BackgroundProblem => "";
    public Task<Result> SetBackgroundAsync(BackgroundMode mode, string? imagePath) => Task.FromResult(Result.Success);
}

public static class Vm
{
    /// <summary>The main view model as the program makes it, over an idle engine, with its preferences read.</summary>
    public static async Task<MainViewModel> StartAsync(string dataFolder, IEditEngine? edit = null, IStartupRegistration? startup = null)
    {
        var vm = new MainViewModel(new IdleEngine(), startup ?? new Startup(), dataFolder, TimeProvider.System, a => a())
        {
            EditEngine = edit,
        };
        await vm.InitializeAsync();
        return vm;
    }

    /// <summary>An app.json as a run that has saved once leaves it.</summary>
    public static void SavedOnce(string dataFolder) =>
        Assert.True(new AppPreferences(null, true).Save(dataFolder).Ok);
}
