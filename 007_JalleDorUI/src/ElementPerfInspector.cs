using System;
using JalleDor.Diagnostics.Inspection;

namespace JalleDor.UI;

/// <summary>
/// The perf inspector's capture source: assembles a PerfFrameSample from the already-measured host frame statistics — reads only, no timers, no per-frame allocation beyond the sample itself.
/// </summary>
internal sealed class ElementPerfInspector : PerfInspector
{
    private readonly UIHost _host;
    private long _lastDroppedFrames;

    /// <summary>Captures samples from host; the drop baseline starts at the current counter so pre-attach drops never mark a frame.</summary>
    public ElementPerfInspector(UIHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _lastDroppedFrames = host.DroppedFrames;
    }

    /// <inheritdoc />
    public override PerfFrameSample CaptureFrame()
    {
        var frame = _host.LastFrame;
        var p = frame.Pipeline;
        var dropped = _host.DroppedFrames;
        // Any counter change since the previous capture marks this sample as dropped. Several
        // drops between captures still count as one flag.
        var wasDropped = dropped != _lastDroppedFrames;
        _lastDroppedFrames = dropped;
        // The timestamp is the capture time, not the frame time. LaidOut is 0 when layout did not
        // run that frame.
        return new PerfFrameSample
        {
            FrameId = frame.Frame,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            BuildMs = frame.BuildMs,
            StyleMs = p.StyleMs,
            LayoutMs = p.LayoutMs,
            PaintMs = p.PaintMs,
            RasterMs = frame.RasterMs,
            Components = 0,
            Styled = p.StyledElements,
            LaidOut = p.LayoutRan ? _host.Pipeline.LastLayoutNodeCount : 0,
            Painted = p.RecordedElements,
            Dropped = wasDropped,
        };
    }
}
