using System.Net.Http;

using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Photo;

using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>The Photo app's two models run in ONNX Runtime's CoreML ExecutionProvider, on the
/// Apple device it chooses, and on the CPU where CoreML cannot run them.</summary>
internal sealed class MacPhotoAi(Action<string> log) : IPhotoAi
{
    /// <summary>
    /// Any tool other than Background gets the Lama model.
    /// </summary>
    public Task<Result<string>> DownloadAsync(PhotoAiTool tool, IProgress<double>? progress) =>
        Task.Run(() => ModelDownloader.EnsureAsync(
            tool == PhotoAiTool.RemoveBackground ? PhotoModels.BiRefNet : PhotoModels.Lama,
            Http, progress: progress));

    /// <summary>
    /// Loading and the proving run happen on a pool thread. Background is proved with an all-zero
    /// image, and Area with a zero image and a zero mask.
    /// </summary>
    public Task<IPhotoRemover> LoadAsync(PhotoAiTool tool, string modelPath) => Task.Run(() => tool == PhotoAiTool.RemoveBackground
        ? (IPhotoRemover)new Background(Load(modelPath, "background removal", Background.Run))
        : new Area(Load(modelPath, "area removal", s =>
        {
            // Once at load, so a removal never waits on the first run.
            Area.Run(s, new float[Area.Size * Area.Size * 3],
                new float[Area.Size * Area.Size]);
        })));

    /// <remarks>HttpClient is safe for concurrent use, and a model is hundreds of megabytes: one
    /// shared connection pool for every download of this process.</remarks>
    private static readonly HttpClient Http = new();

    /// <summary>CoreML first and the CPU if it will not. The first CoreML run is proven with a
    /// dummy input.</summary>
    private Microsoft.ML.OnnxRuntime.InferenceSession Load(
        string modelPath, string name, Action<Microsoft.ML.OnnxRuntime.InferenceSession> prove)
    {
        // The compiled graph is cached next to the model, keyed by the file size and timestamp so a
        // model replaced on disk recompiles instead of running the last one's numbers.
        var info = new FileInfo(modelPath);
        if (!info.Exists)
        {
            throw new FileNotFoundException($"The {name} model is not at {modelPath}.", modelPath);
        }

        // Declared outside the try so a session built before a failed proving run can still be
        // disposed in the catch.
        Microsoft.ML.OnnxRuntime.InferenceSession? session = null;
        try
        {
            using var coreMl = new Microsoft.ML.OnnxRuntime.SessionOptions
            {
                LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL,
            };
            // ALL, not CPUAndGPU: the Neural Engine may be used too.
            coreMl.AppendExecutionProvider("CoreML", new Dictionary<string, string>
            {
                ["ModelFormat"] = "MLProgram",
                ["MLComputeUnits"] = "ALL",
                ["ModelCacheDirectory"] = Directory.CreateDirectory(Path.Combine(
                    PhotoModels.Folder, "coreml",
                    $"{Path.GetFileNameWithoutExtension(modelPath)}-{info.Length}-{info.LastWriteTimeUtc.Ticks}")).FullName,
            });
            session = new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, coreMl);
            // A model CoreML accepts at load can still fail on its first run. Running it here
            // moves that failure to load time, where the CPU fallback catches it.
            prove(session);
            log($"Photo: the {name} model runs on CoreML.");
            return session;
        }
        catch (Exception ex)
        {
            // The exact exception, for a case CoreML still will not run.
            session?.Dispose();
            log($"Photo: CoreML cannot run the {name} model "
                + $"({ex.GetType().Name}: {ex.Message}); it runs on the CPU.");
        }

