using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Diagnostics.Json;
using JalleDor.Diagnostics.Transport;
using JalleDor.Threading;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>Configuration for a <see cref="DevToolsAgent"/>.</summary>
public sealed class DevToolsAgentOptions
{
    /// <summary>
    /// The pairing token transports that accept remote connections must present
    /// (e.g. as a header, query parameter or subprotocol). Must be set for such a transport,
    /// otherwise attaching it fails; unused for local transports.
    /// </summary>
    public string? PairingToken { get; set; }

    /// <summary>
    /// The UI dispatcher views are synchronized on. When set, all protocol work — incoming
    /// requests, tree reads, style mutations — is marshalled to its thread, so domains run
    /// exactly as they would on the UI thread. Required for transports that deliver messages
    /// on arbitrary threads (the WebSocket transport); optional for the in-process transport,
    /// which is called from the UI thread already. Null handles messages where they arrive.
    /// </summary>
    public IDispatcher? Dispatcher { get; set; }

    /// <summary>
    /// The protocol version this agent speaks. Defaults to <see cref="DevToolsAgent.CurrentProtocolVersion"/>.
    /// </summary>
    public ProtocolVersion ProtocolVersion { get; set; } = DevToolsAgent.CurrentProtocolVersion;

    /// <summary>The application metadata reported to clients.</summary>
    public DevToolsAppInfo AppInfo { get; set; } = new();

    /// <summary>Number of console entries the console domain retains.</summary>
    public int ConsoleBufferSize { get; set; } = 500;

    /// <summary>Maximum nesting depth of a message.</summary>
    public int MaxMessageDepth { get; set; } = 64;

    /// <summary>Most nodes in one snapshot response.</summary>
    public int MaxTreeNodesPerResponse { get; set; } = 10000;

    /// <summary>Most depth levels in one snapshot response.</summary>
    public int MaxTreeDepthPerResponse { get; set; } = 24;

    /// <summary>Longest node text shown or sent.</summary>
    public int MaxNodeTextLength { get; set; } = 10000;
}

/// <summary>
/// The diagnostics protocol agent: routes requests, owns domains, targets and sessions.
/// Embedded in the target process; the client is a separate process seeing the same
/// protocol over a transport.
/// </summary>
/// <remarks>
/// The agent sits on top of a transport with a message-boundary, BOM-free UTF-8 contract and is
/// transport-agnostic (in-process endpoint, WebSocket, anything deriving from
/// <see cref="DevToolsTransport"/>). Message routing, domain enable/disable, per-session filtering
/// and the response/error stream are all protocol-level concerns; transports only move framed text
/// and expose connection state.
/// </remarks>
public sealed partial class DevToolsAgent : IDisposable
{
    /// <summary>
    /// A change event waiting for the next FlushFrame; a null Target means the event is not
    /// addressed to a target.
    /// </summary>
    private readonly record struct PendingEvent(DevToolsDomain Domain, string Name, JsonValue? Params, string? Target);

    /// <summary>The <see cref="ProtocolVersion"/> this build speaks by default.</summary>
    public static readonly ProtocolVersion CurrentProtocolVersion = new(1, 0);

    private long _blobCounter;
    private bool _disposed;
    private readonly Dictionary<string, MethodEntry> _methods = new(StringComparer.Ordinal);
    private readonly List<DevToolsDomain> _domains = [];
    private readonly List<DevToolsTarget> _targets = [];
    /// <summary>
    /// Guards _domains, _targets, _methods, _disposed and replacement of _sessions; _pending uses
    /// its own lock instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<PendingEvent> _pending = [];
    private readonly Dictionary<string, int> _pendingIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Copy-on-write: the array is always replaced, never changed in place, so SendEvent and
    /// Sessions read it without taking _gate.
    /// </summary>
    private DevToolsSession[] _sessions = [];

