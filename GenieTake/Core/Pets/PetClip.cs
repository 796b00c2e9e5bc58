using System.Numerics;

namespace GenieTake.Core.Pets;

/// <summary>
/// One channel of one body part, played as keys in time.
/// </summary>
public sealed class Track
{
    private readonly Key[] _keys;

    /// <param name="keys">At least one, in strictly increasing time.</param>
    public Track(string part, PoseChannel channel, IReadOnlyList<Key> keys)
    {
        if (keys.Count == 0)
            throw new ArgumentException($"Track {part}.{channel} has no keys.", nameof(keys));
        for (var i = 1; i < keys.Count; i++)
            if (!(keys[i].TimeMs > keys[i - 1].TimeMs))
                throw new ArgumentException(
                    $"Track {part}.{channel}: keys must be in strictly increasing time ({keys[i - 1].TimeMs} then {keys[i].TimeMs} ms).",
                    nameof(keys));

        Part = part;
        Channel = channel;
        _keys = keys.ToArray();
    }

    /// <summary>The body part this track moves.</summary>
    public string Part { get; }

    /// <summary>Which channel of that part.</summary>
    public PoseChannel Channel { get; }

    /// <summary>
    /// The channel's value at <paramref name="ms"/>. Before the first key
    /// it holds the first value, after the last it holds the last: a clip
    /// can stop short of its duration and still hold.
    /// </summary>
    public float ValueAt(double ms)
    {
        if (ms <= _keys[0].TimeMs)
            return _keys[0].Value;

        for (var i = 1; i < _keys.Length; i++)
        {
            var before = _keys[i - 1];
            var after = _keys[i];
            // A time equal to a key moves on to the next segment, where t is 0 and gives that
            // key's value exactly.
            if (ms >= after.TimeMs)
                continue;

            var t = (ms - before.TimeMs) / (after.TimeMs - before.TimeMs);
            t = after.Ease switch
            {
                Ease.Linear => t,
                // Hold keeps the earlier value until this key is reached.
                Ease.Hold => 0,
                _ => t * t * (3 - 2 * t)
            };
            return (float)(before.Value + (after.Value - before.Value) * t);
        }

        return _keys[^1].Value;
    }
}

/// <summary>A named animation of a rig's parts, played over the rest pose.</summary>
public sealed class PetClip
{
    private const float Tolerance = 1e-4f;
    private readonly Track[] _tracks;

    /// <param name="durationMs">How long the clip plays, in milliseconds.</param>
    public PetClip(string name, double durationMs, IReadOnlyList<Track> tracks)
    {
        // Written as !(> 0) so that NaN is rejected too.
        if (!(durationMs > 0))
            throw new ArgumentException($"Clip {name} needs a duration above 0 ms.", nameof(durationMs));

        Name = name;
        DurationMs = durationMs;
        _tracks = tracks.ToArray();
    }

    /// <summary>What the clip is called, for example walk right.</summary>
    public string Name { get; }

    /// <summary>How long the clip is, in milliseconds.</summary>
    public double DurationMs { get; }

    /// <summary>
    /// The posed parts at a moment of the clip. Every part starts at its
    /// rest value and a track overrides the channel it targets, so a track
    /// that never fires leaves the rest pose in place.
    /// </summary>
    public IReadOnlyDictionary<string, PartPose> PoseAt(double ms, IReadOnlyDictionary<string, PartPose> rest)
    {
        // Copying keeps the caller's rest pose unchanged. When two tracks target the same part and
        // channel, the later track wins.
        var pose = new Dictionary<string, PartPose>(rest);
        foreach (var track in _tracks)
        {
            if (!pose.TryGetValue(track.Part, out var part))
                throw new ArgumentException(
                    $"Clip {Name} moves part \"{track.Part}\", which the rig does not have.",
                    nameof(rest));

            var value = track.ValueAt(ms);
            pose[track.Part] = track.Channel switch
            {
                PoseChannel.Rotation => part with { RotationDegrees = value },
                PoseChannel.OffsetX => part with { Offset = part.Offset with { X = value } },
                PoseChannel.OffsetY => part with { Offset = part.Offset with { Y = value } },
                PoseChannel.ScaleX => part with { Scale = part.Scale with { X = value } },
                PoseChannel.ScaleY => part with { Scale = part.Scale with { Y = value } },
                _ => part with { Opacity = value },
            };
        }

        return pose;
    }

    /// <summary>The times of the frames the clip is drawn on, at a fixed rate. Always at least one, because a clip that lasted no longer than one frame would play no frame at all.</summary>
    public static IReadOnlyList<double> FrameTimes(double durationMs, int fps)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(fps, 1);
        // Subtracting 1e-9 stops float noise from adding a frame when the duration is an exact
        // multiple: 1000 ms at 30 fps gives 30 frames, 0 to 966.67 ms, while 50 ms gives ceil(1.5)
        // = 2 frames. A zero or negative duration still gives one frame.
        var count = Math.Max(1, (int)Math.Ceiling(durationMs * fps / 1000.0 - 1e-9));
        return [.. Enumerable.Range(0, count).Select(i => i * 1000.0 / fps)];
    }

    /// <summary>
    /// The frame times at which the clip's pose is the rest pose.
    /// </summary>
    public IReadOnlyList<double> RestFrameTimes(IReadOnlyDictionary<string, PartPose> rest, int fps)
        => [.. FrameTimes(DurationMs, fps).Where(t => FirstDifference(PoseAt(t, rest), rest) is null)];

    /// <summary>Success when the clip starts and ends at its rest pose.</summary>
    public Result CheckStartsAndEndsAtRest(IReadOnlyDictionary<string, PartPose> rest)
    {
        var first = FirstDifference(PoseAt(0, rest), rest);
        if (first is not null)
            return Result.Fail($"Clip {Name} does not start at rest: {first} is moved.");
        // FrameTimes never reaches DurationMs, so the end is checked here, where every track holds
        // its last value.
        var last = FirstDifference(PoseAt(DurationMs, rest), rest);
        if (last is not null)
            return Result.Fail($"Clip {Name} does not end at rest: {last} is moved.");
        return Result.Success;
    }

    private static string? FirstDifference(
        IReadOnlyDictionary<string, PartPose> pose,
        IReadOnlyDictionary<string, PartPose> rest)
        => rest.FirstOrDefault(r => !Near(pose[r.Key], r.Value)).Key;

    private static bool Near(PartPose a, PartPose b)
        => Math.Abs(a.RotationDegrees - b.RotationDegrees) < Tolerance
           && Vector2.Distance(a.Offset, b.Offset) < Tolerance
           && Vector2.Distance(a.Scale, b.Scale) < Tolerance
           && Math.Abs(a.Opacity - b.Opacity) < Tolerance;
}
