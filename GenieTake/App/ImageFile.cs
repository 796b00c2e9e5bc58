using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace GenieTake.App;

/// <summary>Picture files read for the screen.</summary>
internal static class ImageFile
{
    /// <summary>
    /// Opens a picture file for a thumbnail. The image that reads it decodes it at the size it asks
    /// for, so the whole picture is never kept.
    /// </summary>
    public static Task<IRandomAccessStream> OpenThumbnailAsync(string path) =>
        Task.Run(() => File.OpenRead(path).AsRandomAccessStream());
}
