/*
 * Immutable BGRA pixel buffer with its width and height.
 */
namespace GenieTake.App;

internal sealed record CaptureThumbnail(byte[] Bgra, int Width, int Height);
