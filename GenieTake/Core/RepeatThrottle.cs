namespace GenieTake.Core;

/// <summary>Rate-limit for a diagnostic message: a message passes at most once per window, so repeats do not bury whatever is actually wrong. Time comes from the caller.</summary>
public sealed class RepeatThrottle
{
	/// <summary>At most this many different messages are remembered at once: past that, messages already out of their window are forgotten, failing that the one reported longest ago.</summary>
	public const int MaxTracked = 64;

	private long windowTicks;
	private readonly Dictionary<string, long> _lastReported = new(StringComparer.Ordinal);

	public RepeatThrottle(long windowTicks)
	{
		this.windowTicks = windowTicks;
	}

	/// <summary>How many messages are remembered right now.</summary>
	public int Tracked => _lastReported.Count;

	/// <summary>True the first time a message is reported, and then again once a window has passed since it last was.</summary>
	public bool ShouldReport(string message, long nowTicks)
	{
		// A repeat inside the window returns false without updating its time, so the window counts
		// from the last report that passed.
		if (this._lastReported.TryGetValue(message, out var last) && nowTicks - last < this.windowTicks)
			return false;

		// Entries are evicted only when the limit is reached. Expired entries go first, then the
		// oldest one, so Tracked never exceeds MaxTracked.
		if (this._lastReported.Count >= MaxTracked)
		{
			foreach (var e in this._lastReported.Where(e => nowTicks - e.Value >= this.windowTicks).Select(e => e.Key).ToList())
				this._lastReported.Remove(e);
			if (this._lastReported.Count >= MaxTracked)
				this._lastReported.Remove(this._lastReported.MinBy(e => e.Value).Key);
		}

		this._lastReported[message] = nowTicks;
		return true;
	}
}
