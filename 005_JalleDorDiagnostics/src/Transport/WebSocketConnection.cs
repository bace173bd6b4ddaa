using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace JalleDor.Diagnostics.Transport
{
    /// <summary>
    /// Одно принятое TCP-соединение WebSocket-сервера.
    /// Владеет NetworkStream и TcpClient: Abort() освобождает сокет.
    ///
    /// Отправка — очередь с точным учётом байт: каждый элемент — один WebSocket-кадр;
    /// кадр данных и его бинарные блоки ставятся в очередь подряд, без чужих элементов
    /// между ними. Переполнение очереди MaxSendQueueBytes: очередь заменяется одним
    /// Close(1008), вызывающие по выброшенным элементам получают false, через
    /// CloseTimeout соединение закрывается принудительно.
    /// </summary>
    internal sealed partial class WebSocketConnection
    {
        // RFC 6455 §5.2.
        internal const byte OpContinuation = 0x0;
        internal const byte OpText = 0x1;
        internal const byte OpBinary = 0x2;
        internal const byte OpClose = 0x8;
        internal const byte OpPing = 0x9;
        internal const byte OpPong = 0xA;

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly WebSocketServerOptions _options;
        /// <summary>
        /// Shared receive window: bytes at _rpos.._rlen-1 are buffered but not yet consumed. Both
        /// the handshake head and frames are parsed from here.
        /// </summary>
        private readonly byte[] _rbuf = new byte[16 * 1024];
        private int _rpos;
        private int _rlen;

        // ---------------- send side (queue state below is under _sendGate) --------
        // Elements carry the opcode to write and a cost already counted in the queue:
        // payload + per-element maximal overhead {header 2 + ext64 8 + mask key 4}.
        private readonly object _sendGate = new object();
        private readonly Queue<SendItem> _queue = new Queue<SendItem>();
        private long _queuedBytes;
        private SendItem _queuedPong; // coalesced (at most one pending Pong)
        private SendItem _queuedPing; // coalesced (at most one pending Ping)
        private bool _pumping;    // the single writer is running
        private bool _closeSent;  // a Close element is queued or already sent — allow no more
        private bool _aborted;    // the connection is gone for sends
        private long _lastActivity = Stopwatch.GetTimestamp();

        public Action<byte[]> TextReceived;
        public Action<byte[]> BinaryReceived;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Finished from running inline on the
        /// thread that ends the session.
        /// </summary>
        private readonly TaskCompletionSource<bool> _finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public WebSocketConnection(TcpClient client, WebSocketServerOptions options)
        {
            _client = client;
            _stream = client.GetStream();
            _options = options;
        }

        /// <summary>Completes when the session ends (any path).</summary>
        public Task Finished => _finished.Task;

        internal long QueuedBytes
        {
            get
            {
                lock (_sendGate) return _queuedBytes;
            }
        }

        /// <summary>Connection close code received from the client, if its close message arrived.</summary>
        public int? RemoteCloseCode { get; private set; }

        // ---------------- handshake helpers ------------------------------------

        private int IndexOfHeaderEnd()
        {
            // Starts at 3 because each check looks three bytes back. The result is the index of
            // the first CR, which is also the head length without the terminator. For "AB\r\n\r\n"
            // it returns 2.
            for (var i = 3; i < _rlen; i++)
            {
                if (_rbuf[i] == (byte)'\n' && _rbuf[i - 1] == (byte)'\r' && _rbuf[i - 2] == (byte)'\n' && _rbuf[i - 3] == (byte)'\r')
                    return i - 3;
            }
            return -1;
        }

        /// <summary>
        /// Copies the first length bytes into a new array, so a handler gets an array whose Length
        /// is exactly the message size and which later reads into the buffer cannot change.
        /// </summary>
        private static byte[] AsExact(byte[] buffer, int length)
        {
            var exact = new byte[length];
            Buffer.BlockCopy(buffer, 0, exact, 0, length);
            return exact;
        }

        private static void Deliver(Action<byte[]> handler, byte[] data)
        {
            // A throwing handler is swallowed, so the read loop carries on to the next message.
            try { handler?.Invoke(data); } catch (Exception) { /* never break the session */ }
        }

        // ---------------- close-code validation -----------------------

        /// <summary>RFC 6455 §7.4.1/§7.4.2: list of application-validly-usable close codes.</summary>
        internal static bool IsValidCloseCode(int code)
        {
            // 1004, 1005, 1006 and 1015 are left out: RFC 6455 reserves them and they must not
            // appear in a Close frame.
            if (code >= 1000 && code <= 1003) return true;
            if (code >= 1007 && code <= 1014) return true; // 1012/1013/1014 are IANA-registered
            return code >= 3000 && code <= 4999;
        }

        /// <summary>
        /// Close payload: 2-byte big-endian code + UTF-8 reason, truncated as a whole code
        /// point so the reason is ≤ 123 bytes (control frame limit of §5.5).
        /// </summary>
        internal static byte[] ClosePayload(int code, string reason)
        {
            byte[] reasonBytes = Encoding.UTF8.GetBytes(reason ?? string.Empty);
            int len = reasonBytes.Length;
            // A control payload is at most 125 bytes, and 2 of them go to the code, which leaves
            // 123 for the reason.
            if (len > 123)
            {
                len = 123;
                // do not cut the code point: go back to the lead byte of the byte we cut off
                while (len > 0 && (reasonBytes[len] & 0b1100_0000) == 0b1000_0000) len--;
            }
            var payload = new byte[2 + len];
            payload[0] = (byte)(code >> 8);
            payload[1] = (byte)code;
            Buffer.BlockCopy(reasonBytes, 0, payload, 2, len);
            return payload;
        }

        private bool HasUnreadInput()
        {
            // Available throws once the socket is disposed; that case counts as no input.
            try { return _client.Available > 0; } catch (Exception) { return false; }
        }

        // ---------------- send path -------------------------------------------

        /// <summary>
        /// Enqueues a frame for writing; the returned task yields false when the
        /// connection is closing, aborted or the queue overflowed.
        /// </summary>
        public Task<bool> EnqueueAsync(byte opcode, ReadOnlyMemory<byte> payload)
            => EnqueueAsync(opcode, payload, null);

        /// <summary>
        /// Data frame plus its binary blocks as ONE queue operation: the block frames
        /// follow the data frame contiguously with no other element between them. The
        /// task of the LAST element carries the result.
        /// </summary>
        public Task<bool> EnqueueAsync(byte opcode, ReadOnlyMemory<byte> payload, IReadOnlyList<ReadOnlyMemory<byte>> binaryFollowers)
        {
            var item = new SendItem(opcode, payload);
            var result = item;
            // The group is judged as a whole. A 100-byte text frame with two 1,000-byte blocks
            // costs 114 + 1,014 + 1,014 = 2,142.
            var cost = item.Cost;

            SendItem[] followers = null;
            if (binaryFollowers != null && binaryFollowers.Count > 0)
            {
                followers = new SendItem[binaryFollowers.Count];
                for (var i = 0; i < followers.Length; i++)
                {
                    followers[i] = new SendItem(OpBinary, binaryFollowers[i]);
                    cost += followers[i].Cost;
                }
                result = followers[followers.Length - 1];
            }

            bool start = false;
            SendItem[] overflowed = null;

            lock (_sendGate)
            {
                // Nothing is queued after Close or Abort. Every such caller gets the same
                // completed false task.
                if (_closeSent || _aborted) return s_false;

                // Overflow policy: only data frames may hit the limit. A frame larger than
                // the limit is nonetheless admitted when the queue is empty — it would
                // never fit otherwise.
                if ((opcode == (byte)OpText || opcode == (byte)OpBinary || opcode == (byte)OpContinuation) &&
                    _queuedBytes > 0 && _queuedBytes + cost > _options.MaxSendQueueBytes)
                {
                    // The new item and its followers are never queued; their caller receives
                    // s_false.
                    overflowed = OverflowLocked(ref start);
                }
                else
                {
                    // Set under the same lock as the enqueue, so no later data frame can land
                    // behind the Close.
                    if (opcode == (byte)OpClose) _closeSent = true;
                    EnqueueLocked(item, ref start);
                    if (followers != null)
                    {
                        foreach (var follower in followers) EnqueueLocked(follower, ref start);
                    }
                }
            }

            if (overflowed != null)
            {
                // Fail the dropped targets, then cut the connection after the close timeout.
                foreach (var target in overflowed) target.Done.TrySetResult(false);
                // Forces the socket shut even if the client never answers the 1008 Close.
                _ = Task.Delay(_options.CloseTimeout).ContinueWith(_ => Abort(), TaskScheduler.Default);
            }
            // Only the caller that switched _pumping from false to true starts a pump, which keeps
            // one writer at a time.
            if (start) _ = Task.Run(PumpAsync);

            return overflowed == null ? result.Done.Task : s_false;
        }

        private void EnqueueLocked(SendItem item, ref bool start)
        {
            _queue.Enqueue(item);
            _queuedBytes += item.Cost;
            if (!_pumping)
            {
                _pumping = true;
                start = true;
            }
        }

        private SendItem[] OverflowLocked(ref bool start)
        {
            // ToArray keeps queue order. The caller fails these tasks after leaving the lock.
            var dropped = _queue.ToArray();
            _queue.Clear();
            foreach (var d in dropped) _queuedBytes -= d.Cost;
            // Coalescing targets were dropped with the queue. Clearing them stops a later pong or
            // ping from joining an element that will never be sent.
            _queuedPong = _queuedPing = null;
            _closeSent = true;
            // Queued directly through EnqueueLocked, bypassing the _closeSent check that now
            // blocks every other sender.
            EnqueueLocked(new SendItem(OpClose, ClosePayload(1008, "Send queue overflow: the DevTools client is not reading")), ref start);
            return dropped;
        }

        /// <summary>
        /// Server's Pong in reply to the client's Ping (RFC 6455 — identical payload).
        /// While a pong is still pending, later pongs are coalesced into it: it carries
        /// the latest payload and its task is returned.
        /// </summary>
        private Task<bool> EnqueuePongAsync(byte[] payload)
        {
            lock (_sendGate)
            {
                if (_queuedPong != null && !_closeSent && !_aborted)
                {
                    // Keep one pending pong carrying the LATEST payload: a sustained ping
                    // stream must not grow the queue.
                    _queuedBytes += payload.Length - _queuedPong.Payload.Length;
                    _queuedPong.Payload = payload;
                    return _queuedPong.Done.Task;
                }
            }
            var pong = new SendItem(OpPong, payload);
            bool start = false;
            lock (_sendGate)
            {
                // Re-checked because the state can change between the two lock sections.
                if (_closeSent || _aborted) return s_false;
                EnqueueLocked(pong, ref start);
                _queuedPong = pong;
            }
            if (start) _ = Task.Run(PumpAsync);
            return pong.Done.Task;
        }

        /// <summary>
        /// Server keep-alive Ping. At most ONE pending server ping at a time — repeated
        /// ticks must not grow the queue. Empty payload.
        /// </summary>
        private Task<bool> EnqueuePingAsync()
        {
            var ping = new SendItem(OpPing, Array.Empty<byte>());
            bool start = false;
            lock (_sendGate)
            {
                if (_closeSent || _aborted) return s_false;
                // Repeated ticks all receive the pending ping's task instead of queuing another
                // element.
                if (_queuedPing != null) return _queuedPing.Done.Task; // one already pending
                EnqueueLocked(ping, ref start);
                _queuedPing = ping;
            }
            if (start) _ = Task.Run(PumpAsync);
            return ping.Done.Task;
        }

        private void OnCloseSent()
        {
            // RFC 6455 §5.5.1/§7.1.1: when the client's Close already arrived, the close
            // handshake is complete — drop the TCP connection now; otherwise after the close timeout.
            if (RemoteCloseCode.HasValue)
            {
                Abort();
                return;
            }
            _ = Task.Delay(_options.CloseTimeout).ContinueWith(_ => Abort(), TaskScheduler.Default);
        }

        public void Abort()
        {
            SendItem[] dropped;
            lock (_sendGate)
            {
                // Idempotent: only the first call fails the queued items and closes the client.
                if (_aborted) return;
                _aborted = true;
                dropped = _queue.ToArray();
                _queue.Clear();
                foreach (var d in dropped) _queuedBytes -= d.Cost;
                _queuedPong = _queuedPing = null;
            }
            // Completed outside the lock; continuations are asynchronous anyway.
            foreach (var target in dropped) target.Done.TrySetResult(false);
            try { _client.Close(); } catch (Exception) { /* already closed */ }
        }

        private static readonly Task<bool> s_false = Task.FromResult(false);

        /// <summary>
        /// An element of the ordered send queue: one WebSocket frame plus the
        /// completion of the awaiting callers.
        /// </summary>
        private sealed class SendItem
        {
            public readonly byte Opcode;
            /// <summary>
            /// Mutable only so pong coalescing can swap it while the item is queued. Cost follows
            /// the current payload.
            /// </summary>
            public ReadOnlyMemory<byte> Payload;
            // RunContinuationsAsynchronously: completion must not run an awaiting caller
            // inline on the completing thread.
            public readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public SendItem(byte opcode, ReadOnlyMemory<byte> payload)
            {
                Opcode = opcode;
                Payload = payload;
            }

            /// <summary>Payload + max overhead of one wire element (header 2 + ext64 8 + mask key 4).</summary>
            public long Cost => Payload.Length + 2 + 8 + 4;
        }
    }
}
