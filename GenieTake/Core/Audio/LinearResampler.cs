namespace GenieTake.Core.Audio;

/// <summary>Linear interpolation from a device's rate onto <see cref="AudioClock.SampleRate"/>, stereo throughout.</summary>
public sealed class LinearResampler(int inputRate)
{
    /// <summary>Next output frame, and how many input frames came before the current buffer.</summary>
    long _out, _in;

    /// <summary>The last input frame, carried across buffers so interpolation never restarts mid-stream.</summary>
    float _lastL, _lastR;

    public int InputRate => inputRate;

    /// <summary>An upper bound on what <see cref="Process"/> emits into <paramref name="inputFrames"/>.</summary>
    public int MaxOutputFrames(int inputFrames) =>
        inputFrames <= 0 ? 0 : (int)((long)inputFrames * AudioClock.SampleRate / inputRate + 2);

    /// <summary>Returns the output frames written into <paramref name="output"/>.</summary>
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        // The rate is checked here, since a negative or zero rate passes the constructor.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputRate);

        int inputFrames = input.Length / AudioClock.Channels;
        int written = 0;

        while (true)
        {
            // Output frame n sits at input position n × inputRate / 48 000. At 44 100 Hz, frame 1
            // falls at 0.91875: index 0, fraction 0.91875.
            long numerator = _out * inputRate;
            long at = numerator / AudioClock.SampleRate;
            float fraction = (numerator % AudioClock.SampleRate) / (float)AudioClock.SampleRate;
            long within = at - _in;

            // One behind the buffer still has the frame it interpolates towards.
            if (within + 1 >= inputFrames || within < -1) break;

            if (written * AudioClock.Channels + 1 >= output.Length)
                throw new ArgumentException($"The output holds {output.Length / AudioClock.Channels} frames; more are due.", nameof(output));

            (float l, float r) = within < 0
                ? (_lastL, _lastR)
                : (input[(int)within * AudioClock.Channels], input[(int)within * AudioClock.Channels + 1]);

            int next = (int)(within + 1) * AudioClock.Channels;
            output[written * AudioClock.Channels] = l + (input[next] - l) * fraction;
            output[written * AudioClock.Channels + 1] = r + (input[next + 1] - r) * fraction;

            written++;
            _out++;
        }

        // An empty buffer keeps the carried frame and the input count as they were.
        if (inputFrames > 0)
        {
            _lastL = input[(inputFrames - 1) * AudioClock.Channels];
            _lastR = input[(inputFrames - 1) * AudioClock.Channels + 1];
            _in += inputFrames;
        }

        return written;
    }

    /// <summary>
    /// The next buffer's first frame becomes input frame 0 again.
    /// </summary>
    public void Reset()
    {
        _out = 0;
        _in = 0;
    }
}
