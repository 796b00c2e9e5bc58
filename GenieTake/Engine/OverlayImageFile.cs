using System.Numerics;
using GenieTake.Core;
using GenieTake.Core.Pets;
using SkiaSharp;

namespace GenieTake.Engine;

/// <summary>
/// What an overlay draws, as premultiplied BGRA at the overlay's size: a picture's frames (a still,
/// or every frame of an animation with its delays), a pet's clips from its manifest, or a text.
/// </summary>
internal static class OverlayImageFile
{
    /// <summary>The picture or the pet at <paramref name="path"/>, drawn <paramref name="width"/> by
    /// <paramref name="height"/>; why not, when it cannot be read or is too big to keep.</summary>
    public static Result<OverlayImage> Load(string path, int width, int height)
    {
        var name = Path.GetFileName(path);
        if (!File.Exists(path)) return Result<OverlayImage>.Fail($"\"{name}\" was not found.");
        try
        {
            return PetManifest.IsPet(path) ? LoadPet(path, width, height) : LoadPicture(path, width, height, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Result<OverlayImage>.Fail($"\"{name}\" cannot be shown: {e.Message}");
        }
    }

    private static Result<OverlayImage> LoadPet(string path, int width, int height)
    {
        var loaded = PetManifest.Load(path);
        if (!loaded.Ok) return Result<OverlayImage>.Fail(loaded.Error);
        var manifest = loaded.Value;
        // The whole pet must fit the pets' budget: every frame of every clip at the overlay's size.
        var idle = LoadPicture(manifest.PathOf(manifest.Idle), width, height, manifest.Idle.DurationMs);
        if (!idle.Ok) return idle;
        var frames = idle.Value.Frames.Length;
        List<PetLoopImage> loops = [];
        foreach (var loop in manifest.Loops)
        {
            var clip = LoadPicture(manifest.PathOf(loop), width, height, loop.DurationMs);
            if (!clip.Ok) return clip;
            frames += clip.Value.Frames.Length;
            loops.Add(new PetLoopImage(loop.Name, clip.Value, loop.ExitsMs, loop.Pose));
        }
        List<PetActionImage> actions = [];
        foreach (var action in manifest.Actions)
        {
            var clip = LoadPicture(manifest.PathOf(action), width, height, action.DurationMs);
            if (!clip.Ok) return clip;
            frames += clip.Value.Frames.Length;
            actions.Add(new PetActionImage(action.Name, clip.Value, action.From, action.To, action.Interrupts));
        }
        if (OverlayAnimation.CheckBudget(width, height, frames, OverlayAnimation.MaxPetBytes) is { Ok: false } tooBig)
        {
            return Result<OverlayImage>.Fail($"The pet \"{manifest.Name}\" is too big to show: {tooBig.Error}");
        }
        var reactions = new Dictionary<FaceCue, string>();
        foreach (var cue in Enum.GetValues<FaceCue>())
        {
            if (manifest.ActionFor(cue) is { } action) reactions[cue] = action;
        }
        return Result<OverlayImage>.Success(idle.Value with
        {
            IdleExitsMs = manifest.IdleExitsMs,
            IdleName = manifest.Idle.Name,
            Loops = loops,
            Actions = actions,
            Reactions = reactions,
            // The feet are in the artwork's own pixels; the overlay scales the artwork.
            Feet = manifest.Feet is { } feet
                ? new Vector2((float)(feet.X * width / manifest.Width), (float)(feet.Y * height / manifest.Height))
                : null,
        });
    }

    /// <param name="durationMs">A pet clip's length: a still picture is held that long.</param>
    private static Result<OverlayImage> LoadPicture(string path, int width, int height, double? durationMs)
    {
        var name = Path.GetFileName(path);
        using var codec = File.Exists(path) ? SKCodec.Create(path) : null;
        if (codec is null) return Result<OverlayImage>.Fail($"\"{name}\" could not be opened as an image.");
        var count = Math.Max(1, codec.FrameCount);
        if (OverlayAnimation.CheckBudget(width, height, count) is { Ok: false } tooBig)
        {
            return Result<OverlayImage>.Fail($"\"{name}\" is too big to show: {tooBig.Error}");
        }

        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var frameInfo = codec.FrameInfo;
        // Each frame of an animation may be drawn over an earlier one, which is kept until the
        // decode is done.
        var whole = new byte[count][];
        var frames = new OverlayBitmap[count];
        var delays = new int[count];
        using var canvas = new SKBitmap(info);
        for (var i = 0; i < count; i++)
        {
            var required = i < frameInfo.Length ? frameInfo[i].RequiredFrame : -1;
            if (required >= 0) whole[required].CopyTo(canvas.GetPixelSpan());
            else canvas.Erase(SKColors.Transparent);
            var result = codec.GetPixels(info, canvas.GetPixels(), new SKCodecOptions(i, required));
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                return Result<OverlayImage>.Fail($"\"{name}\" could not be decoded ({result}).");
            }
            whole[i] = canvas.GetPixelSpan().ToArray();
            frames[i] = Scale(canvas, width, height);
            delays[i] = count == 1 && durationMs is { } held
                ? (int)Math.Min(held, int.MaxValue)
                : i < frameInfo.Length ? frameInfo[i].Duration : 0;
        }
        return Result<OverlayImage>.Success(new OverlayImage(frames, delays));
    }

