namespace GenieTake.Core;

/// <summary>
/// How to reach a moment in the composition: the times to seek to, and whether to play on into it.
/// </summary>
/// <param name="Seeks">The times to seek to, in order.</param>
/// <param name="PlayInto">Play on from the last seek rather than stopping there.</param>
public sealed record SeekPlan(IReadOnlyList<TimeSpan> Seeks, bool PlayInto = false)
{
    /// <summary>
    /// Seeks 1.5 s and 2 s with PlayInto read "1.5 s, 2 s, play into"; the decimal separator
    /// follows the current culture.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", Seeks.Select(s => $"{s.TotalSeconds:0.###} s")) + (PlayInto ? ", play into" : "");
}
