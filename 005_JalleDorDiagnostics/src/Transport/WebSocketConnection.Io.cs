using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Transport
{
    /// <summary>The handshake, the receive loop, the single writer and the close of a connection.</summary>
    internal sealed partial class WebSocketConnection
    {
        /// <summary>
        /// Reads and answers the opening handshake. <paramref name="admit"/> is asked once the
        /// request is valid; when it says no, the client gets 503. Returns true once 101 is sent.
        /// </summary>
        public async Task<bool> HandshakeAsync(Func<bool> admit)
        {
            int limit = Math.Min(_options.MaxHandshakeSize, _rbuf.Length);
            int headEnd;
            try
            {
                using var timeout = new CancellationTokenSource(_options.HandshakeTimeout);
                while ((headEnd = IndexOfHeaderEnd()) < 0)
                {
                    if (_rlen >= limit)
                    {
                        await WriteRawAsync(WebSocketHandshake.BuildErrorResponse(431, "Request header too large")).ConfigureAwait(false);
                        return false;
                    }
                    int n = await _stream.ReadAsync(_rbuf.AsMemory(_rlen, limit - _rlen), timeout.Token).ConfigureAwait(false);
                    if (n == 0) return false;
                    _rlen += n;
                }

                // Bytes after the head (a client that sends its first frame at once) stay in the window.
                string head = Encoding.Latin1.GetString(_rbuf, 0, headEnd);
                _rpos = headEnd + 4;
                switch (WebSocketHandshake.Validate(WebSocketHandshake.Parse(head), _options))
                {
                    case WebSocketHandshake.RejectedResult rejected:
                        await WriteRawAsync(WebSocketHandshake.BuildErrorResponse(rejected.Status, rejected.Message)).ConfigureAwait(false);
                        return false;
                    case WebSocketHandshake.AcceptedResult accepted:
                        if (!admit())
                        {
                            await WriteRawAsync(WebSocketHandshake.BuildErrorResponse(503, "Another DevTools client is connected")).ConfigureAwait(false);
                            return false;
                        }
                        await WriteRawAsync(WebSocketHandshake.BuildAcceptResponse(accepted.Key)).ConfigureAwait(false);
                        return true;
                }
                return false;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads frames until the close handshake or a failure: whole messages go to TextReceived
        /// or BinaryReceived, pings are answered, protocol faults close with 1002, invalid UTF-8
        /// with 1007 and oversized messages with 1009.
        /// </summary>
        public async Task ReceiveLoopAsync()
        {
            if (_options.KeepAliveInterval > TimeSpan.Zero) _ = KeepAliveLoopAsync();
            byte[] message = Array.Empty<byte>();
            int messageLength = 0;
            byte messageOpcode = 0;
            bool inMessage = false;
            bool closing = false;
            try
            {
                while (!closing)
                {
                    if (!await FillAsync(2).ConfigureAwait(false)) break;
                    byte b0 = _rbuf[_rpos], b1 = _rbuf[_rpos + 1];
                    bool fin = (b0 & 0x80) != 0;
                    byte opcode = (byte)(b0 & 0x0F);
                    int lenCode = b1 & 0x7F;
                    int headerLength = 2 + (lenCode == 126 ? 2 : lenCode == 127 ? 8 : 0) + 4;
                    // Client frames must be masked and carry no extension bits.
                    if ((b0 & 0x70) != 0 || (b1 & 0x80) == 0)
                    {
                        await FailAsync(1002, "Protocol error").ConfigureAwait(false);
                        break;
                    }
                    if (!await FillAsync(headerLength).ConfigureAwait(false)) break;
                    long length = lenCode;
                    if (lenCode == 126) length = (_rbuf[_rpos + 2] << 8) | _rbuf[_rpos + 3];
                    else if (lenCode == 127)
                    {
                        length = 0;
                        for (int i = 0; i < 8; i++) length = (length << 8) | _rbuf[_rpos + 2 + i];
                    }
                    int maskAt = _rpos + headerLength - 4;
                    byte[] mask = { _rbuf[maskAt], _rbuf[maskAt + 1], _rbuf[maskAt + 2], _rbuf[maskAt + 3] };
                    _rpos += headerLength;

                    bool control = opcode >= OpClose;
                    if (control && (!fin || length > 125) || opcode is > OpBinary and < OpClose or > OpPong)
                    {
                        await FailAsync(1002, "Protocol error").ConfigureAwait(false);
                        break;
                    }

                    if (control)
                    {
                        byte[] payload = new byte[length];
                        if (!await ReadPayloadAsync(payload, 0, (int)length, mask).ConfigureAwait(false)) break;
                        if (opcode == OpPing) _ = EnqueuePongAsync(payload);
                        else if (opcode == OpClose)
                        {
                            closing = true;
                            await OnRemoteCloseAsync(payload).ConfigureAwait(false);
                        }
                        continue;
                    }

                    if (opcode == OpContinuation ? !inMessage : inMessage)
                    {
                        await FailAsync(1002, "Unexpected continuation").ConfigureAwait(false);
                        break;
                    }
                    if (opcode != OpContinuation)
                    {
                        inMessage = true;
                        messageOpcode = opcode;
                        messageLength = 0;
                    }
                    if (messageLength + length > _options.MaxMessageSize)
                    {
                        await FailAsync(1009, "Message too big").ConfigureAwait(false);
                        break;
                    }
                    int needed = messageLength + (int)length;
                    if (message.Length < needed) Array.Resize(ref message, Math.Max(needed, Math.Min(message.Length * 2, _options.MaxMessageSize)));
                    if (!await ReadPayloadAsync(message, messageLength, (int)length, mask).ConfigureAwait(false)) break;
                    messageLength = needed;
                    if (!fin) continue;

                    inMessage = false;
                    if (messageOpcode == OpText)
                    {
                        if (Utf8Util.IndexOfInvalid(message.AsSpan(0, messageLength)) >= 0)
                        {
                            await FailAsync(1007, "Invalid UTF-8").ConfigureAwait(false);
                            break;
                        }
                        Deliver(TextReceived, AsExact(message, messageLength));
                    }
                    else
                    {
                        Deliver(BinaryReceived, AsExact(message, messageLength));
                    }
                }
            }
            catch (Exception)
            {
                // The socket failed or was aborted.
                closing = false;
            }
            finally
            {
                // Without a close handshake in progress there is nothing left to wait for.
                if (!closing) Abort();
                _finished.TrySetResult(true);
            }
        }

        /// <summary>Starts the close handshake with the given code and reason.</summary>
        public Task<bool> CloseAsync(int code, string reason)
            => EnqueueAsync(OpClose, ClosePayload(code, reason));

        private Task FailAsync(int code, string reason) => CloseAsync(code, reason);

        private async Task OnRemoteCloseAsync(byte[] payload)
        {
            int code = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 1005;
            RemoteCloseCode = code;
            if (payload.Length == 1 || (payload.Length >= 2 && !IsValidCloseCode(code)))
            {
                await FailAsync(1002, "Invalid close code").ConfigureAwait(false);
                return;
            }
            if (payload.Length > 2 && Utf8Util.IndexOfInvalid(payload.AsSpan(2)) >= 0)
            {
                await FailAsync(1007, "Invalid UTF-8").ConfigureAwait(false);
                return;
            }
            bool alreadySent;
            lock (_sendGate) alreadySent = _closeSent;
            // Our own Close went first: the handshake is now complete.
            if (alreadySent) Abort();
            else await EnqueueAsync(OpClose, code == 1005 ? Array.Empty<byte>() : ClosePayload(code, "")).ConfigureAwait(false);
        }

        /// <summary>Makes at least <paramref name="count"/> unread bytes available in the window; false at end of stream.</summary>
        private async Task<bool> FillAsync(int count)
        {
            if (_rlen - _rpos >= count) return true;
            if (_rpos > 0)
            {
                Buffer.BlockCopy(_rbuf, _rpos, _rbuf, 0, _rlen - _rpos);
                _rlen -= _rpos;
                _rpos = 0;
            }
            while (_rlen < count)
            {
                int n = await _stream.ReadAsync(_rbuf.AsMemory(_rlen)).ConfigureAwait(false);
                if (n == 0) return false;
                _rlen += n;
                Volatile.Write(ref _lastActivity, Stopwatch.GetTimestamp());
            }
            return true;
        }

        /// <summary>Reads a masked payload into <paramref name="dest"/> and unmasks it.</summary>
        private async Task<bool> ReadPayloadAsync(byte[] dest, int offset, int length, byte[] mask)
        {
            int done = Math.Min(length, _rlen - _rpos);
            Buffer.BlockCopy(_rbuf, _rpos, dest, offset, done);
            _rpos += done;
            while (done < length)
            {
                int n = await _stream.ReadAsync(dest.AsMemory(offset + done, length - done)).ConfigureAwait(false);
                if (n == 0) return false;
                done += n;
                Volatile.Write(ref _lastActivity, Stopwatch.GetTimestamp());
            }
            for (int i = 0; i < length; i++) dest[offset + i] ^= mask[i & 3];
            return true;
        }

        /// <summary>Pings an idle client every KeepAliveInterval; no traffic for KeepAliveTimeout more aborts.</summary>
        private async Task KeepAliveLoopAsync()
        {
            var interval = _options.KeepAliveInterval;
            while (!_finished.Task.IsCompleted)
            {
                await Task.WhenAny(Task.Delay(interval), _finished.Task).ConfigureAwait(false);
                if (_finished.Task.IsCompleted) return;
                var idle = Stopwatch.GetElapsedTime(Volatile.Read(ref _lastActivity));
                if (idle >= interval + _options.KeepAliveTimeout)
                {
                    Abort();
                    return;
                }
                if (idle >= interval) _ = EnqueuePingAsync();
            }
        }

        /// <summary>The single writer: sends queued frames in order until the queue is empty.</summary>
        private async Task PumpAsync()
        {
            while (true)
            {
                SendItem item;
                lock (_sendGate)
                {
                    if (_queue.Count == 0 || _aborted)
                    {
                        _pumping = false;
                        return;
                    }
                    item = _queue.Dequeue();
                    _queuedBytes -= item.Cost;
                    if (ReferenceEquals(item, _queuedPong)) _queuedPong = null;
                    if (ReferenceEquals(item, _queuedPing)) _queuedPing = null;
                }
                try
                {
                    await WriteFrameAsync(item.Opcode, item.Payload).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    item.Done.TrySetResult(false);
                    lock (_sendGate) _pumping = false;
                    Abort();
                    return;
                }
                item.Done.TrySetResult(true);
                if (item.Opcode == OpClose) OnCloseSent();
            }
        }

        /// <summary>Writes one unmasked server frame.</summary>
        private async Task WriteFrameAsync(byte opcode, ReadOnlyMemory<byte> payload)
        {
            int length = payload.Length;
            var header = new byte[length < 126 ? 2 : length <= ushort.MaxValue ? 4 : 10];
            header[0] = (byte)(0x80 | opcode);
            if (length < 126) header[1] = (byte)length;
            else if (length <= ushort.MaxValue)
            {
                header[1] = 126;
                header[2] = (byte)(length >> 8);
                header[3] = (byte)length;
            }
            else
            {
                header[1] = 127;
                for (int i = 0; i < 8; i++) header[9 - i] = (byte)((long)length >> (8 * i));
            }
            await _stream.WriteAsync(header).ConfigureAwait(false);
            if (length > 0) await _stream.WriteAsync(payload).ConfigureAwait(false);
            await _stream.FlushAsync().ConfigureAwait(false);
        }

        private async Task WriteRawAsync(byte[] bytes)
        {
            await _stream.WriteAsync(bytes).ConfigureAwait(false);
            await _stream.FlushAsync().ConfigureAwait(false);
        }
    }
}
