namespace GenieTake.Core.Photo;

/// <summary>
/// The models the picture editor can download, and where they go.
///
/// The hashes are what make a downloaded file ours: the two models come from different people and different servers, and
/// neither should be switched out underneath us.
/// </summary>
public static class PhotoModels
{
    /// <summary>Where downloaded models live - beside the app, never inside it, so an update doesn't remove them.</summary>
    public static string Folder => Path.Combine(AppDataFolder.Current, "Models");

    /// <summary>
    /// A property, not a field, so each read builds a fresh record and picks up Folder as it stands
    /// then. Size only drives progress when the server sends no length; the hash decides.
    /// </summary>
    public static ModelFile BiRefNet => new(
        "the background removal model",
        new Uri("https://github.com/danielgatis/rembg/releases/download/v0.0.0/BiRefNet_dynamic-1024x1024.onnx"),
        "aa3c17882a27f079fafa7655cf50e83b9e6e067d6c6fa4cbc3524ae441da0bd7",
        Size: 972495971,
        System.IO.Path.Combine(Folder, "birefnet-dynamic-1024.onnx"));

    /// <summary>
    /// The file name on disk needn't match the one served: the download is moved to this path only
    /// after its hash matches.
    /// </summary>
    public static ModelFile Lama => new(
        "the area removal model",
        new Uri("https://huggingface.co/Carve/LaMa-ONNX/resolve/c3c0c9e468934d62e79c329e35d82dd09ff8c444/lama_fp32.onnx"),
        "1faef5301d78db7dda502fe59966957ec4b79dd64e16f03ed96913c7a4eb68d6",
        Size: 208044816,
        System.IO.Path.Combine(Folder, "lama-fp32-512.onnx"));
}
