namespace GenieTake.Core;

/// <summary>
/// A Switch between the Live Stream and the Stand-In, as a small state
/// machine that the render loop ticks once a frame.
///
/// A Switch does not jump.  Asked for the Stand-In, it fades it in over
/// <see cref="Length"/> frames; asked for the Live Stream, it fades the
/// Stand-In down.
///
/// Requesting the Live Stream while the Stand-In is coming in reverses
/// from where the fade has got to, rather than first finishing the trip.
/// Requesting the Stand-In from the Live Stream starts the Clip from its
/// first frame.
/// </summary>
public sealed class BaseSourceSwitch
{
    /// <summary>
    /// Ranges from 0 to End, so a fade runs Length + 1 ticks and both ends are exact: 0 gives
    /// weight 0 and End gives weight 256.
    /// </summary>
    private int _position;  // 0 = Live Stream ... Length + 1 = Stand-In
    private int _direction; // 0 held, 1 fading in, -1 fading out
    private bool _startClip;

    public BaseSourceSwitch(int length = 15)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, 255);
        Length = length;
    }

    /// <summary>Frames the fade takes.</summary>
    public int Length { get; }

    private int End => Length + 1;

    /// <summary>
    /// A set direction wins over position, so the held states occur only at 0 or End. Direction is
    /// cleared only at those ends, or by a cancelled request at 0.
    /// </summary>
    public SwitchState State => _direction switch
    {
        > 0 => SwitchState.SwitchingToStandIn,
        < 0 => SwitchState.SwitchingToLive,
        _ => _position == 0 ? SwitchState.Live : SwitchState.StandIn,
    };

    public SwitchRequestResult RequestStandIn(bool clipReady)
    {
        if (State is SwitchState.StandIn or SwitchState.SwitchingToStandIn)
        {
            return SwitchRequestResult.AlreadyThere;
        }
        if (!clipReady)
        {
            return SwitchRequestResult.NoClipReady;
        }
        // A fresh start is flagged only when leaving the Live Stream outright. Reversing a
        // fade-out keeps the Clip where it was playing.
        _startClip = _position == 0;
        _direction = 1;
        return SwitchRequestResult.Accepted;
    }

    public SwitchRequestResult RequestLive(bool liveSourceAvailable)
    {
        if (State is SwitchState.Live or SwitchState.SwitchingToLive)
        {
            return SwitchRequestResult.AlreadyThere;
        }
        if (!liveSourceAvailable)
        {
            return SwitchRequestResult.LiveSourceUnavailable;
        }
        _direction = _position == 0 ? 0 : -1;
        if (_position == 0)
        {
            // Clears the start flag so the cancelled request does not restart the Clip on the next
            // Tick.
            _startClip = false;
        }
        return SwitchRequestResult.Accepted;
    }

    /// <summary>
    /// The Live Stream dropped out while the Switch was heading there, so
    /// the Switch comes back to the Stand-In rather than stopping halfway.
    /// </summary>
    public void LiveSourceLost()
    {
        if (State == SwitchState.SwitchingToLive)
        {
            _direction = 1;
        }
    }

    /// <summary>Advances the fade by one frame and returns the state, the
    /// Stand-In's weight in 256ths, and whether the Clip starts now.</summary>
    public SwitchFrame Tick()
    {
        // The clamp keeps position in range, and stopping at an end turns the fade into a held
        // state.
        _position = Math.Clamp(_position + _direction, 0, End);
        if (_position == 0 || _position == End)
        {
            _direction = 0;
        }
        // Read and cleared here, so the start is reported on exactly one frame.
        bool startClip = _startClip;
        _startClip = false;
        // Rounded to the nearest 256th. With Length 15, End is 16, and position 8 gives (2048 + 8)
        // / 16 = 128.
        return new SwitchFrame(State, (_position * 256 + End / 2) / End, startClip);
    }
}
