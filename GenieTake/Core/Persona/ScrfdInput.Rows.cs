namespace GenieTake.Core.Persona;

public sealed partial class ScrfdInput
{
    /// <summary>
    /// Output row <paramref name="yy"/> filtered down the frame by the vertical taps: the luma
    /// into <see cref="_lumaRow"/> and the interleaved Cb/Cr pairs into <see cref="_chromaRow"/>,
    /// one float per frame column. A luma row r takes its chroma from chroma row r / 2.
    /// </summary>
    private void Rows(ReadOnlyNv12Image frame, int yy)
    {
        Span<float> luma = _lumaRow, chroma = _chromaRow;
        luma.Clear();
        chroma.Clear();
        int taps = _yTaps.Count;
        for (int t = 0; t < taps; t++)
        {
            float weight = _yTaps.Weight[yy * taps + t];
            // Padding taps carry no weight.
            if (weight == 0) continue;
            int row = _yTaps.Index[yy * taps + t];
            ReadOnlySpan<byte> y = frame.Luma.Slice(row * frame.LumaStride, _frameWidth);
            ReadOnlySpan<byte> c = frame.Chroma.Slice(row / 2 * frame.ChromaStride, _frameWidth);
            for (int x = 0; x < _frameWidth; x++)
            {
                luma[x] += weight * y[x];
                chroma[x] += weight * c[x];
            }
        }
    }
}
