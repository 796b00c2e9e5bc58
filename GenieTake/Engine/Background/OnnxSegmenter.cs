using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GenieTake.Engine.Background;

/// <summary>
/// The trained person-cut, run by ONNX Runtime. One frame in, one mask out, so it keeps to
/// the segmenter contract: nothing of its own across frames, nothing per frame that needs freeing
/// between runs, and the tensors it hands the runtime are this instance's own.
/// </summary>
public sealed class OnnxSegmenter : ISegmenter, IDisposable
{
    public const string ModelFile = "modnet.onnx";
    public const string Source = "https://huggingface.co/Xenova/modnet/resolve/main/onnx/model.onnx";

    private readonly InferenceSession _session;
    private readonly OrtValue _inputValue;
    private readonly OrtValue _outputValue;
    private readonly string[] _inputNames;
    private readonly string[] _outputNames;

    /// <summary>The reason the model is not there to run yet — never a crash anyone has to catch.</summary>
    public static string? Missing(string folder) =>
        File.Exists(Path.Combine(folder, ModelFile))
            ? null
            : $"Needs the background model {ModelFile} in {folder} (download it from {Source}).";

    /// <summary>
    /// The model inside its own folder, opened through <see cref="OnnxSessions"/>. The runtime's
    /// native files are loaded from beside the model first.
    /// </summary>
    public static ISegmenter Load(string folder)
    {
        // Checked first, so a missing model stops here with the readable reason, before any native
        // file is loaded.
        if (Missing(folder) is { } missing) throw new FileNotFoundException(missing);
        // Runs before the constructor, which is where the session gets opened.
        OnnxRuntimeFiles.LoadBeside(folder);
        return new OnnxSegmenter(Path.Combine(folder, ModelFile));
    }

    /// <summary>
    /// The options for the one run the pipeline keeps asking for — see <see cref="Segment"/>.
    /// </summary>
    private readonly RunOptions _run = new();

    /// <summary>
    /// NCHW layout: 3 × 160 × 256 = 122,880 floats in, and one 160 × 256 plane = 40,960 floats out.
    /// The shapes given in the constructor must match these lengths.
    /// </summary>
    private readonly float[] _input = new float[3 * 160 * 256];
    private readonly float[] _output = new float[160 * 256];

    private OnnxSegmenter(string path)
    {
        // A failure partway through leaves some fields null. Dispose tolerates that, so whatever
        // was opened is freed before the exception goes on.
        try
        {
            using SessionOptions options = new() { IntraOpNumThreads = 4, InterOpNumThreads = 1 };
            _session = OnnxSessions.Open(path, options);
            // Each list below binds one value, so the model must take exactly one input and give
            // exactly one output.
            _inputNames = [.. _session.InputMetadata.Keys];
            _outputNames = [.. _session.OutputMetadata.Keys];

            // These values wrap the two arrays for as long as they live, so the arrays must stay
            // these fields and never be replaced.
            _inputValue = OrtValue.CreateTensorValueFromMemory(_input,
                [1, 3, 160, 256]);
            _outputValue = OrtValue.CreateTensorValueFromMemory(_output,
                [1, 1, 160, 256]);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary><see cref="ISegmenter.Segment"/> — the pipeline's single call into the model.
    /// <para>
    /// Every run binds the inputs and the outputs to the same two buffers and copies the answer
    /// into <paramref name="alpha"/>. A throwaway <c>OrtValue</c> per tensor and an anonymous
    /// results collection per run is what the cold path was spent on: building them is a native
    /// round trip per call, and they land straight back in the finalizer queue. The tensors, their
    /// shape, and the names they go by are exactly the ones the model takes — the change is only
    /// where the bytes live between calls.
    /// </para>
    /// </summary>
    public void Segment(ReadOnlySpan<float> input, Span<float> alpha)
    {
        // This throws if input is longer than 122,880. A shorter input leaves the previous frame's
        // tail in the buffer.
        input.CopyTo(_input);
        // The OrtValues wrap exactly these arrays, so whatever sits in them when this runs is what
        // the model reads — and what it writes is still there when the span is handed on.
        _session.Run(_run, _inputNames, [_inputValue], _outputNames, [_outputValue]);
        // Copied out straight away because the next run overwrites the buffer. Alpha must hold at
        // least 40,960 floats or this throws.
        _output.CopyTo(alpha);
    }

    public void Dispose()
    {
        // The values are freed before the session and before the arrays they wrap.
        _inputValue?.Dispose();
        _outputValue?.Dispose();
        _run?.Dispose();
        _session?.Dispose();
    }
}
