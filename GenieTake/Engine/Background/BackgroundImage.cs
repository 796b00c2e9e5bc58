/*
 * Turns a picture file into an NV12 frame at the compositor's size: the file is decoded to BGRA,
 * its centre is cropped to the frame's aspect, then resized bilinearly and converted to NV12. A
 * missing or unreadable file gives a failed result rather than an exception.
 */
using System.Runtime.InteropServices;
using GenieTake.Core;
using GenieTake.Core.Persona;
using GenieTake.Engine.Persona;

namespace GenieTake.Engine.Background;

/// <summary>
/// A chosen picture, read as NV12 at the capture size and kept for as long as the mode is
/// <see cref="BackgroundMode.Image"/>. The picture is cropped to the frame's aspect and scaled to
/// cover the whole frame.
/// </summary>
public static class BackgroundImage
{
    public static Result<byte[]> Load(string path)
    {
        var name = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            return Result<byte[]>.Fail($"Background image not found: {name}");
        }

        (byte[] Bgra, int Width, int Height) photo;
        try
        {
            photo = GenieTakeEngine.OnMta(() => PersonaImageFile.DecodePhoto(path));
        }
        catch (Exception e) when (e is ExternalException or InvalidDataException)
        {
            // Only these two exception types become a failed result; anything else thrown by
            // decoding reaches the caller.
            return Result<byte[]>.Fail($"\"{name}\" cannot be read as an image: 0x{Failure.HResultOf(e):X8} {e.Message}");
        }

        // The larger ratio makes the photo cover the frame on both axes, so the excess is cropped,
        // never letterboxed: for a 1280 by 720 frame, a 4000 by 3000 photo gives scale 0.32, a
        // 4000 by 2250 crop and top 375.
        var scale = Math.Max(
            (double)BackgroundCompositor.Width / photo.Width,
            (double)BackgroundCompositor.Height / photo.Height);
        var cropWidth = Math.Clamp((int)Math.Round(BackgroundCompositor.Width / scale), 1, photo.Width);
        var cropHeight = Math.Clamp((int)Math.Round(BackgroundCompositor.Height / scale), 1, photo.Height);
        var left = (photo.Width - cropWidth) / 2;
        var top = (photo.Height - cropHeight) / 2;

        var crop = new byte[cropWidth * cropHeight * 4];
        for (var row = 0; row < cropHeight; row++)
        {
            // Source rows lie photo.Width times four bytes apart, so each pass copies one packed
            // crop row.
            photo.Bgra.AsSpan(((top + row) * photo.Width + left) * 4, cropWidth * 4)
                .CopyTo(crop.AsSpan(row * cropWidth * 4));
        }

        var bgra = new byte[BackgroundCompositor.Width * BackgroundCompositor.Height * 4];
        new Resampler(cropWidth, cropHeight, BackgroundCompositor.Width, BackgroundCompositor.Height, ResizeFilter.Bilinear)
            .Resize(new ReadOnlyBgraImage(crop, cropWidth, cropHeight), new BgraImage(bgra, BackgroundCompositor.Width, BackgroundCompositor.Height));

        var nv12 = new byte[BackgroundCompositor.FrameBytes];
        Nv12.FromBgra32(bgra, BackgroundCompositor.Width * 4, nv12);
        return Result<byte[]>.Success(nv12);
    }
}