    public DevToolsAgent(DevToolsAgentOptions? options = null)
    {
        Options = options ?? new DevToolsAgentOptions();

        App = new AppDevToolsDomain();
        Console = new ConsoleDevToolsDomain(Options.ConsoleBufferSize);
        Tree = new TreeDevToolsDomain();
        Css = new CssDevToolsDomain();
        Layout = new LayoutDevToolsDomain();
        Overlay = new OverlayDevToolsDomain();
        Render = new RenderDevToolsDomain();
        Perf = new PerfDevToolsDomain();
        Resources = new ResourcesDevToolsDomain();
        Components = new ComponentsDevToolsDomain();

        RegisterDomain(App);
        RegisterDomain(Console);
        RegisterDomain(Tree);
        RegisterDomain(Css);
        RegisterDomain(Layout);
        RegisterDomain(Overlay);
        RegisterDomain(Render);
        RegisterDomain(Perf);
        RegisterDomain(Resources);
        RegisterDomain(Components);
    }

    public DevToolsAgentOptions Options { get; }

    public ProtocolVersion ProtocolVersion => Options.ProtocolVersion;

    public AppDevToolsDomain App { get; }

    public ConsoleDevToolsDomain Console { get; }

    public TreeDevToolsDomain Tree { get; }

    public CssDevToolsDomain Css { get; }

    public LayoutDevToolsDomain Layout { get; }

    public OverlayDevToolsDomain Overlay { get; }

    public RenderDevToolsDomain Render { get; }

    public PerfDevToolsDomain Perf { get; }

    public ResourcesDevToolsDomain Resources { get; }

    public ComponentsDevToolsDomain Components { get; }

    public IReadOnlyList<DevToolsDomain> Domains
    {
        get
        {
            lock (_gate) return [.. _domains];
        }
    }

    public IReadOnlyList<DevToolsSession> Sessions => Volatile.Read(ref _sessions);

    /// <summary>
    /// Rules: a domain joins at most one agent, domain names are unique, and no method name may be
    /// registered twice. A failed registration changes nothing.
    /// </summary>
    public void RegisterDomain(DevToolsDomain domain)
    {
        ArgumentNullException.ThrowIfNull(domain);
        lock (_gate)
        {
            if (domain.Agent is not null)
                throw new InvalidOperationException("The domain is already registered with an agent.");

            foreach (var existing in _domains)
            {
                if (existing.Name == domain.Name)
                    throw new InvalidOperationException($"Domain '{domain.Name}' is already registered.");
            }

            // Build into a private table until it is known to be valid: a registration that
            // throws (method name clash) must not leave partial registrations behind.
            var table = new Dictionary<string, MethodEntry>(StringComparer.Ordinal);
            // The domain writes only into the private table here, so a throw from it leaves
            // _methods untouched.
            domain.RegisterMethodsCore(new DevToolsMethodTable(domain, table));

            foreach (var name in table.Keys)
            {
                if (_methods.ContainsKey(name))
                    throw new InvalidOperationException($"Method '{name}' is already registered.");
            }

            foreach (var entry in table)
            {
                _methods.Add(entry.Key, entry.Value);
            }

            // Indexer assignment: a same-named entry from the domain's own table is replaced here
            // rather than rejected.
            _methods[domain.Name + ".enable"] = new MethodEntry(domain, ctx => EnableDomain(ctx, domain),
                null, false, 0, false);
            _methods[domain.Name + ".disable"] = new MethodEntry(domain, ctx => DisableDomain(ctx, domain),
                null, false, 0, false);

            // Set only after every check has passed, so a domain whose registration failed can
            // still be registered later.
            domain.Agent = this;
            _domains.Add(domain);
        }
    }

    public void AddTarget(DevToolsTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        lock (_gate)
        {
            if (target.Agent is not null) throw new InvalidOperationException("The target is already registered with an agent.");
            foreach (var existing in _targets)
            {
                if (existing.Id == target.Id) throw new InvalidOperationException($"Target '{target.Id}' already exists.");
            }
            _targets.Add(target);
            target.Agent = this;
        }
    }

    /// <summary>
    /// Domain cleanup runs outside _gate. An unknown id returns false without touching any domain.
    /// </summary>
    public bool RemoveTarget(string id)
    {
        DevToolsTarget? removed = null;
        lock (_gate)
        {
            for (var i = 0; i < _targets.Count; i++)
            {
                if (_targets[i].Id != id) continue;
                removed = _targets[i];
                _targets.RemoveAt(i);
                removed.Agent = null;
                break;
            }
        }
        if (removed is null) return false;
        Tree.ForgetTarget(removed);
        Css.ForgetTarget(removed);
        Overlay.ForgetTarget(removed);
        Perf.ForgetTarget(removed);
        return true;
    }

