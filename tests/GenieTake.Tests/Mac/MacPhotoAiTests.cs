using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using GenieTake.Mac;
using GenieTake.Tests.ViewModels;
using Stubs = GenieTake.Stubs;

namespace GenieTake.Tests.Mac;

/// <summary>Photo's background and area removal through MacPhotoAi, on the stand-in models (the real ones
/// come from addresses this machine cannot reach).</summary>
public sealed class MacPhotoAiTests : IDisposable
{
    private readonly TempFolder _models = new();

    public void Dispose() => _models.Dispose();

    /// <summary>A 64x64 picture of <paramref name="back"/> grey with a 16x16 square of (blue, green, red) in its middle.</summary>
    private static PhotoPixels Picture(byte back, (byte B, byte G, byte R) square)
    {
        var bgra = new byte[64 * 64 * 4];
        for (var i = 0; i < 64 * 64; i++)
        {
            var inside = i % 64 is >= 24 and < 40 && i / 64 is >= 24 and < 40;
            (bgra[i * 4], bgra[i * 4 + 1], bgra[i * 4 + 2], bgra[i * 4 + 3]) = inside ? (square.B, square.G, square.R, (byte)255) : (back, back, back, (byte)255);
        }
        return new PhotoPixels(bgra, 64, 64);
    }

    private static int At(int x, int y) => (y * 64 + x) * 4;

    [Fact]
    public async Task Background_and_area_removal_run_the_models()
    {
        foreach (var (name, bytes) in Stubs.Models.PhotoModels) File.WriteAllBytes(_models[name], bytes);
        var ai = new MacPhotoAi(_ => { });

        using var background = await ai.LoadAsync(PhotoAiTool.RemoveBackground, _models[Path.GetFileName(PhotoModels.BiRefNet.Path)]);
        var cut = await background.RemoveAsync(Picture(20, (230, 230, 230)), null!);
        using var area = await ai.LoadAsync(PhotoAiTool.RemoveArea, _models[Path.GetFileName(PhotoModels.Lama.Path)]);
        var mask = new byte[64 * 64];
        AreaMask.Paint(mask, 64, 64, 32, 32, 12, 12);
        var filled = await area.RemoveAsync(Picture(128, (0, 0, 255)), mask);

        Assert.Equal(0, cut[At(2, 2) + 3]);
        Assert.Equal(255, cut[At(32, 32) + 3]);
        Assert.Equal([128, 128, 128, 255], filled[At(32, 32)..(At(32, 32) + 4)]);
        Assert.Equal([128, 128, 128, 255], filled[At(2, 2)..(At(2, 2) + 4)]);
    }
}
