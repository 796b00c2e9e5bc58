using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Tests.Engine;
using GenieTake.Tests.ViewModels;
using Microsoft.AspNetCore.Builder;
using Stubs = GenieTake.Stubs;

namespace GenieTake.Tests.StandIns;

/// <summary>
/// Add-ons against the add-on file server stand-in: the program's manifest (GenieTake/App/addons.json), AddOns over
/// FolderAddOnStore and HttpAddOnDownloads, as App.NewAddOns joins them. The served folder is a copy, so it can be damaged.
/// </summary>
public sealed class AddOnDownloadTests : IAsyncLifetime
{
    private static readonly string Manifest = Path.Combine(Stubs.AddOnFiles.StubsFolder, "..", "GenieTake", "App", "addons.json");
    private readonly TempFolder _data = new();
    private WebApplication _server = null!;
    private string _address = "";

    private string Served => _data["served"];

    public async Task InitializeAsync()
    {
        foreach (var file in Directory.GetFiles(Stubs.AddOnFiles.DefaultFolder, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Served, Path.GetRelativePath(Stubs.AddOnFiles.DefaultFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        _server = Stubs.StandIns.Build(["addons"], ["--urls", "http://127.0.0.1:0", "--folder", Served]);
        await _server.StartAsync();
        _address = _server.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _data.Dispose();
    }

    private AddOns NewAddOns() => new(AddOnManifest.Parse(File.ReadAllText(Manifest)),
        new FolderAddOnStore(_data["AddOns"]), new HttpAddOnDownloads(new HttpClient(), _address + "/"), a => a());

    [Fact]
    public async Task The_add_ons_download_verify_and_install()
    {
        var addOns = NewAddOns();

        var asked = addOns.EnsureAsync(["ai", "face", "pets"], "Face tracking");
        await addOns.DownloadAsync();

        Assert.Equal(AddOnResult.Installed, await asked);
        Assert.All(addOns.Rows, row => Assert.True(row.IsInstalled));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Served, "face", "1", "liveportrait", "landmark.onnx")),
            File.ReadAllBytes(Path.Combine(addOns.Folder("face")!, "liveportrait", "landmark.onnx")));
        Assert.True(NewAddOns().Rows.All(r => r.IsInstalled));
    }

    [Fact]
    public async Task A_starter_pet_is_added_from_the_pets_add_on()
    {
        await using var run = await EngineRun.StartAsync();
        var addOns = NewAddOns();
        var vm = new MainViewModel(run.Engine, new Startup(), run.DataFolder, TimeProvider.System, a => a()) { AddOns = addOns };
        await vm.InitializeAsync();

        var pip = Assert.Single(vm.StarterPets);
        var adding = vm.AddStarterPetAsync(pip.Name);
        await addOns.DownloadAsync();
        await adding;

        Assert.Contains("jump", vm.SelectedPetActions.Select(a => a.Name));
        var pet = Assert.Single(run.Engine.Overlays);
        await run.FrameAsync(f => EngineRun.Chroma(f, pet.X + 60, pet.Y + 60).V > 170, "with the orange pet");
        Assert.Null(vm.ErrorMessage);
    }

    [Fact]
    public async Task A_damaged_download_is_refused()
    {
        var model = Path.Combine(Served, "ai", "1", "modnet.onnx");
        var bytes = File.ReadAllBytes(model);
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(model, bytes);
        var addOns = NewAddOns();

        _ = addOns.EnsureAsync("ai", "Background blur");
        await addOns.DownloadAsync();

        Assert.Equal("The Background AI download was damaged: it does not match what this version of GenieTake expects. Try again.", addOns.PromptMessage);
        Assert.Null(addOns.Folder("ai"));
        Assert.False(addOns.Rows.Single(r => r.AddOn.Id == "ai").IsInstalled);
    }
}
