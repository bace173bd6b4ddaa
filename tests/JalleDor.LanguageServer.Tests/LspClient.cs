/*
 * Connects a LanguageServer to a test-side JsonRpcTransport over two in-memory pipes. The hot
 * reload coordinator and preview orchestrator are registered as extra handlers and exposed to
 * tests. Each request gets an increasing id and waits for the reply with that id, queuing
 * everything else read meanwhile; NextMessageAsync drains that queue before reading more. Disposal
 * sends shutdown and exit and requires the server loop to end with code 0.
 */
using Xunit;
using System.IO.Pipelines;
using System.Text.Json;
using JalleDor.LanguageServer;
using JalleDor.LanguageServer.HotReload;
using JalleDor.LanguageServer.Preview;

namespace JalleDor.LanguageServer.Tests;

/// <summary>An in-process session: the server runs on pipes, the client speaks through the same transport class.</summary>
internal sealed class LspClient : IAsyncDisposable
{
    private readonly JsonRpcTransport _client;
    private readonly Task<int> _run;
    private readonly Queue<JsonElement> _notifications = new();
    /// <summary>
    /// The last request id used, so the first request gets 1.
    /// </summary>
    private int _nextId;

    public LspClient()
    {
        var toServer = new Pipe();
        var toClient = new Pipe();
        var service = new JalleDorLanguageService();
        HotReload = new HotReloadCoordinator(service);
        // The server reads toServer and writes toClient. The client transport uses the opposite
        // ends.
        var server = new LanguageServer(new JsonRpcTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream()), service);
        Preview = new PreviewOrchestrator(service);
        server.RegisterHandler(HotReload);
        server.RegisterHandler(Preview);
        _client = new JsonRpcTransport(toClient.Reader.AsStream(), toServer.Writer.AsStream());
        // RunAsync runs on the thread pool, and its int result is the exit code checked on
        // disposal.
        _run = Task.Run(() => server.RunAsync());
    }

    /// <summary>Messages read while waiting for a reply and not yet taken.</summary>
    public IEnumerable<JsonElement> Queued => _notifications;

    public HotReloadCoordinator HotReload { get; }
    public PreviewOrchestrator Preview { get; }

    public Task NotifyAsync(string method, object? @params) => WriteAsync(null, method, @params);

    public Task WriteRawAsync(string body) => _client.WriteMessageAsync(w => w.WriteRawValue(body, skipInputValidation: true));

    public async Task<JsonElement> RequestAsync(string method, object? @params)
    {
        var id = ++_nextId;
        await WriteAsync(id, method, @params);
        while (true)
        {
            var message = await ReadAsync();
            // Only numeric ids match, so server-to-client requests with string ids land in the
            // queue.
            if (message.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.GetInt32() == id)
                return message.TryGetProperty("result", out var result) ? result : message;
            _notifications.Enqueue(message);
        }
    }

    /// <summary>The next notification with this method (skipping others).</summary>
    public async Task<JsonElement> NextNotificationAsync(string method) => (await NextMessageAsync(method)).GetProperty("params");

    /// <summary>The next whole message with this method (skipping others).</summary>
    public async Task<JsonElement> NextMessageAsync(string method)
    {
        while (true)
        {
            // Queued messages are consumed first. Any that do not match are dropped, not
            // re-queued.
            var message = _notifications.Count > 0 ? _notifications.Dequeue() : await ReadAsync();
            if (message.TryGetProperty("method", out var m) && m.GetString() == method) return message;
        }
    }

    public Task OpenAsync(string uri, string text)
        => NotifyAsync("textDocument/didOpen", new { textDocument = new { uri, languageId = "jalledor", version = 1, text } });

    private async Task<JsonElement> ReadAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Each read gives up after 60 seconds, and a null read means the stream ended.
        using var doc = await _client.ReadMessageAsync(cts.Token) ?? throw new EndOfStreamException();
        // Cloned because the document is disposed when this method returns.
        return doc.RootElement.Clone();
    }

    private Task WriteAsync(int? id, string method, object? @params) => _client.WriteMessageAsync(w =>
    {
        w.WriteStartObject();
        w.WriteString("jsonrpc", "2.0");
        // Notifications carry no id.
        if (id is { } i) w.WriteNumber("id", i);
        w.WriteString("method", method);
        w.WritePropertyName("params");
        // A null params is serialized as JSON null.
        JsonSerializer.Serialize(w, @params);
        w.WriteEndObject();
    });

    public async ValueTask DisposeAsync()
    {
        // Shutdown comes before exit, so the loop must return 0 within 10 seconds. Only then are
        // the coordinator and orchestrator disposed.
        await RequestAsync("shutdown", null);
        await NotifyAsync("exit", null);
        Assert.Equal(0, await _run.WaitAsync(TimeSpan.FromSeconds(10)));
        HotReload.Dispose();
        Preview.Dispose();
    }
}