        // The CPU session is not proved; a failure here reaches the caller.
        using var cpu = new Microsoft.ML.OnnxRuntime.SessionOptions
        {
            LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL,
        };
        return new Microsoft.ML.OnnxRuntime.InferenceSession(modelPath, cpu);
    }

    /// <remarks>One model instance, one inference at a time: the semaphore serialises the calls on
    /// the shared session.</remarks>
    private abstract class Remover(Microsoft.ML.OnnxRuntime.InferenceSession session) : IPhotoRemover
    {
        private readonly Microsoft.ML.OnnxRuntime.InferenceSession _session = session;
        private readonly SemaphoreSlim _one = new(1, 1);

        public abstract Task<byte[]> RemoveAsync(PhotoPixels pixels, byte[]? mask);

        protected async Task<byte[]> RunAsync(Func<Microsoft.ML.OnnxRuntime.InferenceSession, byte[]> work)
        {
            // Waited asynchronously, so a removal queued behind another does not block a thread.
            await _one.WaitAsync();
            try
            {
                return await Task.Run(() => work(_session));
            }
            finally
            {
                _one.Release();
            }
        }

        public void Dispose()
        {
            _session.Dispose();
            _one.Dispose();
        }
    }

    private sealed class Background(Microsoft.ML.OnnxRuntime.InferenceSession session) : Remover(session)
    {
        private const int Size = 1024;

        public override Task<byte[]> RemoveAsync(PhotoPixels pixels, byte[]? mask) => RunAsync(s =>
        {
            // 1024 × 1024 × 3 = 3,145,728 floats, laid out to match the [1, 3, 1024, 1024] tensor.
            var input = new float[Size * Size * 3];
            BackgroundMask.ModelInput(pixels.Bgra, pixels.Width, pixels.Height, input);
            byte[] alpha = BackgroundMask.Alpha(Run(s, input), pixels.Width, pixels.Height);
            return BackgroundMask.ApplyAlpha(pixels.Bgra, alpha);
        });

        public static void Run(Microsoft.ML.OnnxRuntime.InferenceSession session) =>
            Run(session, new float[Size * Size * 3]);

        private static float[] Run(Microsoft.ML.OnnxRuntime.InferenceSession session, float[] input)
        {
            var alpha = new float[Size * Size];
            using Microsoft.ML.OnnxRuntime.OrtValue image = Microsoft.ML.OnnxRuntime.OrtValue.CreateTensorValueFromMemory(
                input, [1, 3, Size, Size]);
            using Microsoft.ML.OnnxRuntime.OrtValue mask = Microsoft.ML.OnnxRuntime.OrtValue.CreateTensorValueFromMemory(
                alpha, [1, 1, Size, Size]);
            using var run = new Microsoft.ML.OnnxRuntime.RunOptions();
            // The first input and output are taken by position, so the model's tensor names are
            // not assumed.
            session.Run(run,
                [session.InputMetadata.Keys.First()], [image],
                [session.OutputMetadata.Keys.First()], [mask]);
            return alpha;
        }
    }

    private sealed class Area(Microsoft.ML.OnnxRuntime.InferenceSession session) : Remover(session)
    {
        internal const int Size = 512;

        public override Task<byte[]> RemoveAsync(PhotoPixels pixels, byte[]? mask)
        {
            // Area removal needs a mask. A null one fails here, before the call is queued.
            ArgumentNullException.ThrowIfNull(mask);
            return RunAsync(s =>
            {
                AreaBox? found = AreaMask.Box(mask, pixels.Width, pixels.Height);
                if (found is not AreaBox box)
                {
                    // With no box, the picture comes back unchanged, as a copy so the caller never
                    // gets its own buffer.
                    return pixels.Bgra.ToArray();
                }
                var crop = new float[Size * Size * 3];
                var cropMask = new float[Size * Size];
                AreaMask.ModelInput(pixels.Bgra, pixels.Width, pixels.Height, mask, box, crop, cropMask);
                float[] result = Run(s, crop, cropMask);
                return AreaMask.WriteBack(pixels.Bgra, pixels.Width, pixels.Height, mask, box, result);
            });
        }

        public static float[] Run(Microsoft.ML.OnnxRuntime.InferenceSession session, float[] image, float[] mask)
        {
            // The tensors wrap the managed arrays, so the session writes its output straight into
            // result.
            var result = new float[Size * Size * 3];
            using Microsoft.ML.OnnxRuntime.OrtValue imageIn = Microsoft.ML.OnnxRuntime.OrtValue.CreateTensorValueFromMemory(
                image, [1, 3, Size, Size]);
            using Microsoft.ML.OnnxRuntime.OrtValue maskIn = Microsoft.ML.OnnxRuntime.OrtValue.CreateTensorValueFromMemory(
                mask, [1, 1, Size, Size]);
            using Microsoft.ML.OnnxRuntime.OrtValue filter = Microsoft.ML.OnnxRuntime.OrtValue.CreateTensorValueFromMemory(
                result, [1, 3, Size, Size]);
            using var run = new Microsoft.ML.OnnxRuntime.RunOptions();
            // Unlike Background, the names are fixed: the model must take "image" and "mask" and
            // produce "output".
            session.Run(run, ["image", "mask"], [imageIn, maskIn], ["output"], [filter]);
            return result;
        }
    }
}
