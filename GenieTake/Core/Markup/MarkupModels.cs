using System;
using System.Collections.Generic;

namespace GenieTake.Core.Markup;

/// <summary>
/// Decides which frames head out to the guests, throttled and de-duplicated where they start.
/// </summary>
public sealed class MarkupPictures
{
    /// <summary> Least time between two frames sent. </summary>
    public static readonly TimeSpan Gap = TimeSpan.FromMilliseconds(200);

    public const int Width = 1280;
    public const int Quality = 60;
    private float _scale;
    private byte[] _sent;
    private (int Width, int Height) _size;
    private TimeSpan? _at;
    private bool _newcomer;

    public MarkupPictures(float scale = 1f) => _scale = scale;

    /// <summary>
    /// True when the next frame is eligible, by the clock.
    /// </summary>
    public bool Due(TimeSpan now) => _at is not { } at || now - at >= Gap;

    /// <summary>
    /// For a newcomer: the next due frame has to go out even if unchanged, and carries the aspect.
    /// Cleared once that frame has been offered.
    /// </summary>
    public void Admitted() => _newcomer = true;

    /// <summary>
    /// A failed send must not leave the frame in place, else we'd wait for markup to change before
    /// trying again; we clear this place so the next frame counts as new again.
    /// </summary>
    public void NotSent() { _sent = null; _size = default; }

    /// <summary>
    /// True when the frame should go out: it is due and has changed, changed size, or a newcomer
    /// is waiting. The aspect is set when the size changed or for a newcomer, else null.
    /// </summary>
    public bool Offer(ReadOnlySpan<byte> pixels, int width, int height, TimeSpan now, out string? aspect)
    {
        aspect = null;
        // A refused frame leaves the clock and the newcomer flag untouched, so the next due frame
        // still gets its chance.
        if (width <= 0 || height <= 0 || !Due(now)) return false;

        // The size starts at (0, 0), and NotSent resets it there, so the first frame after either
        // one always counts as changed and carries the aspect.
        var changed = _size != (width, height);
        if (!_newcomer && !changed && _sent is not null && pixels.SequenceEqual(_sent)) return false;
        if (changed || _newcomer) aspect = MarkupWire.Aspect(width, height, _scale);

        // Reuse the stored buffer when the length matches, so steady frames of one size allocate
        // nothing; the bytes are copied because the caller's span may be overwritten.
        if (_sent?.Length == pixels.Length) pixels.CopyTo(_sent);
        else _sent = pixels.ToArray();
        _size = (width, height);
        // The gap is measured from the last frame offered, not the last one tried.
        _at = now;
        _newcomer = false;
        return true;
    }
}

public sealed record MarkupGuest(int Id, string Name, GuestState State, InkColor? Color, bool CanDraw = true);

public sealed record MarkupNotice(int Guest, string Name, bool Removed, bool HasMarkup);

public sealed record GuestStroke(int Guest, InkColor Color, float Width, IReadOnlyList<InkPoint> Points,
    bool Fading = false);

public sealed record GuestText(int Guest, InkColor Color, InkPoint At, float Size, string Text);

public sealed record GuestPointer(int Guest, InkColor Color, string Name, InkPoint At);

public sealed record GuestWave(int Guest, InkColor Color, InkPoint At);
