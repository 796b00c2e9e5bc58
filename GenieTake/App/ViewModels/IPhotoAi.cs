using System;
using System.Threading.Tasks;
using GenieTake.Core;
using GenieTake.Core.Photo;

namespace GenieTake.App.ViewModels;

/// <summary>The two networks behind Background removal and Area removal.</summary>
public enum PhotoAiTool
{
    /// <summary>The person model: the backdrop goes, the person stays.</summary>
    RemoveBackground,

    /// <summary>What is marked goes.</summary>
    RemoveArea,
}

/// <summary>One download per tool for the lifetime of the application rather than one per window.</summary>
public interface IPhotoAi
{
    /// <param name="progress">0..1.</param>
    Task<Result<string>> DownloadAsync(PhotoAiTool tool, IProgress<double>? progress);

    /// <summary>Reads the model into memory and says it is ready.</summary>
    Task<IPhotoRemover> LoadAsync(PhotoAiTool tool, string modelPath);
}

/// <summary>
/// Comes from LoadAsync. Disposing frees the model held in memory.
/// </summary>
public interface IPhotoRemover : IDisposable
{
    /// <summary>
    /// The mask marks where the tool acts on these pixels.
    /// </summary>
    Task<byte[]> RemoveAsync(PhotoPixels pixels, byte[] mask);
}
