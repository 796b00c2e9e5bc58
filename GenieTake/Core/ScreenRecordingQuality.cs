namespace GenieTake.Core;

/// <summary>
/// The recording's video bitrate, and the file size it works out to.
///
/// Worked out from fixed numbers rather than estimated, as plain arithmetic with
/// no platform code in it, so a test can assert the settings it produces.
/// </summary>
public static class ScreenRecordingQuality
{
    /// <summary>
    /// What a recording is encoded with when nobody asks for something else.
    /// </summary>
    public const RecordingQuality Default = RecordingQuality.Balanced;

    /// <summary>
    /// The AAC bit rate the recording's sound is encoded at.
    /// </summary>
    public const uint AudioBitsPerSecond = 192_000;

    /// <summary>
    /// The factor the encoder's actual video rate is taken to exceed its target by
    /// when estimating a file's size.
    /// </summary>
    public const double Overshoot = 1.15;

    /// <summary>
    /// The pixel count of a 1920x1080 frame, the size the per-quality rates are
    /// defined at.
    /// </summary>
    private const double ReferencePixels = 1920.0 * 1080;

    /// <summary>
    /// The video bit rate for a recording: the quality's rate at 1920x1080, scaled
    /// by the recording's pixel count against that, and half again above 30 fps.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="quality"/> is not a value <see cref="RecordingQuality"/> defines,
    /// or a dimension or the frame rate is not positive.
    /// </exception>
    public static uint Bitrate(RecordingQuality quality, int width, int height, int fps)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fps);

        // These are the rates at 1920x1080. Every other size scales linearly from them.
        var perPixel = quality switch
        {
            RecordingQuality.Small => 3_000_000,
            RecordingQuality.Balanced => 6_000_000,
            RecordingQuality.High => 12_000_000,
            _ => throw new ArgumentOutOfRangeException(
                nameof(quality), quality, "Unknown recording quality."),
        };
        // There are only two frame-rate steps. Up to 30 fps uses the base rate, and anything
        // above, whether 31 or 120, uses 1.5 times it. Balanced at 3840x2160 and 60 fps gives
        // 6,000,000 x 4 x 1.5 = 36,000,000.
        var bitsPerSecond = perPixel * ((double)width * height / ReferencePixels)
                          * (fps > 30 ? 1.5 : 1);

        // At least 1, so a very small frame never asks for a zero bitrate.
        return (uint)Math.Max(1, Math.Round(bitsPerSecond));
    }

    /// <summary>
    /// A 10-minute recording's size in bytes: the video rate times
    /// <see cref="Overshoot"/>, plus the sound's rate if there is sound, over 600 s.
    /// </summary>
    public static long EstimateBytesPer10Minutes(RecordingQuality quality, int width, int height, int fps, bool withAudio)
    {
        var bitsPerSecond = Bitrate(quality, width, height, fps);
        // Overshoot applies to video only. Balanced at 1920x1080 and 30 fps, with sound, gives
        // (6,900,000 + 192,000) / 8 = 886,500 bytes a second, or 531,900,000 over 600 s.
        var bytesPerSecond = (bitsPerSecond * Overshoot + (withAudio ? AudioBitsPerSecond : 0)) / 8;
        return (long)Math.Round(bytesPerSecond * 600);
    }
}
