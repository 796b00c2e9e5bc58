using GenieTake.Core.Persona;

namespace GenieTake.Engine;

internal sealed partial class OnnxFaceSensor
{
    /// <summary>
    /// Runs the SCRFD detector over the frame and keeps its most certain face, with the face's five
    /// points for <see cref="FivePoints"/> and <see cref="Landmarks"/>; null, and the track dropped,
    /// when there is no face.
    /// </summary>
    public FaceBox? Detect(ReadOnlySpan<byte> frame)
    {
        _scrfd.Prepare(new ReadOnlyNv12Image(frame, SourceSize.Width, SourceSize.Height), _detectorInput);
        _detector.Run(_run);
        var o = _detectorOutputs;
        var faces = _decoder.Decode(o[0], o[1], o[2], o[3], o[4], o[5], o[6], o[7], o[8], _scrfd.Scale);
        if (faces.IsEmpty)
        {
            _face = null;
            _tracking = false;
            return null;
        }
        // The decoder lists the faces most certain first.
        var best = faces[0];
        for (var i = 0; i < _five.Length; i++)
        {
            _five[i] = best.Landmarks[i];
        }
        _face = best.Box;
        return _face;
    }
}
