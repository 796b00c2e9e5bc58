using System;
using System.Collections.Generic;
using System.Linq;

namespace GenieTake.Core.Pets;

/// <summary>
/// One animation timeline over loops and actions.
/// <para>
/// A <see cref="PetLoop"/> plays until it is left at one of its exits; a <see cref="PetAction"/> plays once, starting
/// from a pose and coming to rest in the loop that plays the pose it ends in. The schedule of what plays when is held
/// in a <see cref="PetState"/>.
/// </para>
/// </summary>
public sealed class PetAnimation : IOverlayFrames, IPetBody
{
  private readonly PetLoop[] _loops;
  private readonly long[][] _exits;
  private readonly PetAction[] _actions;
  private readonly int[] _homes;
  private readonly string[] _loopNames;
  private readonly string[] _actionNames;
  private readonly PetState _state;

  /// <param name="loops">The timelines. The first is the pet's <c>idle</c>, the pose everything falls back to;
  /// every one must be able to be left — it needs at least one <see cref="PetLoop.ExitsMs"/> to hand over from.
  /// </param>
  /// <param name="actions">The one-shots, each beginning in the pose it names and coming to rest in the pose of
  /// a loop that plays it.</param>
  public PetAnimation(IReadOnlyList<PetLoop> loops, IReadOnlyList<PetAction> actions, PetState state)
  {
    if (loops.Count == 0 || !Same(loops[0].Pose, "rest"))
      throw new ArgumentException("A pet's first loop must be its idle, at rest.", nameof(loops));
    // NextExit falls back to exits[0] when no exit lies ahead, so an empty exit list would index
    // out of range.
    if (loops.FirstOrDefault(l => l.ExitsMs.Count == 0) is { } open)
      throw new ArgumentException($"Loop {open.Name} needs at least one exit to hand over from.", nameof(loops));
    _loops = [.. loops];
    // Each loop's exits in ticks within its own clip, in order.
    _exits = [.. loops.Select(l => l.ExitsMs.Select(ms => Mod((long)(ms * 10000.0), l.Clip.DurationTicks)).Order().ToArray())];
    _actions = [.. actions];
    _homes = [.. actions.Select(a =>
    {
      // When several loops play the pose, the earliest listed one becomes the action's home.
      int loop = Array.FindIndex(_loops, l => Same(l.Pose, a.To));
      return loop < 0
        ? throw new ArgumentException($"Action {a.Name} ends in pose \"{a.To}\", which no loop plays.", nameof(actions))
        : loop;
    })];
    _loopNames = [.. loops.Select(l => l.Name)];
    _actionNames = [.. actions.Select(a => a.Name)];
    _state = state;
  }

  /// <summary>The actions the rig defines, in the order it listed them.</summary>
  public IReadOnlyList<string> Actions => System.Array.AsReadOnly(_actionNames);

  /// <summary>The loops the rig defines, in the order it listed them — first the idle.</summary>
  public IReadOnlyList<string> Loops => System.Array.AsReadOnly(_loopNames);

  public PetState State => _state;

  /// <summary>
  /// Plays the named action or switches to the named loop. An interrupting action starts at once; anything else
  /// must start from the pose the pet is in and waits for the current loop's next exit.
  /// </summary>
  public Result Command(string clip, long now)
  {
    int action = Array.FindIndex(_actionNames, n => Same(n, clip));
    // A name shared by an action and a loop always resolves to the action.
    int loop = action < 0 ? Array.FindIndex(_loopNames, n => Same(n, clip)) : -1;
    if (action < 0 && loop < 0)
      return Result.Fail($"This pet cannot \"{clip}\"; it knows: {string.Join(", ", _actionNames.Concat(_loopNames))}.");

    return _state.Change(kept =>
    {
      PetState.Schedule s = Valid(kept);
      // Clamping to the time of the last change keeps a late-arriving command from scheduling in
      // the past.
      now = Math.Max(now, s.At);
      // The loop playing now and the tick its clip started at.
      (int current, long epoch) = now < s.End ? (s.Loop, s.Epoch) : (s.Next, s.End);

      // Repeating the interrupting action that is already playing does not restart it. It falls
      // through to the busy check below. A different interrupting action cuts in at once.
      if (action >= 0 && _actions[action].Interrupts && (s.Action != action || now >= s.End))
        return Result<PetState.Schedule>.Success(
          new PetState.Schedule(current, epoch, action, now, now + _actions[action].Clip.DurationTicks, _homes[action], now));
      // This also refuses a queued action that is still waiting for its exit, since End lies past
      // the exit tick.
      if (s.Action >= 0 && now < s.End)
        return Result<PetState.Schedule>.Fail($"The pet is busy with \"{_actionNames[s.Action]}\"; try again when it finishes.");
      if (!Same(action >= 0 ? _actions[action].From : _loops[loop].Pose, _loops[current].Pose))
        return Result<PetState.Schedule>.Fail(InAnotherPose(current));

      if (loop == current) // Already playing it: keep its phase, with nothing queued.
        return Result<PetState.Schedule>.Success(new PetState.Schedule(current, epoch, -1, long.MaxValue, long.MaxValue, current, now));
      long end = NextExit(current, epoch, now);
      return Result<PetState.Schedule>.Success(action >= 0
        ? new PetState.Schedule(current, epoch, action, end, end + _actions[action].Clip.DurationTicks, _homes[action], now)
        : new PetState.Schedule(current, epoch, -1, end, end, loop, now));
    });
  }

