namespace GenieTake.Core.Pets;

public sealed class PetState
{
    /// <summary>
    /// Serializes changes only; reads take no lock.
    /// </summary>
    private readonly Lock _commands = new();
    private Schedule _schedule = Schedule.Idling;

    // The schedule is an immutable record swapped whole, so a plain
    // volatile read always sees a consistent one.
    internal Schedule Current => Volatile.Read(in _schedule);

    // Applies a change under the lock; a failed change leaves the
    // schedule as it was.
    internal Result
        Change(Func<Schedule, Result<Schedule>> change)
    {
        using var scope = _commands.EnterScope();
        // The change runs under the lock, so it sees the schedule it replaces and no other change
        // can come in between.
        var result = change(_schedule);
        if (result.Ok) Volatile.Write(ref _schedule, result.Value);
        return result.Ok ? Result.Success : Result.Fail(result.Error);
    }

    internal sealed record Schedule(int Loop, long Epoch, int Action, long Start, long End, int Next, long At)
    {
        /// <summary>
        /// Start and End at long.MaxValue lie past any time, and At at long.MinValue lies before
        /// any.
        /// </summary>
        public static readonly Schedule Idling = new(0, 0, -1, long.MaxValue, long.MaxValue, 0, long.MinValue);
    }
}
