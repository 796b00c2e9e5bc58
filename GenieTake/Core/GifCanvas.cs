namespace GenieTake.Core;

/// <summary>
/// The screen a GIF is composed onto, frame after frame, with the disposal rules GIF defines.
///
/// A GIF frame is not a picture: it is a rectangle placed somewhere on a logical screen,
/// its transparent pixels leave the screen exactly as they found it, and what it leaves
/// behind for the next frame is decided by its disposal method. The frames arrive here
/// already decoded to BGRA; this type only composes them.
/// </summary>
public sealed class GifCanvas
{
    /// <param name="bgra">A frame's pixels, straight 32-bit BGRA.</param>
    /// <param name="left">Where the frame's rectangle starts on the screen.</param>
    /// <param name="disposal">GIF 89a §23: 0 or 1 leave it, 2 clears it, 3 restores what it covered.</param>
    /// <remarks>The returned pixels are the screen itself and change on the next call.</remarks>
    public ReadOnlySpan<byte> Apply(ReadOnlySpan<byte> bgra, int width, int height, int left, int top, int disposal)
    {
        // The sizes are widened to long so a huge width times height cannot wrap round and pass;
        // any bytes beyond the frame are ignored.
        if (width < 1 || height < 1 || (long)bgra.Length < width * (long)height * 4)
        {
            throw new ArgumentException($"A {width}x{height} frame needs {width * (long)height * 4} bytes, got {bgra.Length}.", nameof(bgra));
        }

        // What the previous frame did, now that the next one is here to be drawn elsewhere.
        if (_pending.Mode == 2) // the rectangle it covered is background again
        {
            // _pending holds the clipped rectangle, so this clear always stays on the screen.
            for (var y = _pending.Top; y < _pending.Top + _pending.Height; y++)
            {
                _canvas.AsSpan((y * _width + _pending.Left) * 4, _pending.Width * 4).Clear();
            }
        }
        else if (_pending.Mode == 3) // what it covered is what the screen held before it
        {
            // _saved is filled before mode 3 is ever stored, and it holds the whole screen as it
            // was before that frame was drawn.
            _saved!.CopyTo(_canvas, 0);
        }

        // Clipping: on an 8-wide screen, a 10-wide frame at left -2 draws columns 0 to 8.
        var (x0, y0) = (Math.Max(left, 0), Math.Max(top, 0));
        var (x1, y1) = (Math.Min(left + width, _width), Math.Min(top + height, _height));
        if (x1 <= x0 || y1 <= y0)
        {
            // Entirely off the logical screen; legal, and it changes nothing.
            _pending = default;
            // Reset so the disposal just applied is not applied again on the next call.
            return _canvas;
        }

        // The snapshot is taken before drawing, which is the state the next call restores.
        if (disposal == 3)
        {
            _saved ??= new byte[_canvas.Length];
            _canvas.CopyTo(_saved, 0);
        }

        for (var y = y0; y < y1; y++)
        {
            // The source row is y - top and the source column x0 - left, so the part clipped away
            // is skipped.
            var from = bgra.Slice(((y - top) * width + x0 - left) * 4, (x1 - x0) * 4);
            var to = _canvas.AsSpan((y * _width + x0) * 4, (x1 - x0) * 4);

            for (var x = 0; x < from.Length; x += 4)
            {
                // Any nonzero alpha copies the whole pixel; there is no blending.
                if (from[x + 3] != 0) // transparent source pixels leave the screen as it is
                {
                    from.Slice(x, 4).CopyTo(to.Slice(x));
                }
            }
        }

        // Any disposal other than 2 or 3 leaves the pixels in place.
        _pending = (disposal, x0, y0, x1 - x0, y1 - y0);
        return _canvas;
    }

    public GifCanvas(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        (_width, _height) = (width, height);
        // checked makes an oversized screen throw OverflowException instead of allocating a short
        // buffer.
        _canvas = new byte[checked(width * height * 4)];
    }

    readonly int _width, _height;
    readonly byte[] _canvas;
    byte[]? _saved;
    (int Mode, int Left, int Top, int Width, int Height) _pending;
}
