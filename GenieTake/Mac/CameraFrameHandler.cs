/*
 * Callback taking y and uv planes with strides, plus frame width and height.
 */
using System;

namespace GenieTake.Mac
{
    public delegate void CameraFrameHandler(ReadOnlySpan<byte> y, int yStride, ReadOnlySpan<byte> uv, int uvStride, int width, int height);
}
