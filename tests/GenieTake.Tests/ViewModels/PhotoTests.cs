using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Photo;

namespace GenieTake.Tests.ViewModels;

/// <summary>
/// The photo editor, its AI removals and the unsaved-photo question at quit. The Mac's decoder, encoder and
/// models are not in the build, so the test's own stand in for them and read back what the editor hands over.
/// </summary>
public sealed class PhotoTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly Imaging _imaging = new();
    private readonly List<string> _errors = [];

    public void Dispose() => _data.Dispose();

    /// <summary>A 3x2 picture whose pixels are numbered, so a turn or a flip can be read back.</summary>
    private static PhotoPixels Picture() => new([.. Enumerable.Range(0, 6).SelectMany(i => new byte[] { (byte)i, 0, 0, 255 })], 3, 2);

    private static int[] Numbers(PhotoPixels pixels) => [.. pixels.Bgra.Where((_, i) => i % 4 == 0).Select(b => (int)b)];

    private PhotoViewModel Photo(IPhotoAi? ai = null) =>
        new(_imaging, () => _data.Path, TimeProvider.System, a => a()) { ShowError = _errors.Add, Ai = ai };

    private async Task<(PhotoViewModel Photo, string Path)> OpenedAsync(IPhotoAi? ai = null)
    {
        var path = _data["shot.png"];
        File.WriteAllBytes(path, [1]);
        var photo = Photo(ai);
        await photo.OpenFileAsync(path);
        return (photo, path);
    }

    [Fact]
    public async Task An_opened_picture_is_turned_flipped_and_saved_beside_the_original()
    {
        var (photo, path) = await OpenedAsync();

        photo.RotateRight();
        photo.FlipHorizontal();
        Assert.True(await photo.SaveAsync());

        var saved = File.ReadAllBytes(_data["shot-edited.png"]);
        Assert.Equal((2, 3), (saved[0], saved[1]));
        Assert.Equal([0, 3, 1, 4, 2, 5], Numbers(new PhotoPixels(saved[2..], 2, 3)));
        Assert.Equal([1], File.ReadAllBytes(path));
        Assert.Equal("Saved shot-edited.png", photo.Status);
        Assert.False(photo.HasUnsavedPictures);
        Assert.Contains(photo.Strip, item => item.Name == "shot-edited.png");
        Assert.Empty(Directory.GetFiles(_data.Path, "*.part"));
    }

    [Fact]
    public async Task Undo_and_redo_step_through_the_edits()
    {
        var (photo, _) = await OpenedAsync();
        var opened = photo.Current;
        photo.RotateLeft();
        var turned = photo.Current;

        Assert.True(photo.Undo());
        Assert.Same(opened, photo.Current);
        Assert.False(photo.CanUndo);
        Assert.True(photo.Redo());
        Assert.Same(turned, photo.Current);
    }

    [Fact]
    public async Task Quitting_names_the_pictures_with_unsaved_edits()
    {
        var (photo, _) = await OpenedAsync();
        Assert.False(photo.HasUnsavedPictures);

        photo.FlipVertical();

        Assert.True(photo.HasUnsavedPictures);
        Assert.Equal("shot.png has unsaved edits in Photo (shot.png). Quit and lose them?", photo.UnsavedPicturesPrompt);
    }

    [Fact]
    public async Task A_picture_that_cannot_be_read_is_said_and_not_listed()
    {
        _imaging.Broken = true;
        var photo = Photo();

        await photo.OpenFileAsync(_data["bad.png"]);
        await photo.OpenFileAsync(_data["notes.txt"]);

        Assert.Equal(["Could not open bad.png: not a picture", "Photo opens PNG, JPEG, WebP, BMP and GIF pictures, not notes.txt."], _errors);
        Assert.False(photo.HasPicture);
        Assert.Empty(photo.Strip);
    }

    [Fact]
    public async Task A_save_that_fails_says_so_and_leaves_no_file()
    {
        var (photo, _) = await OpenedAsync();
        photo.RotateRight();
        _imaging.Broken = true;

        Assert.False(await photo.SaveAsync());

        Assert.Equal("Could not save shot.png: not a picture", Assert.Single(_errors));
        Assert.Equal(["shot.png"], Directory.GetFiles(_data.Path).Select(Path.GetFileName));
        Assert.True(photo.HasUnsavedPictures);
    }

    [Fact]
    public async Task Remove_background_puts_the_models_result_on_the_picture_as_one_step()
    {
        var ai = new Ai();
        var (photo, _) = await OpenedAsync(ai);

        await photo.RemoveBackgroundAsync();

        Assert.Null(photo.AiError);
        Assert.Equal(PhotoAiTool.RemoveBackground, ai.Loaded);
        Assert.All(Numbers(photo.Current!.Pixels), n => Assert.Equal(9, n));
        Assert.True(photo.Undo());
        Assert.Equal([0, 1, 2, 3, 4, 5], Numbers(photo.Current!.Pixels));
    }

    [Theory]
    [InlineData(true, false, "no connection")]
    [InlineData(false, true, "Couldn't remove the background: model broke")]
    public async Task Remove_background_that_fails_says_why_and_offers_a_retry(bool downloadFails, bool modelFails, string error)
    {
        var (photo, _) = await OpenedAsync(new Ai { DownloadFails = downloadFails, ModelFails = modelFails });

        await photo.RemoveBackgroundAsync();

        Assert.Equal(error, photo.AiError);
        Assert.True(photo.CanRetryAi);
        Assert.False(photo.CanUndo);
    }

    private sealed class Imaging : IPhotoImaging
    {
        public bool Broken { get; set; }
        public uint ClipboardVersion => 1;

        public Task<PhotoPixels> DecodeAsync(string path) =>
            Broken ? throw new InvalidDataException("not a picture") : Task.FromResult(Picture());

        public Task<byte[]> EncodeAsync(PhotoPixels pixels, PhotoFormat format, int quality)
        {
            if (Broken) throw new InvalidDataException("not a picture");
            return Task.FromResult<byte[]>([(byte)pixels.Width, (byte)pixels.Height, .. pixels.Bgra]);
        }

        public Task<uint> CopyToClipboardAsync(PhotoPixels pixels) => Task.FromResult(1u);
        public Task<PhotoPixels> ReadClipboardAsync() => Task.FromResult<PhotoPixels>(null!);
    }

    private sealed class Ai : IPhotoAi, IPhotoRemover
    {
        public bool DownloadFails { get; init; }
        public bool ModelFails { get; init; }
        public PhotoAiTool? Loaded { get; private set; }

        public Task<Result<string>> DownloadAsync(PhotoAiTool tool, IProgress<double>? progress) =>
            Task.FromResult(DownloadFails ? Result<string>.Fail("no connection") : Result<string>.Success("/models/x.onnx"));

        public Task<IPhotoRemover> LoadAsync(PhotoAiTool tool, string modelPath)
        {
            Loaded = tool;
            return Task.FromResult<IPhotoRemover>(this);
        }

        public Task<byte[]> RemoveAsync(PhotoPixels pixels, byte[] mask) =>
            ModelFails ? throw new InvalidOperationException("model broke") : Task.FromResult(Enumerable.Repeat((byte)9, pixels.Bgra.Length).ToArray());

        public void Dispose() { }
    }
}
