using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The Console domain: log collection (via the hub's <see cref="LogConsumer"/>) plus
/// agent-registered console commands. Logs are buffered in a bounded ring FROM TIME ZERO,
/// independent of sessions (a tool attaching late still sees earlier logs), and every
/// enabled session is then caught up to the buffer on enable and streamed new entries
/// thereafter. Dedup is by per-session watermark: buffered entries carry their sequence
/// number, so a live emit can't duplicate against a just-flushed backlog.
/// </summary>
public sealed class ConsoleDevToolsDomain : DevToolsDomain
{
    private readonly struct RingEntry
    {
        public readonly long Seq;
        public readonly JsonObject Entry;
        public RingEntry(long seq, JsonObject entry) { Seq = seq; Entry = entry; }
    }

    /// <summary>
    /// Only == null means broadcast to all sessions, filtered by watermark at send time.
    /// </summary>
    private readonly struct Outgoing
    {
        /// <summary>Non-null: send this buffered entry to just this session (catch-up).</summary>
        public readonly DevToolsSession? Only;
        public readonly long Seq;
        public readonly JsonObject Entry;
        public Outgoing(DevToolsSession? only, long seq, JsonObject entry) { Only = only; Seq = seq; Entry = entry; }
    }

    private readonly RingEntry[] _ring;
    private int _ringStart, _ringCount;
    private long _seq;

    // Enabling or enabled sessions and the watermark of the newest entry each has been sent.
    private readonly Dictionary<DevToolsSession, long> _watermarks = new();
    private readonly Queue<Outgoing> _outbox = new();
    private bool _draining;
    private IDisposable? _hubSubscription;
    private readonly object _gate = new();

    private readonly Dictionary<string, ConsoleCommand> _commands =
        new(StringComparer.Ordinal);

    internal ConsoleDevToolsDomain(int bufferSize)
        : base("Console", new[] { DiagnosticCategory.Log })
    {
        // A negative size is treated as 0, meaning no buffering.
        _ring = new RingEntry[Math.Max(0, bufferSize)];
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        // The registered set changes at runtime (modules unregister their commands on
        // unload), so it's queryable rather than baked into the domain description.
        methods.Add("getCommands", _ => GetCommands());
        methods.Add("invoke", Invoke);
        methods.Add("clear", _ => { Clear(); return null; });
    }

    protected override void OnEnabled() => _hubSubscription = DiagnosticHub.Subscribe<LogEvent>(OnHubEvent);
    protected override void OnDisabled()
    {
        _hubSubscription?.Dispose();
        _hubSubscription = null;
    }

    internal override void SessionEnabling(DevToolsSession session)
    {
        // Before its handshake response: live emits must queue, not stream, until the
        // buffer has flushed (the response must precede events on the wire). MaxValue is
        // the "hold everything" watermark; the flush lowers it to what it caught up to.
        lock (_gate) _watermarks[session] = long.MaxValue;
    }

    internal override void SessionDisabledFor(DevToolsSession session)
    {
        lock (_gate) _watermarks.Remove(session);
    }

    protected override void OnSessionEnabled(DevToolsSession session)
    {
        long caughtUpTo;
        lock (_gate)
        {
            if (!_watermarks.ContainsKey(session))
                return; // the whole domain was disabled before the flush ran

            // Snapshot the buffer as this session's backlog; live emits past the snapshot
            // queue behind it (same queue, so FIFO is preserved) and dedup by watermark.
            for (int i = 0; i < _ringCount; i++)
            {
                // When the ring has length 0, _ringCount stays 0, so this modulo never runs with a
                // zero divisor.
                var re = _ring[(_ringStart + i) % _ring.Length];
                _outbox.Enqueue(new Outgoing(session, re.Seq, re.Entry));
            }
            // With the ring holding seq 3..5 and _seq at 5, the backlog is 3, 4 and 5 and the
            // watermark becomes 5. A live entry 5 already queued is then skipped, and 6 streams.
            caughtUpTo = _seq;
            _watermarks[session] = caughtUpTo;
        }
        Drain();
    }

    // ---------- Log collection ----------

    /// <summary>
    /// Records a log entry into the ring and streams it to every enabled session (entries
    /// with attribution carry the client component id when one is in effect).
    /// </summary>
    public void Log(LogLevel level, string message, Exception? exception = null,
                    string? sourceFile = null, int sourceLine = 0, long componentId = 0)
    {
        var entry = new JsonObject
        {
            ["level"] = LevelName(level),
            ["message"] = message ?? string.Empty,
            ["timestamp"] = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
        };
        if (sourceFile is not null)
            entry["source"] = new JsonObject { ["file"] = sourceFile, ["line"] = sourceLine, ["column"] = 0 };
        if (componentId != 0)
            entry["componentId"] = componentId;
        if (exception is not null)
            entry["exception"] = exception.ToString();

        bool stream;
        lock (_gate)
        {
            // This is decided under the same lock as the enqueue, so a session enabling
            // concurrently either sees this entry in its snapshot or gets it through the watermark
            // check.
            stream = _watermarks.Count > 0;

            // The ring runs from time zero with or without sessions, so a late attach still
            // sees earlier entries. (Seq starts at 1.)
            var seq = ++_seq;
            // With a zero-length ring, entries still take a sequence number and stream live, but
            // nothing is buffered for catch-up.
            if (_ring.Length > 0)
            {
                var re = new RingEntry(seq, entry);
                // With length 3 full of seq 1,2,3 and start 0, seq 4 overwrites index 0 and start
                // moves to 1, so the order reads 2,3,4.
                if (_ringCount < _ring.Length)
                    _ring[(_ringStart + _ringCount++) % _ring.Length] = re;
                else
                {
                    _ring[_ringStart] = re;
                    _ringStart = (_ringStart + 1) % _ring.Length; // age out the oldest
                }
            }

            // Sending is gated on the watermark check at DRAIN time, so an entry queued
            // before a concurrent enable's flush can never stream before that flush's backlog.
            if (stream)
                _outbox.Enqueue(new Outgoing(null, seq, entry));
        }
        // Sending happens outside the lock.
        if (stream) Drain();
    }

    private void Drain()
    {
        lock (_gate)
        {
            // Another caller owns the drain, and our entry is already queued under the lock, so
            // that owner will send it.
            if (_draining) return;
            _draining = true;
        }
        DrainOwned();
    }

    private void DrainOwned()
    {
        var processed = 0;
        while (true)
        {
            Outgoing o;
            lock (_gate)
            {
                // Clearing _draining under the same lock that found the queue empty means a Log
                // that enqueues right afterwards sees no owner and starts its own drain, so no
                // entry is left queued without a drainer.
                if (_outbox.Count == 0)
                {
                    _draining = false;
                    return;
                }
                // Fairness cap: past the cap, resume in a fresh task that CONTINUES the
                // same stream, so a different drainer can't interleave later traffic
                // ahead of this entry.
                if (processed == 256)
                {
                    Task.Run(DrainOwned);
                    return;
                }
                o = _outbox.Dequeue();
            }
            try
            {
                // The per-recipient filter is evaluated HERE, at send time, against the
                // session's CURRENT watermark — never when the entry was queued.
                if (o.Only is not null) EmitTo(o.Only, "entry", o.Entry);
                else
                {
                    // The lambda runs once per session, after this loop may have moved on, so it
                    // closes over this local copy rather than the loop variable.
                    var seq = o.Seq; // SendEvent enumerates per session: capture the seq
                    Agent?.SendEvent(this, null, "entry", o.Entry, null, s => ShouldStream(s, seq));
                }
            }
            catch (Exception)
            {
                // A bad send to one recipient/entry must not wedge the drain.
            }
            processed++;
        }
    }

    private bool ShouldStream(DevToolsSession session, long seq)
    {
        // A session with no watermark entry is not filtered here. One still holding MaxValue gets
        // no live entries until its flush lowers the watermark.
        lock (_gate) return !_watermarks.TryGetValue(session, out var w) || seq > w;
    }

    /// <summary>Empties the buffered backlog.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // _seq is not reset, so existing watermarks stay comparable and later entries keep
            // increasing sequence numbers.
            Array.Clear(_ring, 0, _ring.Length);
            _ringStart = _ringCount = 0;
        }
    }

    /// <summary>
    /// Any value other than the three listed, Error included, is reported as "error".
    /// </summary>
    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Debug => "debug",
        LogLevel.Info => "info",
        LogLevel.Warning => "warning",
        _ => "error"
    };

    // ---------- Console commands (the agent-extensibility point) ----------

    /// <summary>Registers (or replaces) an agent command invocable through this domain.</summary>
    public void RegisterCommand(ConsoleCommand command)
    {
        if (command == null) throw new ArgumentNullException(nameof(command));
        // A command with the same ordinal name replaces the earlier one.
        lock (_gate) _commands[command.Name] = command;
    }

    /// <summary>Convenience: builds and registers a command from its parts.</summary>
    public void RegisterCommand(string name, string description,
        Func<ConsoleArguments, string?> handler, params ConsoleParameter[] parameters) =>
        RegisterCommand(new ConsoleCommand(name, description, parameters, handler));

    /// <summary>Unregisters a command; true if it existed. Modules call this on unload.</summary>
    public bool UnregisterCommand(string name)
    {
        lock (_gate) return _commands.Remove(name);
    }

    private JsonValue GetCommands()
    {
        var list = new JsonArray();
        lock (_gate)
        {
            foreach (var command in _commands.Values)
                list.Add(command.ToJson());
        }
        return new JsonObject { ["commands"] = list };
    }

    private JsonValue? Invoke(DevToolsCallContext ctx)
    {
        string name = ctx.GetString("name");
        ConsoleCommand? command;
        // The handler runs outside the lock, so it may register or unregister commands.
        lock (_gate) _commands.TryGetValue(name, out command);
        if (command is null)
            throw DevToolsProtocolException.InvalidParams($"Unknown command '{name}'.",
                new JsonObject { ["name"] = name });

        // Validate args against the declared parameters: unknown, missing, or mistyped
        // arguments are invalid params rather than surprising the handler.
        var specified = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
        var rawArgs = ctx.Params["args"];
        // Omitted or null args count as an empty object, so a command with only optional
        // parameters can be invoked bare.
        var argsObj = rawArgs is null || rawArgs is JsonNull ? new JsonObject()
                    : rawArgs as JsonObject
                      ?? throw DevToolsProtocolException.InvalidParams(
                          "Parameter 'args' must be an object.",
                          new JsonObject { ["parameter"] = "args" });
        foreach (var kvp in argsObj)
        {
            ConsoleParameter? declared = null;
            foreach (var p in command.Parameters)
                if (p.Name == kvp.Key) { declared = p; break; }
            if (declared is null)
                throw DevToolsProtocolException.InvalidParams(
                    $"Command '{name}' has no parameter '{kvp.Key}'.",
                    new JsonObject { ["argument"] = kvp.Key });
            // A null value counts as not supplied, so a null for a required parameter is reported
            // as missing.
            if (!kvp.Value.IsNull)
            {
                if (!Matches(declared.Type, kvp.Value))
                    throw DevToolsProtocolException.InvalidParams(
                        $"Argument '{kvp.Key}' must be of type {ConsoleParameter.TypeName(declared.Type)}.",
                        new JsonObject
                        {
                            ["argument"] = kvp.Key,
                            ["expected"] = ConsoleParameter.TypeName(declared.Type)
                        });
                specified[kvp.Key] = kvp.Value;
            }
        }
        foreach (var p in command.Parameters)
            if (!p.Optional && !specified.ContainsKey(p.Name))
                throw DevToolsProtocolException.InvalidParams(
                    $"Missing argument '{p.Name}' for command '{name}'.",
                    new JsonObject { ["argument"] = p.Name });

        string? output = command.Handler(new ConsoleArguments(command, specified));
        var result = new JsonObject();
        // A null handler output yields an empty result object with no "result" key.
        if (output is not null)
            result["result"] = output;
        return result;
    }

    private static bool Matches(ConsoleParameterType type, JsonValue v) => type switch
    {
        ConsoleParameterType.String => v is JsonString,
        ConsoleParameterType.Integer => v is JsonNumber n && n.TryGetInt64(out _),
        ConsoleParameterType.Number => v is JsonNumber,
        ConsoleParameterType.Boolean => v is JsonBoolean,
        _ => true
    };

    private void OnHubEvent(in LogEvent e)
        => Log(e.Level, e.Message, e.Exception, e.SourceFile, e.SourceLine);
}
