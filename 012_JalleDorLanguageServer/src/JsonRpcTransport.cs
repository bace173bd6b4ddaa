using System.Text;
using System.Text.Json;

namespace JalleDor.LanguageServer;

/// <summary>
/// JSON-RPC over a pair of streams with LSP framing: each message is a header block
/// (<c>Content-Length: N</c>, other headers ignored) ended by an empty line, then N bytes of UTF-8
/// JSON. Concurrent writers are serialized so frames never interleave.
/// </summary>
public sealed class JsonRpcTransport : IDisposable
{
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public JsonRpcTransport(Stream input, Stream output)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _output = output ?? throw new ArgumentNullException(nameof(output));
    }

    /// <summary>
    /// Reads the next message. Returns null at end of stream; throws InvalidDataException for a
    /// frame without a valid Content-Length and JsonException for a body that is not JSON (that
    /// body is consumed, so the next read starts at the next frame).
    /// </summary>
    public async Task<JsonDocument?> ReadMessageAsync(CancellationToken cancellationToken = default)
    {
        int contentLength = -1;
        var sawHeader = false;
        while (true)
        {
            var line = await ReadHeaderLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null) return null;
            if (line.Length == 0)
            {
                // An empty line before any header is stray whitespace between frames.
                if (!sawHeader) continue;
                break;
            }

            sawHeader = true;
            var colon = line.IndexOf(':');
            if (colon <= 0) throw new InvalidDataException("Malformed header line: " + line);
            // Other headers (Content-Type) are allowed and ignored.
            if (line.AsSpan(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && (!int.TryParse(line.AsSpan(colon + 1).Trim(), out contentLength) || contentLength < 0))
            {
                throw new InvalidDataException("Invalid Content-Length header: " + line);
            }
        }

        if (contentLength < 0) throw new InvalidDataException("Missing Content-Length header.");

        var body = new byte[contentLength];
        var offset = 0;
        while (offset < contentLength)
        {
            var read = await _input.ReadAsync(body.AsMemory(offset, contentLength - offset), cancellationToken).ConfigureAwait(false);
            if (read <= 0) return null;
            offset += read;
        }

        return JsonDocument.Parse(body);
    }

    /// <summary>Writes one message built by <paramref name="write"/> as a single frame.</summary>
    public async Task WriteMessageAsync(Action<Utf8JsonWriter> write, CancellationToken cancellationToken = default)
    {
        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            write(writer);
        }

        var header = Encoding.ASCII.GetBytes($"Content-Length: {buffer.Length}\r\n\r\n");
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _output.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await _output.WriteAsync(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), cancellationToken).ConfigureAwait(false);
            await _output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    // Reads one CRLF- (or LF-) terminated ASCII header line; null at end of stream.
    private async Task<string?> ReadHeaderLineAsync(CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            var read = await _input.ReadAsync(one.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
            if (read <= 0) return sb.Length == 0 ? null : sb.ToString();
            var c = (char)one[0];
            if (c == '\n')
            {
                if (sb.Length > 0 && sb[^1] == '\r') sb.Length--;
                return sb.ToString();
            }
            sb.Append(c);
        }
    }

    public void Dispose() => _writeGate.Dispose();
}
