/*
 * Adapts photo decoding, encoding and clipboard access to macOS by routing work through
 * MacPhotoCodec and Native. Decoding and encoding run on the thread pool. Copying encodes to PNG
 * first, then hands the bytes to the pasteboard. Reading prefers file URLs over PNG data.
 */
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;

namespace GenieTake.Mac;

/// <summary>
/// macOS <see cref="IPhotoImaging"/>.
/// </summary>
internal sealed class MacPhotoImaging : IPhotoImaging
{
    /// <summary>
    /// Selectors passed to Native.PhotoClipboardRead to choose which pasteboard flavor to fetch.
    /// </summary>
    private const int ClipboardPng = 0;
    private const int ClipboardFileUrls = 1;
    private const int ClipboardText = 2;

    public Task<PhotoPixels> DecodeAsync(string path)
    {
        return Task.Run(() => MacPhotoCodec.Decode(path));
    }

    public Task<byte[]> EncodeAsync(PhotoPixels pixels, PhotoFormat format, int quality)
    {
        return Task.Run(() => MacPhotoCodec.Encode(pixels, format, quality));
    }

    public async Task<uint> CopyToClipboardAsync(PhotoPixels pixels)
    {
        // Quality 100 is passed along with PNG. A negative count from the native write means
        // failure; otherwise the count becomes the returned value.
        byte[] png = await EncodeAsync(pixels, PhotoFormat.Png, 100);
        long count = Native.PhotoClipboardWritePng(png);
        if (count < 0)
            throw new InvalidOperationException("macOS did not take the picture onto the clipboard.");
        return (uint)count;
    }

    public async Task<PhotoPixels?> ReadClipboardAsync()
    {
        // File URLs first: the first one that can be opened is decoded from disk.
        byte[]? urls = Native.PhotoClipboardRead(ClipboardFileUrls);
        if (urls != null)
        {
            string? file = System.Text.Encoding.UTF8
                .GetString(urls)
                .Split('\n')
                .FirstOrDefault(PhotoViewModel.CanOpen);
            // If URLs are present but none can be opened, this returns null without falling back
            // to PNG data.
            return file is null ? null : await DecodeAsync(file);
        }

        byte[]? png = Native.PhotoClipboardRead(ClipboardPng);
        return png is null ? null : await Task.Run(() => MacPhotoCodec.Decode(png));
    }

    // NSPasteboard's own change counter.
    public uint ClipboardVersion => (uint)Native.PhotoClipboardVersion();

    public Task<string?> ReadClipboardTextAsync()
    {
        // Plain text straight off NSPasteboard.
        byte[]? utf8 = Native.PhotoClipboardRead(ClipboardText);
        return Task.FromResult(utf8 is null ? null : System.Text.Encoding.UTF8.GetString(utf8));
    }
}
