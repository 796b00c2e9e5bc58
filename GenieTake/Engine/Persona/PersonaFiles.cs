using SkiaSharp;

namespace GenieTake.Engine.Persona;

/// <summary>
/// The FaceAi folder the persona models live in, and the names they go by there.
/// </summary>
public sealed class PersonaFiles
{
    /// <summary>The face detector's file name, as a set uses it on disk.</summary>
    public const string Detector = "scrfd_2.5g.onnx";

    /// <summary>The landmark model's path, as a set uses it on disk.</summary>
    public const string Landmark = "liveportrait/landmark.onnx";

    /// <summary>
    /// The FaceAi folder under the app's data folder.
    /// </summary>
    public static PersonaFiles Default =>
        new(System.IO.Path.Combine(GenieTake.Core.AppDataFolder.Current, "FaceAi"));

    public PersonaFiles(string root) => Root = root;

    /// <summary>The FaceAi tree the models come from.</summary>
    public string Root { get; }

    /// <summary>The folder the model sets are kept in.</summary>
    public string Models => Path.Combine(Root, "models");
}

/// <summary>Reads the pictures a persona is made from.</summary>
internal static class PersonaImageFile
{
    /// <summary>
    /// A chosen picture as the BGRA the stage actually reads — pixel for pixel what SKBitmap hands
    /// out, so the stage opens on it unchanged — with its sideways photos stood up first.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) DecodePhoto(string path)
    {
        using SKCodec codec = SKCodec.Create(path)
            ?? throw new InvalidDataException("not a picture this Mac can read");
        // Unpremultiplied BGRA at the size as stored. Turning comes later, so width and height may
        // still be swapped here.
        SKImageInfo target = new(codec.Info.Width, codec.Info.Height,
            SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using SKBitmap bitmap = new(target);
        // Decodes straight into the bitmap's own pixel memory.
        SKCodecResult result = codec.GetPixels(target, bitmap.GetPixels());
        // A cut-off photo still reads as one — the part it lost comes out clear.
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            throw new InvalidDataException($"it could not be decoded ({result})");
        // A cameraphone photo stands sideways in its pixels and notes which way up it belongs —
        // standing it up again is the whole of the cameraphone repair, and a photo with no such
        // note comes back as it stands.
        using SKBitmap oriented = Orient(bitmap, codec.EncodedOrigin);
        // Bytes hands out a copy, so the array outlives the bitmap disposed here.
        return (oriented.Bytes, oriented.Width, oriented.Height);
    }

    /// <summary>
    /// <paramref name="source"/> drawn the way it stands to be seen — what a cameraphone photo
    /// needs before the stage sees it: its note says which corner of the picture is up, and the
    /// pixels sit on their sides. Swapping which is which is the whole of the repair; a picture
    /// with no note, or one kept as it stands, comes back as a fresh bitmap of the same pixels.
    /// </summary>
    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        // The four Left/Right origins are the ones stored on their side. For them, width and
        // height trade places, so a picture stored 4000 × 3000 comes out 3000 × 4000.
        bool turned = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        int width = turned ? source.Height : source.Width;
        int height = turned ? source.Width : source.Height;
        // Same colour and alpha type as the source, so the bytes stay unpremultiplied BGRA.
        SKBitmap oriented = new(new SKImageInfo(width, height, source.ColorType, source.AlphaType));
        using SKCanvas canvas = new(oriented);
        // Each map puts the corner the note names in the corner it has to be at.
        canvas.SetMatrix(origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, width, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, width, -1, 0, height, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, height, 0, 0, 1),
            _ => SKMatrix.Identity,
        });
        using SKImage image = SKImage.FromBitmap(source);
        // Every map lands whole pixels on whole pixels, so nearest sampling copies each one
        // exactly and never blends it with a neighbour. The identity case still draws a full copy.
        canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
        return oriented;
    }
}
