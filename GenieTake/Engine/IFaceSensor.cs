/*
 * Face sensor contract: find a frame's face box, then optionally report five points or landmarks.
 */
using GenieTake.Core.Persona;

namespace GenieTake.Engine;

public interface IFaceSensor : IDisposable
{
    FaceBox? Detect(ReadOnlySpan<byte> frame);
    bool FivePoints(Span<System.Numerics.Vector2> five) => false;
    bool Landmarks(ReadOnlySpan<byte> frame, Span<System.Numerics.Vector2> landmarks);
}
