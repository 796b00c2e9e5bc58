/*
 * Runs two ONNX Runtime sessions, a face detector and a landmark model, with every tensor bound
 * once to preallocated float arrays. The constructor opens both sessions and wraps the input and
 * output arrays as OrtValues. It records each disposable in _owned, so a failing constructor and
 * Dispose both release them newest first. Landmarks answers false until a face is held, then
 * either refines the previous track or re-seeds it from the five points. OnnxRuntimeFiles loads
 * the native runtime found beside the models at most once per process.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using GenieTake.Core;
using GenieTake.Core.Persona;
using GenieTake.Engine.Persona;
using Microsoft.ML.OnnxRuntime;

namespace GenieTake.Engine;

/// <summary>Face sensor over ONNX models: an SCRFD detector finds the face and its five
/// points; a LivePortrait landmark pass tracks the face's landmarks, re-acquiring from the
/// five points when the track leaves the face. Non-finite landmarks fail the pass.</summary>
internal sealed partial class OnnxFaceSensor : IFaceSensor
{
    private const int DetectorSize = 320;
    private static readonly string[] Files = [PersonaFiles.Detector, PersonaFiles.Landmark];

    /// <summary>
    /// Returns null when both model files exist, else a message naming each absent one, joined by
    /// "and".
    /// </summary>
    public static string? Missing(string folder)
    {
        var missing = Files.Where(f => !File.Exists(Path.Combine(folder, f))).ToArray();
        return missing.Length == 0 ? null : $"Needs the face models: {string.Join(" and ", missing)} in {folder}";
    }

    public static OnnxFaceSensor Load(string folder)
    {
        if (Missing(folder) is { } reason)
        {
            throw new FileNotFoundException(reason);
        }
        // The native runtime beside the models is loaded before any session is opened.
        OnnxRuntimeFiles.LoadBeside(folder);
        return new OnnxFaceSensor(folder);
    }

    /// <summary>
    /// Copies the held five points only while a face is held; otherwise the span is untouched.
    /// </summary>
    public bool FivePoints(Span<Vector2> five)
    {
        if (_face is null)
        {
            return false;
        }
        _five.CopyTo(five);
        return true;
    }

    public bool Landmarks(ReadOnlySpan<byte> frame, Span<Vector2> landmarks)
    {
        if (_face is not { } detected)
        {
            return false;
        }
        var image = new ReadOnlyNv12Image(frame, SourceSize.Width, SourceSize.Height);
        // If the last pass succeeded and the track still lies on the detected face, one pass at
        // scale 1.5 refines it. Otherwise a wider crop (scale 3) from the five points seeds the
        // track, then a 1.5 pass tightens it. Any failed pass leaves _tracking false, forcing a
        // re-seed next call.
        _tracking = _tracking && CropGeometry.TrackIsOnFace(_track, detected)
                ? Pass(image, _track, 1.5)
                : Pass(image, _five, 3) && Pass(image, _track, 1.5);
        if (_tracking)
        {
            // The caller's span is written only on success.
            _track.CopyTo(landmarks);
        }
        return _tracking;
    }

    private bool Pass(ReadOnlyNv12Image image, ReadOnlySpan<Vector2> points, double scale)
    {
        Affine2x3 crop = default;
        // When no crop matrix can be formed, the model is not run and _track keeps its previous
        // points.
        if (!CropGeometry.TryCropMatrix(points, CropGeometry.LandmarkSize, scale, CropGeometry.LandmarkVerticalOffset, true, out crop))
        {
            return false;
        }
        PersonaTensor.FromNv12Crop(image, crop, CropGeometry.LandmarkSize, _landmarkInput);
        _landmark.Run(_run);
        // Results land in a stack buffer first, so a pass rejected for non-finite points leaves
        // _track unchanged.
        Span<Vector2> candidate = stackalloc Vector2[CropGeometry.LandmarkPointCount];
        CropGeometry.LandmarksFromModel(_landmarkOutput, crop, candidate);
        foreach (var point in candidate)
        {
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
            {
                return false;
            }
        }
        candidate.CopyTo(_track);
        return true;
    }

    private readonly ScrfdInput _scrfd = new(SourceSize.Width, SourceSize.Height, DetectorSize);
    private readonly ScrfdDecoder _decoder = new(DetectorSize, 0.5f, 0.4f);
    private readonly List<IDisposable> _owned = [];
    private readonly float[][] _detectorOutputs;
    /// <summary>
    /// Laid out as one NCHW image of three channels, matching the shape bound below.
    /// </summary>
    private readonly float[] _detectorInput = new float[3 * DetectorSize * DetectorSize];
    private readonly float[] _landmarkInput = new float[3 * CropGeometry.LandmarkSize * CropGeometry.LandmarkSize];
    private readonly float[] _landmarkOutput = new float[CropGeometry.LandmarkCoordinateCount];
    private readonly Call _detector;
    private readonly Call _landmark;
    private readonly RunOptions _run = new();
    private readonly Vector2[] _five = new Vector2[PersonaTensor.FivePointCount];
    private readonly Vector2[] _track = new Vector2[CropGeometry.LandmarkPointCount];
    private FaceBox? _face;
    private bool _tracking;

    private OnnxFaceSensor(string folder)
    {
        try
        {
            using var options = new SessionOptions
            {
                IntraOpNumThreads = 2,
                InterOpNumThreads = 1,
            };
            var detector = Own(OnnxSessions.Open(Path.Combine(folder, PersonaFiles.Detector), options));
            var landmark = Own(OnnxSessions.Open(Path.Combine(folder, PersonaFiles.Landmark), options));
            // For strides 8, 16 and 32 the grid is 40x40, 20x20 and 10x10 cells, with two entries
            // per cell: 3200, 800 and 200.
            var scales = new[] { 8, 16, 32 }.Select(s => DetectorSize / s * (DetectorSize / s) * 2).ToArray();
            var outputs = new List<float[]>();
            // Outputs are grouped by width: one value per entry for each stride, then four, then
            // ten (five x,y pairs).
            outputs.AddRange(scales.Select(n => new float[n]));
            outputs.AddRange(scales.Select(n => new float[n * 4]));
            outputs.AddRange(scales.Select(n => new float[n * 10]));
            _detectorOutputs = outputs.ToArray();
            // Output i is shaped [n,1] for i<3, [n,4] for i<6, else [n,10]. These are paired by
            // position with the model's output names in metadata order.
            _detector = new Call(detector,
                [Value(_detectorInput, 1, 3, DetectorSize, DetectorSize)],
                [.. _detectorOutputs.Select((o, i) => Value(o, o.Length / (i < 3 ? 1 : i < 6 ? 4 : 10), i < 3 ? 1 : i < 6 ? 4 : 10))],
                [.. detector.OutputMetadata.Keys]);
            // Binds only the output whose second dimension is 406. First throws when none matches,
            // and the catch then releases what was opened.
            var landmarkOutput = landmark.OutputMetadata.First(o => o.Value.Dimensions is [_, 406]).Key;
            _landmark = new Call(landmark,
                [Value(_landmarkInput, 1, 3, CropGeometry.LandmarkSize, CropGeometry.LandmarkSize)],
                [Value(_landmarkOutput, 1, _landmarkOutput.Length)],
                [landmarkOutput]);
        }
        catch
        {
            // Releases everything Own recorded so far before rethrowing.
            Dispose();
            throw;
        }
    }

    private T Own<T>(T disposable)
        where T : IDisposable
    {
        _owned.Add(disposable);
        return disposable;
    }

    /// <summary>
    /// The tensor views the managed array, so filling inputs and reading outputs needs no copies.
    /// </summary>
    private OrtValue Value(float[] data, params long[] shape) => Own(OrtValue.CreateTensorValueFromMemory(data, shape));

    private sealed class Call(
        InferenceSession session,
        OrtValue[] inputs,
        OrtValue[] outputs,
        string[] outputNames)
    {
        /// <summary>
        /// Input names are taken in metadata order and paired with inputs by position.
        /// </summary>
        public void Run(RunOptions run) => session.Run(run, _inputNames, inputs, outputNames, outputs);

        private readonly string[] _inputNames = [.. session.InputMetadata.Keys];
    }

    public void Dispose()
    {
        // Released in reverse, so tensors created after a session go before it.
        for (var i = _owned.Count; i-- > 0;)
        {
            _owned[i].Dispose();
        }
        _owned.Clear();
        _run.Dispose();
    }
}

internal static class OnnxRuntimeFiles
{
    public const string Runtime = "onnxruntime.dll";
    private static readonly Lock Gate = new();
    private static bool _loaded;

    public static void LoadBeside(string folder)
    {
        var library = Path.Combine(folder, Runtime);
        // The lock makes the check-and-load atomic across threads.
        using var _ = Gate.EnterScope();
        // Does nothing when the folder holds no runtime library.
        if (_loaded || !File.Exists(library))
        {
            return;
        }
        NativeLibrary.Load(library);
        // Set only after a successful load, so a throwing load is tried again on the next call.
        _loaded = true;
    }
}
