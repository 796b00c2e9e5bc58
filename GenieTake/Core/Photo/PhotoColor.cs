namespace GenieTake.Core.Photo;

/// <summary>An RGB color for the photo editor, playing the role WPF's <c>Color</c> does
/// for the rest of the app.</summary>
public readonly record struct PhotoColor(byte R, byte G, byte B)
{
    public static readonly PhotoColor Blue = new(0x0A, 0x6C, 0xFF);
    public static readonly PhotoColor White = new(0xFF, 0xFF, 0xFF);
    public static readonly PhotoColor Black = new(0x1A, 0x1A, 0x1A);
    public static readonly PhotoColor Red = new(0xE5, 0x3E, 0x3E);
    public static readonly PhotoColor Green = new(0x2E, 0xA0, 0x43);
    public static readonly PhotoColor Yellow = new(0xFF, 0xD6, 0x0A);

    /// <summary>White or black, whichever reads over this color as a fill.</summary>
    public PhotoColor Contrasting
    {
        get
        {
            // Rec. 709 luma weights on a 0–255 scale. Yellow gives about 54 + 153 + 1 = 208, above
            // 150, so Black text; Blue gives about 98, so White.
            double luma = 0.2126 * R + 0.7152 * G + 0.0722 * B;
            return luma > 150 ? Black : White;
        }
    }

    /// <summary>Uppercase <c>#RRGGBB</c>.</summary>
    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    public override string ToString() => Hex;

    /// <summary>Parse <c>#RGB</c> / <c>#RRGGBB</c> (the <c>#</c> is optional).</summary>
    public static bool TryParseHex(string text, out PhotoColor color)
    {
        color = default;
        ReadOnlySpan<char> span = text.AsSpan().Trim();
        if (span.StartsWith("#"))
            span = span[1..];
        if (span.Length is not (3 or 6) || span.ContainsAnyExcept("0123456789abcdefABCDEF"))
            return false;

        // Length and digit checks above mean this conversion cannot throw; six digits top out at
        // 0xFFFFFF, well inside int.
        int value = Convert.ToInt32(span.ToString(), 16);
        // Each short-form digit times 17 repeats it: A (10) becomes 0xAA (170).
        color = span.Length == 6
            ? new PhotoColor((byte)(value >> 16), (byte)(value >> 8), (byte)value)
            : new PhotoColor(
                (byte)(((value >> 8) & 0xF) * 17),
                (byte)(((value >> 4) & 0xF) * 17),
                (byte)((value & 0xF) * 17));
        return true;
    }
}
