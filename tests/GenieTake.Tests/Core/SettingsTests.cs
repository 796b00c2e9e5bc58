using GenieTake.Core;

namespace GenieTake.Tests.Core;

public sealed class SettingsTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("genietake-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    string SettingsPath => Path.Combine(_folder, GenieTakeSettings.FileName);

    [Fact]
    public void SavedSettingsLoadBackTheSame()
    {
        var text = Overlay.CreateText("t1", "Hello", 10, 20, 300, 80, 36, opacity: 0.5) with { Color = "#80FF0000" };
        var image = Overlay.CreateImage("i1", "/pictures/logo.png", 0, 0, 64, 64, 1);
        var saved = new GenieTakeSettings("clip-7", [text, image]);

        Assert.True(saved.Save(_folder).Ok);
        var loaded = GenieTakeSettings.Load(_folder);

        Assert.True(loaded.Ok, loaded.Error);
        Assert.Equal("clip-7", loaded.Value!.SelectedClipId);
        Assert.Equal([text, image], loaded.Value.Overlays);
        Assert.False(File.Exists(SettingsPath + ".tmp"));
    }

    [Fact]
    public void NoFileIsAFirstRun()
    {
        var loaded = GenieTakeSettings.Load(Path.Combine(_folder, "missing"));

        Assert.True(loaded.Ok);
        Assert.Null(loaded.Value!.SelectedClipId);
        Assert.Empty(loaded.Value.Overlays);
    }

    [Fact]
    public void EmptyFileAndLiteralNullAreDamageNotAFirstRun()
    {
        File.WriteAllText(SettingsPath, "");
        Assert.False(GenieTakeSettings.Load(_folder).Ok);
        File.WriteAllText(SettingsPath, "null");
        Assert.Contains("holds no data", GenieTakeSettings.Load(_folder).Error);
    }

    [Fact]
    public void AnotherVersionIsRefused()
    {
        File.WriteAllText(SettingsPath, """{"version":2,"selectedClipId":null,"overlays":[]}""");

        Assert.Contains("expected version 1", GenieTakeSettings.Load(_folder).Error);
    }

    [Fact]
    public void AnInvalidOrRepeatedOverlayRefusesTheWholeFile()
    {
        var good = Overlay.CreateText("a", "x", 0, 0, 10, 10, 12);
        new GenieTakeSettings(null, [good with { Opacity = 2 }]).Save(_folder);
        Assert.Contains("opacity 2 must be 0 to 1", GenieTakeSettings.Load(_folder).Error);

        new GenieTakeSettings(null, [good, good]).Save(_folder);
        Assert.Contains("appears twice", GenieTakeSettings.Load(_folder).Error);
    }

    [Fact]
    public void OverlayValidationCatchesEachKindsOwnNeeds()
    {
        Assert.True(Overlay.CreateText("a", "x", 0, 0, 10, 10, 12).Validate().Ok);
        Assert.Contains("needs text", Overlay.CreateText("a", "", 0, 0, 10, 10, 12).Validate().Error);
        Assert.Contains("colour", (Overlay.CreateText("a", "x", 0, 0, 10, 10, 12) with { Color = "red" }).Validate().Error);
        Assert.Contains("image path", Overlay.CreateImage("a", " ", 0, 0, 10, 10, 1).Validate().Error);
        Assert.Contains("size", Overlay.CreateImage("a", "p", 0, 0, 0, 10, 1).Validate().Error);
    }

    [Fact]
    public void ColourStringsReadAsOpaqueOrWithTheirAlpha()
    {
        Assert.True(Overlay.TryParseColor("#336699", out var opaque));
        Assert.Equal(((byte)255, (byte)0x33, (byte)0x66, (byte)0x99), opaque);
        Assert.True(Overlay.TryParseColor("#80FF0000", out var half));
        Assert.Equal(((byte)128, (byte)255, (byte)0, (byte)0), half);
        Assert.False(Overlay.TryParseColor("#33669", out _));
    }

    [Fact]
    public void SaveMakesTheFolderItNeeds()
    {
        var path = Path.Combine(_folder, "a", "b", "c.json");

        Assert.True(JsonFile.Save(path, new GenieTakeSettings.SettingsFile(1, null, []), CoreJson.Default.SettingsFile).Ok);
        Assert.True(File.Exists(path));
    }
}
