/*
 * Record pairing a pixel buffer with its width, height and row stride.
 */
using System.Runtime.CompilerServices;
using GenieTake.Core;

namespace GenieTake.Engine;

public sealed record OverlayBitmap(byte[] Pixels, int Width, int Height, int Stride);
