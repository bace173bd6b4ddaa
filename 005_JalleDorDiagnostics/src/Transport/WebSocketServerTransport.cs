using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace JalleDor.Diagnostics.Transport
{
    /// <summary>
    /// Встроенный WebSocket-сервер средствами BCL (TcpListener + RFC 6455) — один
    /// принятый клиент одновременно: новый при занятом соединении получает 503.
    /// </summary>
    public sealed partial class WebSocketServerTransport : DevToolsTransport
    {
        private readonly WebSocketServerOptions _options;
        private readonly object _gate = new object();
        private TcpListener? _listener;
        private WebSocketConnection? _current;
        private bool _stopped;

        public WebSocketServerTransport(WebSocketServerOptions? options = null)
        {
            _options = options ?? new WebSocketServerOptions();
            // Checked only once, here. Options stays exposed and mutable, and later edits are not
            // re-validated.
            if (_options.MaxMessageSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(options), "MaxMessageSize must be positive.");
            if (_options.MaxSendQueueBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(options), "MaxSendQueueBytes must be positive.");
        }

        /// <summary>Настройки сервера.</summary>
        public WebSocketServerOptions Options => _options;

        /// <summary>
        /// Фактический адрес слушателя после Start (с выбранным ОС портом при
        /// Port=0); null до старта.
        /// </summary>
        public IPEndPoint? LocalEndPoint { get; private set; }

        public override bool IsConnected
        {
            // Connected means a session is current, not that its handshake or close state is
            // known.
            get { lock (_gate) return _current != null; }
        }

        /// <summary>WebSocket binary frames carry real binary payloads — unlike text-mode pipes.</summary>
        public override bool SupportsBlobs => true;

        /// <summary>Запускает слушатель и фоновый цикл приёма.</summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_stopped)
                    throw new ObjectDisposedException(nameof(WebSocketServerTransport));
                // Start runs at most once per instance; after Dispose it throws instead.
                if (_listener != null)
                    throw new InvalidOperationException("The server is already started.");
                var listener = new TcpListener(_options.Address, _options.Port);
                listener.Start();
                _listener = listener;
                // Read after listener.Start so Port 0 reports the port the OS actually assigned.
                LocalEndPoint = (IPEndPoint)listener.LocalEndpoint;
            }
            // Not awaited and called outside _gate; the accept loop runs in the background.
            AcceptLoopAsync();
        }

        // ---------------- send -------

        /// <summary>Текущее принятое соединение или null.</summary>
        private WebSocketConnection? Current
        {
            get { lock (_gate) return _current; }
        }

        /// <summary>
        /// 0 when no client is connected.
        /// </summary>
        internal long QueuedSendBytes => Current?.QueuedBytes ?? 0;

        /// <summary>Enqueues a text message as one Text data frame.</summary>
        public override Task SendAsync(ReadOnlyMemory<byte> message)
            => Current?.EnqueueAsync(WebSocketConnection.OpText, message) ?? Task.CompletedTask;

        /// <summary>Enqueues one binary message as one Binary data frame.</summary>
        public override Task SendBlobAsync(ReadOnlyMemory<byte> data)
            => Current?.EnqueueAsync(WebSocketConnection.OpBinary, data) ?? Task.CompletedTask;

        /// <summary>Text data frame whose blocks follow as Binary frames without an interleaved element.</summary>
        public override Task SendWithBlobsAsync(ReadOnlyMemory<byte> message, IReadOnlyList<ReadOnlyMemory<byte>> blobs)
        {
            // Checked before the connection lookup, so null throws even when no client is
            // attached.
            if (blobs is null) throw new ArgumentNullException(nameof(blobs));
            // With no client the task completes at once and nothing is sent. With a client, a
            // false result means the message was dropped.
            return Current?.EnqueueAsync(WebSocketConnection.OpText, message, blobs) ?? Task.CompletedTask;
        }

        /// <summary>
        /// true, если сервер привязан не к loopback-адресу.
        /// </summary>
        public override bool AcceptsRemoteConnections => !IPAddress.IsLoopback(_options.Address);

        /// <summary>
        /// Graceful shutdown of the current connection with the given close code and reason.
        /// </summary>
        public Task DisconnectAsync(int closeCode = 1000, string reason = "")
            => Current?.CloseAsync(closeCode, reason) ?? Task.CompletedTask;

        public override Task DisconnectAsync(string reason)
            => DisconnectAsync(1008, reason);

        protected override void Dispose(bool disposing)
        {
            // The finalizer path does nothing; the listener and socket are released only through
            // Dispose.
            if (!disposing)
                return;
            TcpListener? listener;
            WebSocketConnection? current;
            lock (_gate)
            {
                if (_stopped)
                    return;
                // Set under _gate so a second Dispose returns early, and a later Start throws
                // ObjectDisposedException.
                _stopped = true;
                listener = _listener;
                current = _current;
            }
            // Stopping the listener first keeps it from accepting a new client while the current
            // one is cut.
            try { listener?.Stop(); }
            catch (Exception) { /* already stopped */ }
            // Abort sends no Close frame; pending sends complete with false.
            current?.Abort();
        }
    }
}
