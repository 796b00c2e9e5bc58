/*
 * Holds the outcome of starting a GenieTakeEngine, a per-tick snapshot record, and running timing
 * totals that Add accumulates into a count, a sum and a maximum.
 */
using System.Diagnostics.CodeAnalysis;
using GenieTake.Core;

namespace GenieTake.Engine;

public readonly record struct EngineStartResult(
    GenieTakeEngine? Value,
    string? Error,
    EngineStartFailure Failure)
{
    /// <summary>
    /// Ok depends only on Error being null; the attributes let callers use Value after a true check
    /// and Error after a false one without null warnings.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool Ok => Error is null;

    public static EngineStartResult Fail(EngineStartFailure failure, string error) =>
        new(null, error, failure);
}

public readonly record struct TickReport(
    long Tick,
    SwitchState State,
    int ClipWeight,
    bool Wrote,
    bool LiveAvailable,
    long LiveSequence,
    long ClipPosition,
    ClipFramePlan? ClipFrame,
    int VisibleOverlays,
    double ComposeMilliseconds);

public sealed class TickStats
{
    public long Count { get; private set; }
    public double TotalMilliseconds { get; private set; }
    public double MaxMilliseconds { get; private set; }

    /// <summary>
    /// Returns 0 before any Add instead of dividing by zero; after Add(2) and Add(4) it gives 6 / 2
    /// = 3.
    /// </summary>
    public double AverageMilliseconds => Count == 0 ? 0 : TotalMilliseconds / Count;

    internal void Add(double milliseconds)
    {
        Count++;
        TotalMilliseconds += milliseconds;
        MaxMilliseconds = Math.Max(MaxMilliseconds, milliseconds);
    }

    public override string ToString() =>
        $"{Count} ticks, avg {AverageMilliseconds:F2} ms, max {MaxMilliseconds:F2} ms";
}
