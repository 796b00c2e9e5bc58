using System.Net;
using System.Security.Cryptography;
using System.Text;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Tests.ViewModels;

/// <summary>The first-run chooser and the add-on prompt, over FolderAddOnStore and HttpAddOnDownloads.</summary>
public sealed class AddOnsTests : IDisposable
{
    private static readonly byte[] Model = Encoding.ASCII.GetBytes("tiny model bytes");
    private static readonly byte[] Landmarks = Encoding.ASCII.GetBytes("landmark model");

    private readonly TempFolder _data = new();
    /// <summary>What the download server holds, by request path.</summary>
    private readonly Dictionary<string, byte[]> _served = new()
    {
        ["/addons/ai/1/modnet.onnx"] = Model,
        ["/addons/face/1/liveportrait/landmark.onnx"] = Landmarks,
    };
    private readonly List<string> _log = [];

    public void Dispose() => _data.Dispose();

    private static AddOn Ai => new("ai", "Background AI", "1", Model.Length, [File("modnet.onnx", Model)]);
    private static AddOn Face => new("face", "Face tracking", "1", Landmarks.Length, [File("liveportrait/landmark.onnx", Landmarks)]);
    private static AddOnFile File(string path, byte[] bytes) => new(path, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));

    private string Store => _data["AddOns"];

    private AddOns NewAddOns() => new([Ai, Face], new FolderAddOnStore(Store),
        new HttpAddOnDownloads(new HttpClient(new Answers(Serve)), "http://downloads.test/"), a => a())
    { Log = _log.Add };

    private HttpResponseMessage Serve(HttpRequestMessage request) =>
        _served.TryGetValue(request.RequestUri!.AbsolutePath, out var bytes)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);

    [Fact]
    public async Task The_first_run_chooser_downloads_what_was_ticked_with_what_it_needs_and_is_not_offered_again()
    {
        var addOns = NewAddOns();
        Assert.True(AddOnChooser.IsNeeded(_data.Path, addOns));
        var chooser = new AddOnChooser(addOns, _data.Path);

        chooser.Choices.Single(c => c.Row.AddOn.Id == "face").IsChosen = true;
        Assert.Equal("Needed by Face tracking", chooser.Choices.Single(c => c.Row.AddOn.Id == "ai").StatusText);
        await chooser.DownloadAsync();

        Assert.True(chooser.Done.IsCompleted);
        Assert.Equal(100, chooser.ProgressPercent);
        Assert.Equal(Model, System.IO.File.ReadAllBytes(Path.Combine(addOns.Folder("ai")!, "modnet.onnx")));
        Assert.Equal(Landmarks, System.IO.File.ReadAllBytes(Path.Combine(addOns.Folder("face")!, "liveportrait", "landmark.onnx")));
        Assert.True(AppPreferences.Load(_data.Path)!.AddOnsChosen);
        Assert.False(AddOnChooser.IsNeeded(_data.Path, NewAddOns()));
    }

    [Fact]
    public async Task An_add_on_whose_need_failed_is_not_downloaded()
    {
        Vm.SavedOnce(_data.Path);
        _served.Remove("/addons/ai/1/modnet.onnx");
        var chooser = new AddOnChooser(NewAddOns(), _data.Path);
        chooser.Choices.Single(c => c.Row.AddOn.Id == "face").IsChosen = true;

        await chooser.DownloadAsync();

        Assert.False(chooser.Done.IsCompleted);
        Assert.Equal("Could not download Background AI and Face tracking. Try again, or continue: each downloads when you first use it.", chooser.Message);
        Assert.Equal("Not downloaded: it needs Background AI, which did not download.", chooser.Choices.Single(c => c.Row.AddOn.Id == "face").StatusText);
        Assert.Equal(("Try again", "Continue"), (chooser.DownloadText, chooser.SkipText));
        Assert.False(Directory.Exists(Path.Combine(Store, "face")));
    }

    [Fact]
    public void Skipping_the_chooser_records_it_as_seen_and_abandoning_does_not()
    {
        new AddOnChooser(NewAddOns(), _data.Path).Abandon();
        Assert.True(AddOnChooser.IsNeeded(_data.Path, NewAddOns()));

        new AddOnChooser(NewAddOns(), _data.Path).Skip();
        Assert.False(AddOnChooser.IsNeeded(_data.Path, NewAddOns()));
    }

    [Fact]
    public async Task A_damaged_download_is_refused_leaves_nothing_and_retry_installs()
    {
        var addOns = NewAddOns();
        _served["/addons/ai/1/modnet.onnx"] = Encoding.ASCII.GetBytes("tiny model BYTES");
        var asked = addOns.EnsureAsync("ai", "Blur");
        Assert.Equal("Blur needs a 1 MB download", addOns.PromptText);

        await addOns.DownloadAsync();

        Assert.True(addOns.CanRetry);
        Assert.Equal("The Background AI download was damaged: it does not match what this version of GenieTake expects. Try again.", addOns.PromptMessage);
        Assert.Null(addOns.Folder("ai"));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Store, "ai")));
        Assert.False(asked.IsCompleted);

        _served["/addons/ai/1/modnet.onnx"] = Model;
        await addOns.DownloadAsync();

        Assert.Equal(AddOnResult.Installed, await asked);
        Assert.True(addOns.Rows.Single(r => r.AddOn.Id == "ai").IsInstalled);
        Assert.False(addOns.IsPrompting);
    }

    [Theory]
    [InlineData("tiny model", "The Background AI download was incomplete. Try again.")]
    [InlineData("tiny model bytes and more", "The Background AI download was damaged: it does not match what this version of GenieTake expects. Try again.")]
    [InlineData(null, "The download server answered 404 Not Found. Try again later.")]
    public async Task A_download_that_goes_wrong_says_why(string? served, string message)
    {
        if (served is null) _served.Clear();
        else _served["/addons/ai/1/modnet.onnx"] = Encoding.ASCII.GetBytes(served);
        var addOns = NewAddOns();
        _ = addOns.EnsureAsync("ai", "Blur");

        await addOns.DownloadAsync();

        Assert.Equal(message, addOns.PromptMessage);
        Assert.Contains(_log, line => line.StartsWith("Add-on ai 1 download failed: "));
    }

    [Fact]
    public async Task Not_now_ends_the_prompt_as_cancelled_before_a_download_and_as_failed_after_one()
    {
        var addOns = NewAddOns();
        var asked = addOns.EnsureAsync("ai", "Blur");
        addOns.Cancel();
        Assert.Equal(AddOnResult.Cancelled, await asked);

        _served.Clear();
        asked = addOns.EnsureAsync("ai", "Blur");
        await addOns.DownloadAsync();
        addOns.Cancel();
        Assert.Equal(AddOnResult.Failed, await asked);
    }

    [Fact]
    public async Task An_add_on_this_build_does_not_offer_fails_without_a_prompt()
    {
        var addOns = NewAddOns();
        Assert.Equal(AddOnResult.Failed, await addOns.EnsureAsync(["ai", "voices"], "Talk"));
        Assert.False(addOns.IsPrompting);
        Assert.Contains("Add-on voices is not in this build's manifest.", _log);
    }

    [Fact]
    public async Task Removing_an_add_on_takes_its_folder_away()
    {
        var addOns = NewAddOns();
        _ = addOns.EnsureAsync("ai", "Blur");
        await addOns.DownloadAsync();

        addOns.Remove(addOns.Rows.Single(r => r.AddOn.Id == "ai"));

        Assert.Null(addOns.Folder("ai"));
        Assert.False(addOns.Rows.Single(r => r.AddOn.Id == "ai").IsInstalled);
        Assert.Empty(Directory.GetFileSystemEntries(Store));
        _ = addOns.EnsureAsync("ai", "Blur");
        Assert.True(addOns.CanDownload);
    }
}
