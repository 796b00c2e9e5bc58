namespace GenieTake.Core.Photo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>The user's chosen export format and size.</summary>
public sealed record PhotoOutput(PhotoFormat Format, int Quality, bool ByWidth, int Percent, int MaxWidth)
{
    public static PhotoOutput Default { get; } = new(PhotoFormat.Png, 90, false, 100, 1920);

    /// <summary>The output size for a crop, preserving aspect ratio.</summary>
    public (int Width, int Height) SizeFor(PhotoRect crop)
    {
        // Rounded and at least 1, so the width division below never divides by zero.
        double width = Math.Max(1, Math.Round(crop.Width));
        double height = Math.Max(1, Math.Round(crop.Height));
        // Neither mode enlarges. A 4000-wide crop with MaxWidth 1920 gives factor 0.48, so a 3000
        // height becomes 1440, while a 1000-wide crop keeps factor 1.
        double factor = ByWidth ? Math.Min(1, Math.Max(1, MaxWidth) / width) : Math.Clamp(Percent, 1, 100) / 100.0;
        return ((int)Math.Max(1, Math.Round(width * factor)), (int)Math.Max(1, Math.Round(height * factor)));
    }

    /// <summary>
    /// Any other format falls back to ".png".
    /// </summary>
    public static string ExtensionOf(PhotoFormat format) => format switch
    {
        PhotoFormat.Jpeg => ".jpg",
        PhotoFormat.Webp => ".webp",
        _ => ".png"
    };
}

/// <summary>Save-time name policy: next numbered sibling, original name untouched.</summary>
public static class PhotoSaveName
{
    /// <summary>
    /// The next free names: photo-edited, photo-edited-2, … Never the original filename,
    /// so saving can't overwrite the photo being edited.
    /// </summary>
    public static string Next(string original, PhotoFormat format, Func<string, bool> exists)
    {
        string folder = Path.GetDirectoryName(original) ?? "";
        string stem = Path.GetFileNameWithoutExtension(original) + "-edited";
        string extension = PhotoOutput.ExtensionOf(format);

        // The original is skipped by a case-insensitive match even when exists reports it free.
        return Numbered(folder, stem, extension)
            .First(path => !exists(path) && !string.Equals(path, original, StringComparison.OrdinalIgnoreCase));
    }

    public static IEnumerable<string> Numbered(string folder, string stem, string extension)
    {
        // Endless, so callers must stop it, as Next does with First. It yields stem.ext, then
        // stem-2.ext, stem-3.ext, and so on.
        for (int n = 1;; n++)
            yield return Path.Combine(folder, n == 1 ? stem + extension : $"{stem}-{n}{extension}");
    }
}