    /// <summary>
    /// A tree change refreshes the document only while Tree is enabled; any other change drops
    /// per-target Css and Overlay state.
    /// </summary>
    internal void OnTargetSeamsChanged(DevToolsTarget target, bool structureChanged)
    {
        if (structureChanged)
        {
            if (Tree.IsEnabled) Tree.OnDocumentUpdated(target);
        }
        else
        {
            Css.ForgetTarget(target);
            Overlay.ForgetTarget(target);
        }
    }

    public IReadOnlyList<DevToolsTarget> Targets
    {
        get
        {
            lock (_gate) return [.. _targets];
        }
    }

    public DevToolsTarget? DefaultTarget
    {
        get
        {
            // The first added target that is still registered.
            lock (_gate) return _targets.Count > 0 ? _targets[0] : null;
        }
    }

    public bool TryGetTarget(string id, out DevToolsTarget? target)
    {
        lock (_gate)
        {
            foreach (var t in _targets)
            {
                if (t.Id != id) continue;
                target = t;
                return true;
            }
        }
        target = null;
        return false;
    }

    /// <summary>
    /// Connects a transport; its incoming messages are dispatched to the agent. The agent does not
    /// own the transport. Remote transports additionally require <see cref="DevToolsAgentOptions.PairingToken"/>.
    /// </summary>
    public DevToolsSession Attach(DevToolsTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Refuse new sessions while diagnostics are disabled by the feature switch.
        if (!DiagnosticsFeature.IsEnabled)
            throw new InvalidOperationException("Diagnostics are disabled by the 'JalleDor.Diagnostics.Enabled' feature switch.");

        // Checked before any session exists, so a misconfigured remote transport never gets a
        // session.
        if (transport.AcceptsRemoteConnections && Options.PairingToken is null)
        {
            throw new InvalidOperationException(
                "A transport that accepts remote connections requires DevToolsAgentOptions.PairingToken to be set.");
        }

        var session = new DevToolsSession(this, transport)
        {
            // Without a pairing token, sessions are authorized from the start.
            IsAuthorized = Options.PairingToken is null
        };

        // The disposed check shares the lock with Dispose, so a session cannot be added after
        // Dispose has taken its snapshot.
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(DevToolsAgent));
            var updated = new DevToolsSession[_sessions.Length + 1];
            Array.Copy(_sessions, updated, _sessions.Length);
            updated[_sessions.Length] = session;
            Volatile.Write(ref _sessions, updated);
        }

        // The delegates are stored on the session so Unhook can remove these exact instances; new
        // lambdas would not unsubscribe.
        session.OnReceivedHandler = message => OnReceived(session, message);
        // Both connect and disconnect reset the session, so a reconnected client must handshake
        // and enable domains again.
        session.OnConnectionChanged = () => Run(() => ResetSession(session));
        transport.Received += session.OnReceivedHandler;
        transport.Connected += session.OnConnectionChanged;
        transport.Disconnected += session.OnConnectionChanged;
        return session;
    }

    /// <summary>Removes a session and resets its enabled domains; the transport is left connected.</summary>
    public void Detach(DevToolsSession session)
    {
        lock (_gate)
        {
            var index = Array.IndexOf(_sessions, session);
            if (index < 0) return;
            var updated = new DevToolsSession[_sessions.Length - 1];
            Array.Copy(_sessions, 0, updated, 0, index);
            Array.Copy(_sessions, index + 1, updated, index, _sessions.Length - index - 1);
            Volatile.Write(ref _sessions, updated);
        }
        Unhook(session);
        ResetSession(session);
    }

    private static void Unhook(DevToolsSession session)
    {
        if (session.OnReceivedHandler is not null) session.Transport.Received -= session.OnReceivedHandler;
        if (session.OnConnectionChanged is not null)
        {
            session.Transport.Connected -= session.OnConnectionChanged;
            session.Transport.Disconnected -= session.OnConnectionChanged;
        }
    }

    /// <summary>
    /// Returns the session to its just-attached state. Each domain enabled for it gets
    /// SessionDisabled, and one domain throwing does not stop the others.
    /// </summary>
    private void ResetSession(DevToolsSession session)
    {
        session.HasHandshake = false;
        session.ClientName = null;
        session.IsAuthorized = Options.PairingToken is null;
        session.ProtocolVersion = ProtocolVersion;

        foreach (var domain in session.TakeAllEnabled())
        {
            SafeCall(() => domain.SessionDisabled(session));
        }
    }

    /// <summary>Runs an action on the UI thread when a dispatcher is configured; inline otherwise.</summary>
    private void Run(Action action)
    {
        var dispatcher = Options.Dispatcher;
        // Already on the UI thread, the action runs synchronously rather than being posted.
        if (dispatcher is null || dispatcher.CheckAccess()) SafeCall(action);
        else dispatcher.Post(() => SafeCall(action));
    }

    private static void SafeCall(Action action)
    {
        try { action(); }
        catch { /* never let a background failure take down the agent */ }
    }

    /// <summary>
    /// Entry point for transports: fire-and-forget processing on the UI thread. Protocol errors
    /// are reported to the peer as error responses, not propagated.
    /// </summary>
    private void OnReceived(DevToolsSession session, ReadOnlyMemory<byte> message)
    {
        var dispatcher = Options.Dispatcher;
        // Processing starts inline when already on the dispatcher thread. The returned task is
        // observed so its failure is not left unobserved.
        if (dispatcher is null || dispatcher.CheckAccess()) Observe(ProcessAsync(session, message));
        else dispatcher.Post(() => Observe(ProcessAsync(session, message)));
    }

    /// <summary>Fire-and-forget send that never faults the caller.</summary>
    private static void Send(DevToolsTransport transport, ReadOnlyMemory<byte> data, bool blob)
    {
        Task task;
        // A transport that throws synchronously is ignored just like a faulted send.
        try { task = blob ? transport.SendBlobAsync(data) : transport.SendAsync(data); }
        catch { return; }
        Observe(task);
    }

    /// <summary>Consumes a fire-and-forget task's exception so no unobserved-exception event fires.</summary>
    private static void Observe(Task task)
    {
        if (task.IsCompleted)
        {
            // Touch Exception to mark it observed without allocating a continuation.
            _ = task.Exception;
            return;
        }
        // The continuation runs only on fault; reading t.Exception marks the exception observed.
        task.ContinueWith(t => t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Notifications never get a response, not even an error.
    /// </summary>
    private void Complete(DevToolsSession session, JsonValue? id, bool isNotification,
        DevToolsCallContext ctx, DevToolsMethodHandler handler)
    {
        JsonValue? result;
        try
        {
            result = handler(ctx);
        }
        catch (DevToolsProtocolException ex)
        {
            // The error is queued before any disconnect the handler asked for, so the peer can
            // receive the reason first.
            if (!isNotification) SendError(session, id, ex.Code, ex.Message, ex.ErrorData);
            if (ctx.DisconnectReason is { } reason) Disconnect(session, reason);
            return;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions map to JSON-RPC internal error -32603 with the exception type.
            // AfterResponse does not run and the session stays connected.
            if (!isNotification)
                SendError(session, id, -32603, "Internal error: " + ex.Message,
                    new JsonObject { ["exception"] = ex.GetType().FullName });
            return;
        }

        // The result is queued before AfterResponse runs, so an enable response precedes that
        // domain's first event. AfterResponse also runs for notifications.
        if (!isNotification) SendResult(session, id, result, ctx.Blobs);

        // Deferred work (domain activation) runs once the response has been sent.
        var afterResponse = ctx.AfterResponse;
        if (afterResponse is not null)
        {
            SafeCall(afterResponse);
        }
    }

    private static void Disconnect(DevToolsSession session, string reason)
    {
        Task task;
        try { task = session.Transport.DisconnectAsync(reason); }
        catch { return; }
        Observe(task);
    }

    /// <summary>
    /// Idempotent: enabling an already enabled domain returns an empty result without calling any
    /// hook. A session that is enabled but not yet live receives no events from SendEvent.
    /// </summary>
    private static JsonValue? EnableDomain(DevToolsCallContext ctx, DevToolsDomain domain)
    {
        var session = ctx.Session;
        if (session.IsDomainEnabled(domain)) return null;

        domain.SessionEnabling(session);
        // Goes live only after this response is written (deferred).
        if (session.SetEnabled(domain, true))
        {
            domain.SessionEnabled();

            ctx.AfterResponse = () =>
            {
                session.SetLive(domain); // responses ordered before events
                domain.SessionEnabledCore(session);
            };
        }
        return null;
    }

    /// <summary>
    /// SessionDisabled is called only when the domain was actually enabled for this session.
    /// </summary>
    private static JsonValue? DisableDomain(DevToolsCallContext ctx, DevToolsDomain domain)
    {
        if (ctx.Session.SetEnabled(domain, false))
        {
            domain.SessionDisabled(ctx.Session);
        }
        return null;
    }

    /// <summary>
    /// Produces "b1", "b2", …; Interlocked keeps ids unique across threads, and invariant culture
    /// keeps the digits ASCII.
    /// </summary>
    internal string NextBlobId() => "b" + Interlocked.Increment(ref _blobCounter).ToString(CultureInfo.InvariantCulture);

    private static void WriteHeader(JsonWriter w)
    {
        w.WriteStartObject();
        w.WritePropertyName("jsonrpc"u8);
        w.WriteStringUtf8("2.0"u8);
    }

    /// <summary>
    /// Shape: {"jsonrpc":"2.0","id":…,"result":…,"blobs":[{"blobId","length","mimeType"}]}. A null
    /// result is written as {}, and "blobs" appears only when blobs exist.
    /// </summary>
    private void SendResult(DevToolsSession session, JsonValue? id, JsonValue? result, List<DevToolsBlob>? blobs)
    {
        var writer = new JsonBufferWriter(256);
        var w = new JsonWriter(writer);
        WriteHeader(w);
        w.WritePropertyName("id"u8);
        id.WriteTo(w);
        w.WritePropertyName("result"u8);
        if (result is null)
        {
            w.WriteStartObject();
            w.WriteEndObject();
        }
        else
        {
            result.WriteTo(w);
        }

        if (blobs is not null)
        {
            w.WritePropertyName("blobs"u8);
            w.WriteStartArray();
            foreach (var blob in blobs)
            {
                w.WriteStartObject();
                w.WriteString("blobId", blob.Id);
                w.WriteNumber("length", blob.Data.Length);
                w.WriteString("mimeType", blob.MimeType);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        w.WriteEndObject();

        // Without blobs the response is one message. With blobs, the payload segments follow in
        // the same order as the "blobs" array.
        if (blobs is null)
        {
            Send(session.Transport, writer.WrittenMemory, blob: false);
            return;
        }

        var segments = new ReadOnlyMemory<byte>[blobs.Count];
        for (var i = 0; i < segments.Length; i++) segments[i] = blobs[i].Data;
        Task task;
        try { task = session.Transport.SendWithBlobsAsync(writer.WrittenMemory, segments); }
        catch { return; }
        Observe(task);
    }

    /// <summary>
    /// Shape: {"jsonrpc":"2.0","id":…,"error":{"code","message","data"?}}.
    /// </summary>
    private void SendError(DevToolsSession session, JsonValue? id, int code, string message, JsonValue? data = null)
    {
        var writer = new JsonBufferWriter(256);
        var w = new JsonWriter(writer);
        WriteHeader(w);
        w.WritePropertyName("id"u8);
        id.WriteTo(w);
        w.WritePropertyName("error"u8);
        w.WriteStartObject();
        w.WriteNumber("code", code);
        w.WriteString("message", message);
        if (data is not null)
        {
            w.WritePropertyName("data"u8);
            data.WriteTo(w);
        }
        w.WriteEndObject();
        w.WriteEndObject();
        Send(session.Transport, writer.WrittenMemory, blob: false);
    }

    /// <summary>Sends an event to every authorized session that has the domain live.</summary>
    /// <param name="only">When set, restricts delivery to this session.</param>
    /// <param name="target">
    /// Written as the envelope's top-level <c>target</c>; null for events not addressed to a target.
    /// </param>
    /// <param name="filter">
    /// Predicate applied per session in addition to the live check; sessions that fail it do
    /// not receive the event.
    /// </param>
    internal void SendEvent(DevToolsDomain domain, DevToolsSession? only, string eventName, JsonValue? parameters,
        string? target, Func<DevToolsSession, bool>? filter = null)
    {
        // One snapshot per event: a session attached during the loop misses this event.
        var sessions = Volatile.Read(ref _sessions);
        ReadOnlyMemory<byte> envelope = default;
        var serialized = false;

        foreach (var session in sessions)
        {
            if (only is not null && !ReferenceEquals(session, only)) continue;
            if (!session.IsAuthorized || !session.IsDomainLive(domain)) continue;
            if (filter is not null && !filter(session)) continue;

            // Serialized lazily and only once, and only if some session qualifies; every recipient
            // gets the same bytes.
            if (!serialized)
            {
                envelope = SerializeEvent(domain.Name, eventName, parameters, target);
                serialized = true;
            }
            Send(session.Transport, envelope, blob: false);
        }
    }

    private static ReadOnlyMemory<byte> SerializeEvent(string domain, string eventName, JsonValue? parameters, string? target)
    {
        var writer = new JsonBufferWriter(256);
        var w = new JsonWriter(writer);
        WriteHeader(w);
        w.WriteString("method", domain + "." + eventName);
        w.WritePropertyName("params"u8);
        if (parameters is null)
        {
            w.WriteStartObject();
            w.WriteEndObject();
        }
        else
        {
            parameters.WriteTo(w);
        }
        if (target is not null) w.WriteString("target", target);
        w.WriteEndObject();
        return writer.WrittenMemory;
    }

    /// <summary>
    /// Dedupes on domain, event and key. A repeat replaces the payload but keeps the first
    /// position. Example: queuing keys n1, n2, n1 flushes as [n1 with the latest params, n2].
    /// </summary>
    internal void QueueCoalesced(DevToolsDomain domain, string eventName, string key, JsonValue? parameters, string? target)
    {
        var dedupe = domain.Name + "\n" + eventName + "\n" + key;
        lock (_pending)
        {
            var evt = new PendingEvent(domain, eventName, parameters, target);
            if (_pendingIndex.TryGetValue(dedupe, out var index))
            {
                _pending[index] = evt;
                return;
            }

            _pendingIndex.Add(dedupe, _pending.Count);
            _pending.Add(evt);
        }
    }

    /// <summary>
    /// Per-frame housekeeping: runs the frame work of each enabled domain and flushes the
    /// coalesced events queued since the last frame.
    /// </summary>
    public void FlushFrame()
    {
        // Domain frame work runs before the flush, so events it queues go out in this same frame.
        // The domain list is copied so FrameCore runs outside _gate.
        DevToolsDomain[] domains;
        lock (_gate) domains = [.. _domains];
        foreach (var domain in domains)
        {
            // Only enabled domains do per-frame work.
            if (domain.IsEnabled) SafeCall(domain.FrameCore);
        }

        PendingEvent[] events;
        lock (_pending)
        {
            if (_pending.Count == 0) return;
            // Copied and cleared under the lock, then sent outside it; events queued during
            // sending wait for the next frame.
            events = [.. _pending];
            _pending.Clear();
            _pendingIndex.Clear();
        }

        foreach (var evt in events)
        {
            // Sessions not authorized or not live at flush time never receive these events.
            SendEvent(evt.Domain, only: null, evt.Name, evt.Params, evt.Target);
        }
    }

    /// <summary>
    /// Idempotent; afterwards Attach throws. Transports are unhooked but not disconnected.
    /// </summary>
    public void Dispose()
    {
        DevToolsSession[] sessions;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            sessions = _sessions;
            _sessions = [];
        }

        foreach (var session in sessions)
        {
            Unhook(session);
            ResetSession(session);
        }
    }
}
