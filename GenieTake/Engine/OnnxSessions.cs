using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;

namespace GenieTake.Engine;

/// <summary>
/// Where the engine's ONNX sessions are opened: on CoreML, the Mac's own accelerator, when it takes
/// the model, and otherwise on the CPU with the caller's options. What happened goes to <see cref="Log"/>.
/// </summary>
public static class OnnxSessions
{
    /// <summary>Where the sessions say which device runs them.</summary>
    public static Action<string> Log { get; set; } = _ => { };

    /// <summary>The app-data folder; CoreML's compiled models are cached under it.</summary>
    public static string? DataFolder { get; set; }

    /// <summary>A session over the model at <paramref name="path"/>. CoreML gets the threads the
    /// caller asked for; a model it will not take runs on the CPU with <paramref name="options"/>.</summary>
    public static InferenceSession Open(string path, SessionOptions options)
    {
        var name = Path.GetFileName(path);
        var clock = Stopwatch.StartNew();
        if (DataFolder is { } data)
        {
            try
            {
                using var coreMl = new SessionOptions
                {
                    IntraOpNumThreads = options.IntraOpNumThreads,
                    InterOpNumThreads = options.InterOpNumThreads,
                    LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL,
                };
                // The compiled graph is cached per model file, size and time, so a model replaced on
                // disk is compiled afresh.
                var model = new FileInfo(path);
                coreMl.AppendExecutionProvider("CoreML", new Dictionary<string, string>
                {
                    ["MLComputeUnits"] = "ALL",
                    ["ModelCacheDirectory"] = Directory.CreateDirectory(Path.Combine(data, "coreml",
                        $"{Path.GetFileNameWithoutExtension(path)}-{model.Length}-{model.LastWriteTimeUtc.Ticks}")).FullName,
                });
                var session = new InferenceSession(path, coreMl);
                Log($"ONNX: {name} runs on CoreML (opened in {clock.ElapsedMilliseconds} ms).");
                return session;
            }
            catch (Exception e) when (e is OnnxRuntimeException or EntryPointNotFoundException or NotSupportedException
                                      or IOException or UnauthorizedAccessException)
            {
                Log($"ONNX: CoreML cannot run {name} ({e.GetType().Name}: {e.Message}); it runs on the CPU.");
            }
        }

        // A failure here is the caller's: the model itself cannot be opened.
        var cpu = new InferenceSession(path, options);
        Log($"ONNX: {name} runs on the CPU (opened in {clock.ElapsedMilliseconds} ms).");
        return cpu;
    }
}
