using System.Diagnostics;

namespace JalleDor.UI;

/// <summary>Monotonic clock helper.</summary>
internal static class FrameClock {
	/// <summary>
	/// Stopwatch.Frequency is ticks per second, so this turns a tick difference into milliseconds.
	/// </summary>
	private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

	/// <summary>Elapsed milliseconds from <paramref name="start"/> (a <see cref="Stopwatch.GetTimestamp"/> value) to now.</summary>
	public static double ElapsedMs(long start)
		=> (Stopwatch.GetTimestamp() - start) * TicksToMs;
}
