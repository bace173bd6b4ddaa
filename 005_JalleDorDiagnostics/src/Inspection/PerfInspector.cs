using System;
using System.Collections.Generic;
using JalleDor.Diagnostics.Protocol;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>One named interval of work, with its duration in milliseconds.</summary>
public sealed class PerfLongTask
{
    public PerfLongTask(string name, double ms)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Ms = ms;
    }

    public string Name { get; }
    public double Ms { get; }
}

/// <summary>A snapshot of frame timing phases and counters.</summary>
public sealed class PerfFrameSample
{
    public long FrameId { get; set; }
    public long Timestamp { get; set; }

    /// <summary>
    /// Phase timings are nullable so a phase that was not measured differs from one that took 0 ms.
    /// </summary>
    public double? InputMs { get; set; }
    public double? AnimateMs { get; set; }
    public double? BuildMs { get; set; }
    public double? StyleMs { get; set; }
    public double? LayoutMs { get; set; }
    public double? PaintMs { get; set; }
    public double? CommitMs { get; set; }
    public double? CompositeMs { get; set; }
    public double? RasterMs { get; set; }
    public double? PresentMs { get; set; }

    public int Components { get; set; }
    public int Styled { get; set; }
    public int LaidOut { get; set; }
    public int Painted { get; set; }
    public bool Dropped { get; set; }

    /// <summary>
    /// Null when the sample carries no long tasks.
    /// </summary>
    public IReadOnlyList<PerfLongTask>? LongTasks { get; set; }
}

/// <summary>
/// Host-side implementation point for frame timing.
/// </summary>
public abstract class PerfInspector
{
    /// <summary>
    /// Set internally on attach and null until then. Target exposes it read-only.
    /// </summary>
    internal DevToolsTarget? Owner;

    /// <summary>The target this inspector observes, set when attached.</summary>
    public DevToolsTarget? Target => Owner;

    /// <summary>Returns the current frame timing sample.</summary>
    public abstract PerfFrameSample CaptureFrame();
}
