using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace JalleDor.Diagnostics.Transport
{
    /// <summary>The accept loop: one client at a time, a second one is answered 503.</summary>
    public sealed partial class WebSocketServerTransport
    {
        private async Task AcceptLoopAsync()
        {
            TcpListener? listener;
            lock (_gate) listener = _listener;
            while (listener != null)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The listener was stopped by Dispose.
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            var connection = new WebSocketConnection(client, _options)
            {
                TextReceived = data => OnReceived(data),
                BinaryReceived = data => OnBlobReceived(data),
            };
            bool admitted = await connection.HandshakeAsync(() =>
            {
                lock (_gate)
                {
                    if (_stopped || _current != null) return false;
                    _current = connection;
                    return true;
                }
            }).ConfigureAwait(false);
            if (!admitted)
            {
                lock (_gate)
                {
                    if (_current == connection) _current = null;
                }
                connection.Abort();
                return;
            }

            try { OnConnected(); } catch (Exception) { /* a subscriber's fault */ }
            await connection.ReceiveLoopAsync().ConfigureAwait(false);
            lock (_gate)
            {
                if (_current == connection) _current = null;
            }
            try { OnDisconnected(); } catch (Exception) { /* a subscriber's fault */ }
        }
    }
}