  public PetActivity Activity(long now)
  {
    PetState.Schedule s = Valid(_state.Current);
    return s.Action >= 0 && now < s.End
      ? new PetActivity(_loopNames[s.Next], _loops[s.Next].Pose, _actionNames[s.Action], s.Start, s.End)
      : new PetActivity(_loopNames[now >= s.End ? s.Next : s.Loop], _loops[now >= s.End ? s.Next : s.Loop].Pose, null, 0, 0);
  }

  /// <summary>
  /// The planes for <paramref name="now"/>: the loop handed over to once the schedule has ended, otherwise the
  /// action if it has started, otherwise the loop it began in.
  /// </summary>
  public OverlayPlanes FrameAt(long now)
  {
    PetState.Schedule s = Valid(_state.Current);
    // The loop handed over to is in phase from s.End, matching the epoch the next command reads
    // for it.
    if (now >= s.End)
      return _loops[s.Next].Clip.FrameAt(now - s.End); // the entry it has handed over to; its epoch is [s.End]
    // Part of the entry it began in
    return s.Action is < 0 || now < s.Start
      ? _loops[s.Loop].Clip.FrameAt(now - s.Epoch)
      : _actions[s.Action].Clip.FrameAt(now - s.Start);
  }

  public IOverlayFrames MovedBy(int dx, int dy)
  {
    var loops = new PetLoop[_loops.Length];
    for (int i = 0; i < loops.Length; i++)
      if (_loops[i].Clip.MovedBy(dx, dy) is { } moved) loops[i] = _loops[i] with { Clip = moved }; else return null;
    var actions = new PetAction[_actions.Length];
    for (int i = 0; i < actions.Length; i++)
      if (_actions[i].Clip.MovedBy(dx, dy) is { } moved) actions[i] = _actions[i] with { Clip = moved }; else return null;
    // Loops and actions keep their order and count, so the indices in the state's schedule still
    // fit the moved copy.
    return new PetAnimation(loops, actions, _state);
  }

  /// <summary>
  /// The state may hold a schedule that does not fit this rig, and a schedule saying <em>loop 7</em> must not index
  /// out of the arrays that say there are only three loops (nor hand back a negative one, which
  /// <see cref="Activity"/> would report as a name). Off the end means at rest.
  /// </summary>
  private PetState.Schedule Valid(PetState.Schedule s) =>
    (uint)s.Loop >= (uint)_loops.Length || (uint)s.Next >= (uint)_loops.Length || s.Action >= _actions.Length
      ? PetState.Schedule.Idling
      : s;

  /// <summary>The first tick at or after <paramref name="now"/> at which loop <paramref name="loop"/>, in phase since
  /// <paramref name="epoch"/>, reaches one of its exits — so the swap happens on an exit.</summary>
  private long NextExit(int loop, long epoch, long now)
  {
    long[] exits = _exits[loop];
    long at = _loops[loop].Clip.DurationTicks, phase = Mod(now - epoch, at);
    int after = Array.FindIndex(exits, e => e >= phase);
    // With a 10,000,000-tick clip, exits at 2,000,000 and 7,000,000, epoch 0 and now 18,000,000,
    // the phase is 8,000,000. No exit lies ahead, so it wraps: 2,000,000 + 10,000,000 − 8,000,000
    // puts the swap at 22,000,000. An exit equal to the phase returns now itself.
    return now + (after < 0 ? exits[0] + at : exits[after]) - phase;
  }

  private string InAnotherPose(int current)
  {
    string pose = _loops[current].Pose;
    // Interrupting actions are offered from any pose. Other loops are offered only in the current
    // pose.
    string[] reachable = [.. _actions.Where(a => a.Interrupts || Same(a.From, pose)).Select(a => a.Name)
      .Concat(_loops.Where((l, i) => i != current && Same(l.Pose, pose)).Select(l => l.Name))];
    return $"The pet is {(Same(pose, "rest") ? "at rest" : pose)}; it can do: {(reachable.Length > 0 ? string.Join(", ", reachable) : "nothing else")}.";
  }

  private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// Keeps the result in [0, by) for negative values: Mod(-3, 10) is 7, where % alone gives -3.
  /// </summary>
  private static long Mod(long value, long by) => ((value % by) + by) % by;
}
