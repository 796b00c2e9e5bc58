namespace GenieTake.Core.Audio;

/// <summary>How a capturer encodes one sample.</summary>
public enum SampleEncoding
{
    Int16,

    /// <summary>Three bytes, little-endian, two's complement.</summary>
    Int24,

    /// <summary>A 32-bit integer.</summary>
    Int32,
    /// <summary>
    /// Four bytes, through the switch's default arm.
    /// </summary>
    Float32,

    Unknown8Bit,
}

/// <summary>
/// A stream's PCM layout: the rate, channel count and sample encoding of what a capturer
/// delivers.
/// </summary>
public readonly record struct PcmFormat(int SampleRate, int Channels, SampleEncoding Encoding)
{
    /// <summary>Bytes one sample of one channel occupies in the encoded stream.</summary>
    public int BytesPerSample => Encoding switch
    {
        SampleEncoding.Int16 => 2,
        SampleEncoding.Int24 => 3,
        SampleEncoding.Unknown8Bit => 1,
        _ => 4,
    };

    /// <summary>
    /// Int24 stereo gives 3 × 2 = 6 bytes.
    /// </summary>
    public int BytesPerFrame => BytesPerSample * Channels;

    public override string ToString() => $"{SampleRate} Hz, {Channels} ch, {Encoding}";
}
