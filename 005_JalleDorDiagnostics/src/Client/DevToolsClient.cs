/*
 * Sends JSON-RPC style requests over a DevToolsTransport and matches each reply to its caller by a
 * numeric id. Messages that have a method but no id are forwarded as events. Call assigns an id
 * under _gate, stores the callback in _pending, then serializes the message and sends it.
 * OnReceived parses incoming bytes, removes the matching pending entry and hands that callback a
 * DevToolsResponse. A transport disconnect, a failed send and Dispose drain _pending through
 * FailPending or FailAll, and whichever path removes an entry under _gate is the only one that
 * invokes its callback. Every callback and event goes through Deliver, which posts to the optional
 * dispatcher and swallows exceptions thrown by handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Diagnostics.Json;
using JalleDor.Diagnostics.Transport;
using JalleDor.Threading;

namespace JalleDor.Diagnostics.Client
{
    public sealed class DevToolsClientOptions
    {
        /// <summary>
        /// When null, callbacks and events run synchronously on whatever thread raised them: the
        /// caller of Call, the transport's receive or disconnect thread, or the send continuation.
        /// </summary>
        public IDispatcher Dispatcher { get; set; }

        /// <summary>
        /// Passed to the JSON parser as its nesting limit after being raised to at least 8, so a
        /// setting of 3 becomes 8.
        /// </summary>
        public int MaxMessageDepth { get; set; } = 128;

        /// <summary>応答が返らないまま積める最大件数。超えたとき新規発行は結果を持たない失敗として callback を呼ぶ。</summary>
        public int MaxPendingRequests { get; set; } = 4096;
    }

    /// <summary>リクエストの結果。<see cref="IsError"/> なら <see cref="ErrorCode"/>/<see cref="ErrorMessage"/> を見る。</summary>
    public sealed class DevToolsResponse
    {
        /// <summary>
        /// Instances come only from Success and Failure, so a response carries either a result or
        /// error fields.
        /// </summary>
        private DevToolsResponse() { }

        public JsonValue Result { get; private set; }
        /// <summary>
        /// Error status comes from Result being null rather than from a separate flag, so the
        /// callers of Success in this file only pass a non-null result.
        /// </summary>
        public bool IsError => Result is null;
        public int ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public JsonValue ErrorData { get; private set; }

        /// <summary>切断で補完されたものか (<see cref="DevToolsClient.DisconnectedErrorCode"/>)。</summary>
        public bool IsDisconnected => IsError && ErrorCode == DevToolsClient.DisconnectedErrorCode;

        /// <summary>
        /// For errors or non-object results this returns a fresh empty object, so callers can read
        /// fields without null checks, but anything written to that fallback is not kept.
        /// </summary>
        public JsonObject ResultObject => Result as JsonObject ?? new JsonObject();

        internal static DevToolsResponse Success(JsonValue result) => new DevToolsResponse { Result = result };
        internal static DevToolsResponse Failure(int code, string message, JsonValue data = null) =>
            new DevToolsResponse { ErrorCode = code, ErrorMessage = message, ErrorData = data };

        /// <summary>
        /// CallAsync uses this to fault its task; a null message becomes "Request failed.".
        /// </summary>
        public Diagnostics.Protocol.DevToolsProtocolException ToException() =>
            new Diagnostics.Protocol.DevToolsProtocolException(ErrorCode, ErrorMessage ?? "Request failed.", ErrorData);

        /// <summary>
        /// The success branch can call Result.ToJsonString safely because IsError being false means
        /// Result is non-null.
        /// </summary>
        public override string ToString() => IsError ? $"error {ErrorCode}: {ErrorMessage}" : Result.ToJsonString();
    }

    public sealed class DevToolsEvent
    {
        /// <summary>
        /// Missing params become an empty object so Params is never null, while target may stay
        /// null.
        /// </summary>
        public DevToolsEvent(string method, JsonObject parameters, string target)
        {
            Method = method ?? throw new ArgumentNullException(nameof(method));
            Params = parameters ?? new JsonObject();
            Target = target;
        }

        public string Method { get; }
        public JsonObject Params { get; }
        /// <summary>イベントの生成元ターゲット。省略されうる。</summary>
        public string Target { get; }
        public override string ToString() => Method + " " + Params.ToJsonString();
    }

    /// <summary>
    /// DevTools プロトコルのクライアント。
    /// <para>リクエストの送受信・応答の相関を型なしで行う。</para>
    /// </summary>
    public sealed class DevToolsClient : IDisposable
    {
        /// <summary>
        /// Used for every locally produced failure except the pending limit: not connected,
        /// disposed, send failure and disconnect. It lies in JSON-RPC's implementation-defined
        /// server error range.
        /// </summary>
        public const int DisconnectedErrorCode = -32099;
        /// <summary>未決リクエストの上限を超えたことを示す失敗コード。</summary>
        public const int TooManyRequestsErrorCode = -32098;

        private readonly DevToolsTransport _transport;
        private readonly DevToolsClientOptions _options;
        /// <summary>
        /// The three handlers are stored so that Dispose removes exactly the delegates the
        /// constructor added.
        /// </summary>
        private readonly Action<ReadOnlyMemory<byte>> _onReceived;
        private readonly Action _onDisconnected;
        private readonly Action _onConnected;
        /// <summary>
        /// Guards _pending, _nextId, _disposed and _down; _dropped is updated with Interlocked
        /// instead.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Maps each in-flight request id to its callback; an entry leaves only through a response,
        /// FailPending or FailAll.
        /// </summary>
        private readonly Dictionary<long, Action<DevToolsResponse>> _pending = new Dictionary<long, Action<DevToolsResponse>>();
        /// <summary>
        /// Incremented before use, so the first id is 1 and 0 never names a request.
        /// </summary>
        private long _nextId;
        private long _dropped;
        private bool _disposed;
        /// <summary>
        /// Set by the transport's Disconnected event and cleared by Connected; Call rejects
        /// requests while it is set, even if the transport reports IsConnected.
        /// </summary>
        private bool _down;

        /// <summary>
        /// Subscribes to all three transport events immediately and stays subscribed until Dispose.
        /// </summary>
        public DevToolsClient(DevToolsTransport transport, DevToolsClientOptions options = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _options = options ?? new DevToolsClientOptions();
            _onReceived = OnReceived;
            _onDisconnected = OnTransportDisconnected;
            _onConnected = OnTransportConnected;
            transport.Received += _onReceived;
            transport.Disconnected += _onDisconnected;
            transport.Connected += _onConnected;
        }

        public DevToolsTransport Transport => _transport;
        /// <summary>
        /// Read without the lock and ignores _down, so it can differ from what Call decides.
        /// </summary>
        public bool IsConnected => !_disposed && _transport.IsConnected;
        public int PendingCount { get { lock (_gate) { return _pending.Count; } } }
        public long DroppedMessages => Interlocked.Read(ref _dropped);

        /// <summary>通知。クライアントは受け取ったものを転送する。</summary>
        public event Action<DevToolsEvent> EventReceived;
        public event Action Disconnected;

        /// <summary>callback は <see cref="DevToolsClientOptions.Dispatcher"/> 経由で呼ばれる。</summary>
        public void Call(string method, JsonObject parameters, string target, Action<DevToolsResponse> callback)
        {
            // Only method is required; a null parameters or target is omitted from the message,
            // and a null callback is replaced by a no-op.
            if (method == null) throw new ArgumentNullException(nameof(method));

            long id = 0;
            DevToolsResponse rejected = null;
            lock (_gate)
            {
                // The rejection is chosen inside the lock but delivered after it, so a callback
                // never runs while _gate is held. A MaxPendingRequests of 0 or less counts as 1,
                // so a second request while the first is unanswered fails with
                // TooManyRequestsErrorCode.
                if (_disposed || _down || !_transport.IsConnected)
                {
                    rejected = DevToolsResponse.Failure(DisconnectedErrorCode,
                        _disposed ? "The client is disposed." : "Not connected.");
                }
                else if (_pending.Count >= Math.Max(1, _options.MaxPendingRequests))
                {
                    rejected = DevToolsResponse.Failure(TooManyRequestsErrorCode, "Too many pending requests.");
                }
                else
                {
                    // The entry is registered before sending, so a response that arrives on the
                    // receive thread before SendAsync returns still finds its callback.
                    id = ++_nextId;
                    // The no-op lets FailPending, FailAll and OnReceived invoke the stored
                    // callback without a null check.
                    _pending.Add(id, callback ?? (_ => { }));
                }
            }
            if (rejected != null)
            {
                // A rejected request never reaches _pending, so the caller's own callback,
                // possibly null, is invoked directly.
                Deliver(() => callback?.Invoke(rejected));
                return;
            }

            // Builds for example
            // {"jsonrpc":"2.0","id":1,"method":"X","params":{...},"target":"t"}.
            JsonObject message = new JsonObject();
            message["jsonrpc"] = "2.0";
            message["id"] = id;
            message["method"] = method;
            if (parameters != null) message["params"] = parameters;
            if (target != null) message["target"] = target;

            Task sent;
            // A synchronous throw is handled like a failed send: the entry is removed and the
            // callback gets DisconnectedErrorCode with the exception message.
            try { sent = _transport.SendAsync(message.ToUtf8Bytes()); }
            catch (Exception e) { FailPending(id, e.Message); return; }

            // An already completed task is checked inline without a continuation; a successful
            // send leaves the entry waiting for OnReceived.
            if (sent.IsCompleted)
            {
                if (sent.IsFaulted || sent.IsCanceled) FailPending(id, sent.Exception?.GetBaseException().Message ?? "Send canceled.");
            }
            else
            {
                // If a response already consumed the entry, FailPending finds nothing and returns,
                // so a late send fault cannot complete a request twice.
                sent.ContinueWith(t => { if (t.IsFaulted || t.IsCanceled) FailPending(id, t.Exception?.GetBaseException().Message ?? "Send canceled."); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Any error response, local rejections included, faults the task with a
        /// DevToolsProtocolException. RunContinuationsAsynchronously keeps awaiting code from
        /// running inside the callback delivery.
        /// </summary>
        public Task<JsonValue> CallAsync(string method, JsonObject parameters = null, string target = null)
        {
            var tcs = new TaskCompletionSource<JsonValue>(TaskCreationOptions.RunContinuationsAsynchronously);
            Call(method, parameters, target, r =>
            {
                if (r.IsError) tcs.TrySetException(r.ToException());
                else tcs.TrySetResult(r.Result);
            });
            return tcs.Task;
        }

        /// <summary>
        /// Sends App.hello with the client name, which defaults to "JalleDor.DevTools", and the
        /// agent's current protocol version as a string; a null token is left out.
        /// </summary>
        public void Hello(string clientName, string token, Action<DevToolsResponse> callback)
        {
            JsonObject p = new JsonObject();
            p["client"] = clientName ?? "JalleDor.DevTools";
            p["protocolVersion"] = Diagnostics.Protocol.DevToolsAgent.CurrentProtocolVersion.ToString();
            if (token != null) p["token"] = token;
            Call("App.hello", p, null, callback);
        }

        // ---------------------------------------------------------------- 受信
        private void OnReceived(ReadOnlyMemory<byte> message)
        {
            // Parse exceptions and roots that are not objects are both counted as dropped instead
            // of propagating into the transport.
            JsonObject o;
            try
            {
                JsonValue v = JsonValue.Parse(message.Span, new JsonReaderOptions { MaxDepth = Math.Max(8, _options.MaxMessageDepth) });
                if (!(v is JsonObject obj)) { Interlocked.Increment(ref _dropped); return; }
                o = obj;
            }
            catch (Exception) { Interlocked.Increment(ref _dropped); return; }

            // id を持たず method を持つ → イベント
            if (o["method"] is JsonString eventMethod && !o.ContainsKey("id"))
            {
                // Only a string method with no id key at all counts as an event; a message
                // carrying both a method and an id is treated as a response.
                string name = eventMethod.Value;
                JsonObject parameters = o["params"] as JsonObject ?? new JsonObject();
                // A target that is not a JSON string is treated as absent.
                string target = (o["target"] as JsonString)?.Value;
                DevToolsEvent evt = new DevToolsEvent(name, parameters, target);
                // Handler exceptions are swallowed by SafeInvoke.
                Deliver(() => EventReceived?.Invoke(evt));
                return;
            }

            // 応答
            if (!(o["id"] is JsonNumber idNumber) || !idNumber.TryGetInt64(out long id))
            {
                // Reached when the id is missing, not a JSON number, or not representable as
                // Int64; for example an id sent as the string "7" is dropped.
                Interlocked.Increment(ref _dropped);
                return;
            }

            Action<DevToolsResponse> callback;
            lock (_gate)
            {
                // Unknown ids land here, including late replies to requests already failed by a
                // send error or a disconnect.
                if (!_pending.TryGetValue(id, out callback)) { Interlocked.Increment(ref _dropped); return; }
                _pending.Remove(id);
            }

            DevToolsResponse response;
            // When both error and result are present, error wins.
            if (o["error"] is JsonObject errorObject)
            {
                // A missing code, or one outside int range such as 5000000000, becomes
                // InternalError (-32603).
                int code = o["error"] is JsonObject eo && eo["code"] is JsonNumber cn && cn.TryGetInt64(out long cv) && cv >= int.MinValue && cv <= int.MaxValue
                    ? (int)cv
                    : Diagnostics.Protocol.DevToolsErrorCodes.InternalError;
                // A missing message becomes "Error"; data is passed through and may be null.
                response = DevToolsResponse.Failure(code, errorObject.GetStringOrDefault("message") ?? "Error", errorObject["data"]);
            }
            else
            {
                // A reply with neither field fails locally with InternalError; a null result would
                // otherwise read as an error with code 0.
                JsonValue result = o["result"];
                response = result != null
                    ? DevToolsResponse.Success(result)
                    : DevToolsResponse.Failure(Diagnostics.Protocol.DevToolsErrorCodes.InternalError, "Malformed response (neither 'result' nor 'error').");
            }
            Deliver(() => callback(response));
        }

        // ---------------------------------------------------------------- 切断の取扱い
        private void OnTransportConnected()
        {
            // Lets Call accept requests again; requests pending at the disconnect were already
            // failed.
            lock (_gate) _down = false;
        }

        private void OnTransportDisconnected()
        {
            // _down is set before the drain, so a racing Call is either registered in time to be
            // drained or rejected.
            lock (_gate) _down = true;
            FailAll("Disconnected.");
            // Raised only after the pending failures have been handed to Deliver.
            Deliver(() => Disconnected?.Invoke());
        }

        /// <summary>
        /// Removes the entry under the lock and invokes it outside; if the entry is gone, it does
        /// nothing. Send errors also use DisconnectedErrorCode, so IsDisconnected reports true for
        /// them.
        /// </summary>
        private void FailPending(long id, string message)
        {
            Action<DevToolsResponse> callback;
            lock (_gate)
            {
                if (!_pending.TryGetValue(id, out callback)) return;
                _pending.Remove(id);
            }
            DevToolsResponse r = DevToolsResponse.Failure(DisconnectedErrorCode, message);
            Deliver(() => callback(r));
        }

        /// <summary>
        /// Snapshots and clears the entries under the lock and then completes each one outside it,
        /// sharing a single response instance.
        /// </summary>
        private void FailAll(string message)
        {
            List<Action<DevToolsResponse>> callbacks;
            lock (_gate)
            {
                if (_pending.Count == 0) return;
                callbacks = new List<Action<DevToolsResponse>>(_pending.Values);
                _pending.Clear();
            }
            DevToolsResponse r = DevToolsResponse.Failure(DisconnectedErrorCode, message);
            foreach (Action<DevToolsResponse> cb in callbacks)
            {
                Action<DevToolsResponse> captured = cb;
                Deliver(() => captured(r));
            }
        }

        /// <summary>
        /// The dispatcher is read on each call, and SafeInvoke runs inside the posted action, so
        /// exceptions are swallowed on the dispatcher thread too.
        /// </summary>
        private void Deliver(Action action)
        {
            IDispatcher d = _options.Dispatcher;
            if (d != null) d.Post(() => SafeInvoke(action));
            else SafeInvoke(action);
        }

        /// <summary>
        /// Swallowing exceptions here means one failing callback does not stop FailAll from
        /// completing the rest.
        /// </summary>
        private static void SafeInvoke(Action action)
        {
            try { action(); }
            catch (Exception) { }
        }

        /// <summary>
        /// A second call returns early. Dispose unsubscribes, then fails the pending requests with
        /// "The client is disposed." but neither raises Disconnected nor disposes the transport.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _transport.Received -= _onReceived;
            _transport.Disconnected -= _onDisconnected;
            _transport.Connected -= _onConnected;
            FailAll("The client is disposed.");
        }
    }
}
