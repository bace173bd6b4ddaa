using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The Perf domain. Frame samples are pushed by the app from its UI thread (<see cref="NotifyFrame"/>),
/// so this domain never snapshots the UI tree and never throttles.
/// <para>
/// Recording and realtime are separate, per-target consumers and both can be on at once. Recording keeps a
/// bounded ring (<see cref="RingCapacity"/>); once the ring is full the oldest frames are overwritten —
/// newest wins — so a stopped recording always holds the most recent frames, never buffers unboundedly.
/// Realtime streams every frame as a <c>Perf.frame</c> event and keeps nothing.
/// </para>
/// </summary>
public sealed class PerfDevToolsDomain : DevToolsDomain
{
    /// <summary>Frames retained per target while recording.</summary>
    public const int RingCapacity = 2048;

    internal PerfDevToolsDomain() : base("Perf", new[] { DiagnosticCategory.Frame, DiagnosticCategory.Paint })
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        InspectionProtocol.Add(methods, "startRecording", StartRecording, mutating: true);
        InspectionProtocol.Add(methods, "stopRecording", StopRecording, mutating: true);
        InspectionProtocol.Add(methods, "getRealtime", GetRealtime, mutating: true);
    }

    private readonly object _gate = new();
    private readonly Dictionary<DevToolsTarget, TargetState> _states = new();

    private static JsonValue? StartRecording(DevToolsCallContext ctx)
    {
        var perf = ctx.Session.Agent.Perf;
        InspectionProtocol.RequireStillEnabled(ctx, perf);
        var target = InspectionProtocol.RequireTarget(ctx);
        InspectionProtocol.RequirePerf(ctx);
        // There is no category filter to apply here; the parameter is validated and ignored.
        _ = ctx.Params["categories"] is { IsNull: false } categoriesValue ? ctx.GetStringArray("categories") : null;
        var state = perf.GetState(target);
        // GetState takes the same lock separately. The flags are then set under it, so NotifyFrame
        // never sees frames from before the restart mixed into a new recording.
        lock (perf._gate)
        {
            // Starting again discards any frames already held and makes this session the owner,
            // replacing any other.
            state.Clear();
            state.Recording = true;
            state.RecordingOwner = ctx.Session;
        }
        return null;
    }

    private static JsonValue? StopRecording(DevToolsCallContext ctx)
    {
        var perf = ctx.Session.Agent.Perf;
        InspectionProtocol.RequireStillEnabled(ctx, perf);
        var target = InspectionProtocol.RequireTarget(ctx);
        InspectionProtocol.RequirePerf(ctx);

        PerfFrameSample[] frames;
        lock (perf._gate)
        {
            // An unknown target yields an empty recording rather than an error.
            if (perf._states.TryGetValue(target, out var state))
            {
                state.Recording = false;
                state.RecordingOwner = null;
                // Frames are copied under the lock and turned into JSON after it is released. The
                // buffer is emptied even if realtime stays on, since realtime never reads it.
                frames = state.ToArray();
                state.Clear();
            }
            else
            {
                frames = Array.Empty<PerfFrameSample>();
            }
        }

        var array = new JsonArray();
        foreach (var frame in frames)
        {
            array.Add(PerfJson(frame));
        }
        // A whole recording goes out as a blob rather than an event.
        return new JsonObject { ["blobId"] = ctx.AttachBlob(array.ToUtf8Bytes(), "application/json") };
    }

    private static JsonValue? GetRealtime(DevToolsCallContext ctx)
    {
        var perf = ctx.Session.Agent.Perf;
        InspectionProtocol.RequireStillEnabled(ctx, perf);
        var target = InspectionProtocol.RequireTarget(ctx);
        InspectionProtocol.RequirePerf(ctx);
        // A missing 'enabled' turns streaming off.
        var enabled = ctx.GetBoolean("enabled", false);
        var state = perf.GetState(target);
        lock (perf._gate)
        {
            state.Realtime = enabled;
            state.RealtimeOwner = enabled ? ctx.Session : null;
            if (!enabled && !state.Recording)
            {
                // No consumer left; keep nothing.
                state.Clear();
            }
        }
        return null;
    }

    private TargetState GetState(DevToolsTarget target)
    {
        lock (_gate)
        {
            if (!_states.TryGetValue(target, out var state))
            {
                _states[target] = state = new TargetState();
            }
            return state;
        }
    }

    /// <summary>
    /// Hands one completed frame to the domain. Called by the app from its UI thread; nothing here touches
    /// the UI tree or throttles. Safe to call at any frame rate.
    /// </summary>
    public void NotifyFrame(DevToolsTarget target, PerfFrameSample sample)
    {
        if (sample is null || !IsEnabled || target.Agent != Agent)
        {
            return;
        }
        bool realtime;
        lock (_gate)
        {
            // A target seen for the first time gets its state here.
            if (!_states.TryGetValue(target, out var state))
            {
                if (!IsEnabled)
                {
                    return;
                }
                _states[target] = state = new TargetState();
            }
            // With neither consumer on, frames are dropped and nothing is serialized.
            if (!state.Recording && !state.Realtime)
            {
                return;
            }
            state.Add(sample);
            realtime = state.Realtime;
        }
        // The event is built and sent outside the lock, so serialization does not block other
        // users of _gate.
        if (realtime)
        {
            Emit("frame", PerfJson(sample), target.Id);
        }
    }

    internal override void SessionDisabledFor(DevToolsSession session)
    {
        lock (_gate)
        {
            // Only the consumers this session owns are stopped. Another session's recording or
            // stream, and its frames, are kept.
            foreach (var kv in _states)
            {
                var state = kv.Value;
                if (state.RealtimeOwner == session)
                {
                    state.Realtime = false;
                    state.RealtimeOwner = null;
                }
                if (state.RecordingOwner == session)
                {
                    state.Recording = false;
                    state.RecordingOwner = null;
                }
                if (!state.Realtime && !state.Recording)
                {
                    state.Clear();
                }
            }
        }
    }

    internal void ForgetTarget(DevToolsTarget target)
    {
        lock (_gate)
        {
            _states.Remove(target);
        }
    }

    private static JsonObject PerfJson(PerfFrameSample s) => new()
    {
        ["frameId"] = s.FrameId,
        ["timestamp"] = s.Timestamp,
        ["phases"] = new JsonObject
        {
            ["input"] = InspectionProtocol.NullableDouble(s.InputMs),
            ["animate"] = InspectionProtocol.NullableDouble(s.AnimateMs),
            ["build"] = InspectionProtocol.NullableDouble(s.BuildMs),
            ["style"] = InspectionProtocol.NullableDouble(s.StyleMs),
            ["layout"] = InspectionProtocol.NullableDouble(s.LayoutMs),
            ["paint"] = InspectionProtocol.NullableDouble(s.PaintMs),
            ["commit"] = InspectionProtocol.NullableDouble(s.CommitMs),
            ["composite"] = InspectionProtocol.NullableDouble(s.CompositeMs),
            ["raster"] = InspectionProtocol.NullableDouble(s.RasterMs),
            ["present"] = InspectionProtocol.NullableDouble(s.PresentMs)
        },
        ["dirty"] = new JsonObject
        {
            ["components"] = s.Components,
            ["styled"] = s.Styled,
            ["laidOut"] = s.LaidOut,
            ["painted"] = s.Painted
        },
        ["dropped"] = s.Dropped,
        ["longTasks"] = LongTasksJson(s.LongTasks)
    };

    private static JsonValue LongTasksJson(IReadOnlyList<PerfLongTask>? tasks)
    {
        // No long tasks are sent as JSON null, not as an empty array.
        if (tasks is null || tasks.Count <= 0)
        {
            return JsonValue.Null;
        }
        var array = new JsonArray();
        foreach (var t in tasks)
        {
            array.Add(new JsonObject { ["name"] = t.Name, ["ms"] = t.Ms });
        }
        return array;
    }

    private sealed class TargetState
    {
        // A ring, not a List: recording against a busy app must not grow without bound.
        private readonly PerfFrameSample[] _buffer = new PerfFrameSample[RingCapacity];
        private int _head;
        private int _count;

        public bool Recording;
        public bool Realtime;
        public DevToolsSession? RecordingOwner;
        public DevToolsSession? RealtimeOwner;

        public void Add(PerfFrameSample sample)
        {
            // Until the ring first fills, _head stays 0 and frames go to index _count. With
            // capacity 2048, the 2049th frame overwrites slot 0 and moves _head to 1. After 2050
            // frames, ToArray returns frames 3 to 2050, oldest first.
            if (_count < RingCapacity)
            {
                _buffer[(_head + _count) % RingCapacity] = sample;
                _count++;
                return;
            }
            // Full — overwrite the oldest.
            _buffer[_head] = sample;
            _head = (_head + 1) % RingCapacity;
        }

        public void Clear()
        {
            // Clearing the slots drops references to old samples, not just the counters.
            Array.Clear(_buffer, 0, _buffer.Length);
            _head = 0;
            _count = 0;
        }

        public PerfFrameSample[] ToArray()
        {
            var array = new PerfFrameSample[_count];
            for (var i = 0; i < _count; i++)
            {
                array[i] = _buffer[(_head + i) % RingCapacity];
            }
            return array;
        }
    }
}