    /// <summary>The bitmap drawn into a width × height premultiplied BGRA bitmap.</summary>
    private static OverlayBitmap Scale(SKBitmap source, int width, int height)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var scaled = new SKBitmap(info);
        using (var canvas = new SKCanvas(scaled))
        {
            canvas.Clear(SKColors.Transparent);
            using var image = SKImage.FromBitmap(source);
            using var paint = new SKPaint();
            canvas.DrawImage(image, new SKRect(0, 0, width, height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        }
        return new OverlayBitmap(scaled.GetPixelSpan().ToArray(), width, height, scaled.RowBytes);
    }

    /// <summary>The width and height <paramref name="text"/> takes, one line per line of it.</summary>
    public static Result<(int Width, int Height)> MeasureText(string text, string fontFamily, float fontSize)
    {
        if (string.IsNullOrEmpty(text)) return Result<(int, int)>.Fail("There is no text to measure.");
        if (!(fontSize is > 0 and <= Overlay.MaxFontSize))
        {
            return Result<(int, int)>.Fail($"Font size {fontSize} must be above 0 and at most {Overlay.MaxFontSize}.");
        }
        using var font = Font(fontFamily, fontSize);
        var lines = text.Split('\n');
        var width = lines.Max(line => font.MeasureText(line));
        return Result<(int, int)>.Success((Math.Max(1, (int)Math.Ceiling(width)),
            Math.Max(1, (int)Math.Ceiling(font.Spacing * lines.Length))));
    }

    /// <summary>A text overlay's text, drawn in its face, size and colour from its top left.</summary>
    public static OverlayBitmap RenderText(Overlay overlay)
    {
        var info = new SKImageInfo(overlay.Width, overlay.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using var font = Font(overlay.FontFamily, overlay.FontSize);
            Overlay.TryParseColor(overlay.Color, out var argb);
            using var paint = new SKPaint { Color = new SKColor(argb.R, argb.G, argb.B, argb.A), IsAntialias = true };
            var lines = (overlay.Text ?? "").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                canvas.DrawText(lines[i], 0, -font.Metrics.Ascent + i * font.Spacing, SKTextAlign.Left, font, paint);
            }
        }
        return new OverlayBitmap(bitmap.GetPixelSpan().ToArray(), overlay.Width, overlay.Height, bitmap.RowBytes);
    }

    /// <summary>The family asked for, or the default face where it is not installed.</summary>
    private static SKFont Font(string family, float size) =>
        new(SKFontManager.Default.MatchFamily(family) ?? SKTypeface.Default, size) { Subpixel = true };
}
