/*
 * Parses and checks a WebSocket opening request and builds the raw HTTP reply. Parse turns the
 * request head into a Request with method, target, version and case-insensitive headers, and
 * returns null when the grammar is broken. Validate takes that Request, where null becomes a 400,
 * and returns a Result holding either the accepted key or a status with a message. The caller then
 * turns the accepted key into a 101 with BuildAcceptResponse, or the rejection into a response
 * with BuildErrorResponse. Everything is static and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace JalleDor.Diagnostics.Transport
{
    /// <summary>Opening handshake (RFC 6455 §4): request parsing and validation + 101 construction.</summary>
    internal static class WebSocketHandshake
    {
        // RFC 6455 §4.2.2: the fixed GUID of the accept key.
        private const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>Sec-WebSocket-Accept for the given key (server reply).</summary>
        public static string ComputeAccept(string key)
        {
            // The accept value is the Base64 of the SHA-1 of the ASCII key followed by the fixed
            // GUID, so the 20-byte hash always yields a 28-character string.
            using var sha1 = SHA1.Create();
            return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + Guid)));
        }

        internal sealed class Request
        {
            public string Method = "";
            public string Target = "";
            public string Version = "";
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Returns null when the header is absent; lookup ignores case, so "host" finds "Host".
            /// </summary>
            public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>
        /// Parses the request head (terminated by empty CRLF). null on a grammatically
        /// broken head. Obsolete obs-fold header continuations are rejected (invalid since RFC 9112 — 400).
        /// </summary>
        public static Request Parse(string head)
        {
            // Only CRLF separates lines, and a head ending in CRLF leaves trailing empty entries
            // that the loop below skips.
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
                return null;
            // The request line must split into exactly three parts on single spaces: "GET /ws
            // HTTP/1.1" passes, while a doubled space adds an empty part and fails.
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3)
                return null;
            var req = new Request { Method = requestLine[0], Target = requestLine[1], Version = requestLine[2] };
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0)
                    continue;
                if (line[0] == ' ' || line[0] == '\t')
                    return null; // obs-fold continuation is deprecated/invalid (RFC 9112 §5.2) — 400
                var colon = line.IndexOf(':');
                // A missing colon (-1) or an empty name (0) makes the whole head invalid.
                if (colon <= 0)
                    return null;
                var name = line.Substring(0, colon);
                if (name.IndexOf(' ') >= 0 || name.IndexOf('\t') >= 0)
                    return null; // no whitespace before colon (RFC 9112 §5.1)
                // Only the first colon splits the line, so "Host: localhost:9222" keeps
                // "localhost:9222". A repeated header is joined with ", ", so separate
                // "keep-alive" and "Upgrade" Connection lines become "keep-alive, Upgrade", which
                // HasToken splits again.
                var value = line.Substring(colon + 1).Trim(' ', '\t');
                // Headers are multi-valued (RFC 9110 §5.2): Connection: keep-alive, Upgrade.
                req.Headers[name] = req.Headers.TryGetValue(name, out var existing)
                    ? existing + ", " + value : value;
            }
            return req;
        }

        /// <summary>Outcome cases of the handshake validation.</summary>
        internal readonly record struct AcceptedResult(string Key);
        internal readonly record struct RejectedResult(int Status, string Message);

        /// <summary>
        /// Union: exactly ONE of the two cases AcceptedResult/RejectedResult.
        /// The accepted case carries the key for building 101.
        /// </summary>
        [Union]
        internal struct Result : IUnion
        {
            /// <summary>
            /// Holds the boxed AcceptedResult or RejectedResult; callers tell the cases apart by
            /// testing the type of Value.
            /// </summary>
            public object? Value { get; }
            public Result(AcceptedResult value) => Value = value;
            public Result(RejectedResult value) => Value = value;
        }

        /// <summary>Validates RFC 6455 §4.2.1 (plus Host/path matching and the origin policy).</summary>
        public static WebSocketHandshake.Result Validate(Request req, WebSocketServerOptions options)
        {
            // The checks run in a fixed order and the first failure decides the status, so a POST
            // with a bad key gets 405, not 400.
            if (req == null)
                return new Result(new RejectedResult(400, "Malformed HTTP request"));
            if (req.Method != "GET")
                return new Result(new RejectedResult(405, "Method Not Allowed"));
            // "HTTP/1.1" passes, while "HTTP/1.0" and "HTTP/2" are both rejected.
            if (!req.Version.StartsWith("HTTP/1.", StringComparison.Ordinal) || req.Version == "HTTP/1.0")
                return new Result(new RejectedResult(400, "HTTP/1.1 or later is required"));
            if (options.Path != null)
            {
                var path = req.Target;
                var q = path.IndexOf('?');
                // The query is ignored for matching: "/devtools?id=1" compares as "/devtools",
                // case-sensitively.
                if (q >= 0) path = path.Substring(0, q);
                if (!string.Equals(path, options.Path, StringComparison.Ordinal))
                    return new Result(new RejectedResult(404, "Not Found"));
            }
            if (req.Header("Host") == null)
                return new Result(new RejectedResult(400, "Missing Host header"));
            if (!HasToken(req.Header("Upgrade"), "websocket"))
                return new Result(new RejectedResult(400, "Missing 'Upgrade: websocket'"));
            if (!HasToken(req.Header("Connection"), "Upgrade"))
                return new Result(new RejectedResult(400, "Missing 'Connection: Upgrade'"));
            // The version is matched as a token, so a list such as "8, 13" is accepted.
            if (!HasToken(req.Header("Sec-WebSocket-Version"), "13"))
                return new Result(new RejectedResult(426, "Unsupported WebSocket version"));
            var key = req.Header("Sec-WebSocket-Key");
            if (key == null || !IsValidKey(key))
                return new Result(new RejectedResult(400, "Invalid Sec-WebSocket-Key"));
            // Browsers impose NO origin restriction on WebSocket: validation only by its own policy.
            var originOk = options.OriginValidator ?? WebSocketServerOptions.IsLocalOrigin;
            // A request without Origin passes null to the policy; the default IsLocalOrigin
            // accepts that case.
            if (!originOk(req.Header("Origin")))
                return new Result(new RejectedResult(403, "Origin not allowed"));
            return new Result(new AcceptedResult(key));
        }

        private static bool IsValidKey(string key)
        {
            // The key must decode to exactly 16 bytes, which is a 24-character Base64 string with
            // padding; text that is not Base64 throws FormatException and yields false.
            try { return Convert.FromBase64String(key).Length == 16; }
            catch (FormatException) { return false; }
        }

        private static bool HasToken(string header, string token)
        {
            if (header == null)
                return false;
            foreach (var t in header.Split(','))
            {
                // Each comma-separated item is trimmed and compared without case, so "keep-alive,
                // Upgrade" contains "upgrade", but "websocket2" does not match "websocket".
                if (string.Equals(t.Trim(' ', '\t'), token, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Raw 101 response for the given key.</summary>
        public static byte[] BuildAcceptResponse(string key)
            => Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + ComputeAccept(key) + "\r\n\r\n");

        public static byte[] BuildErrorResponse(int status, string message)
        {
            // Statuses not listed here get the generic reason phrase "Error".
            var reason = status switch
            {
                400 => "Bad Request",
                403 => "Forbidden",
                404 => "Not Found",
                405 => "Method Not Allowed",
                426 => "Upgrade Required",
                431 => "Request Header Fields Too Large",
                503 => "Service Unavailable",
                _ => "Error",
            };
            // Content-Length uses the UTF-8 byte count of the message, so non-ASCII text is sized
            // correctly while the head itself is encoded as ASCII.
            var body = Encoding.UTF8.GetBytes(message);
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            if (status == 426)
                sb.Append("Sec-WebSocket-Version: 13\r\n"); // RFC 6455 §4.2.2: the server's supported version
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // Each error reply announces that the connection will be closed.
            sb.Append("Connection: close\r\n\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            var resp = new byte[head.Length + body.Length];
            System.Buffer.BlockCopy(head, 0, resp, 0, head.Length);
            System.Buffer.BlockCopy(body, 0, resp, head.Length, body.Length);
            return resp;
        }
    }
}
