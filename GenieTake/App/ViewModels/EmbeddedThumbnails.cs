namespace GenieTake.App.ViewModels;

/// <summary>Thumbnails kept inside a saved project, as the text of a data URL.</summary>
public static class EmbeddedThumbnails
{
    public static string Encode(byte[] image) => Convert.ToBase64String(image);
}
