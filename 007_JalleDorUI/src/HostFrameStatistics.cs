/*
 * Immutable per-frame record of build, pipeline, raster and total times in milliseconds, plus
 * whether the frame rendered.
 */
using System;

namespace JalleDor.UI;

public readonly struct HostFrameStatistics
{
	public HostFrameStatistics(long frame, double buildMs, FrameTimings pipeline, double rasterMs, double totalMs, bool rendered)
	{
		Frame = frame;
		BuildMs = buildMs;
		Pipeline = pipeline;
		RasterMs = rasterMs;
		TotalMs = totalMs;
		Rendered = rendered;
	}

	public long Frame { get; }

	public double BuildMs { get; }

	public FrameTimings Pipeline { get; }

	public double RasterMs { get; }

	public double TotalMs { get; }

	public bool Rendered { get; }

	/// <summary>
	/// Invariant culture keeps '.' as the decimal separator in any locale, and F2 gives two
	/// decimals. Pipeline is printed through its own formatting, and Rendered is left out.
	/// </summary>
	public override string ToString() => FormattableString.Invariant($"frame {Frame}: build {BuildMs:F2} ms, {Pipeline}, raster {RasterMs:F2} ms, total {TotalMs:F2} ms");
}
