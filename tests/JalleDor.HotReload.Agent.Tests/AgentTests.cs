/*
 * Runs HotReloadAgentClient against an HttpListener that acts as the hot-reload server on a free
 * loopback port. The test accepts the client's WebSocket and expects a hello that carries the
 * process id. It then sends a style patch and an unknown message type, and checks that each gets a
 * patchAck that echoes its patchId and has an error text. SendAsync and ReceiveAsync each handle a
 * single text frame, and each receive is limited to ten seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace JalleDor.HotReload.Agent.Tests;

public class AgentTests
{
    [Fact]
    public async Task AgentSaysHelloAndAcksEveryPatch()
    {
        // FreePort binds port 0 on loopback, reads the assigned port and stops, so the
        // HttpListener can take that port.
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var client = new HotReloadAgentClient(new Uri($"ws://127.0.0.1:{port}/"));
        // StartBackground returns at once, so the test then waits, up to ten seconds, for the
        // client's incoming request.
        client.StartBackground();

        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var hello = await ReceiveAsync(ws);
        Assert.Equal("hello", hello.GetProperty("type").GetString());
        Assert.Equal(Environment.ProcessId, hello.GetProperty("pid").GetInt32());

        await SendAsync(ws, """{"type":"stylePatch","patchId":"p1","key":"app","css":"div{color:red}"}""");
        var ack = await ReceiveAsync(ws);
        Assert.Equal("patchAck", ack.GetProperty("type").GetString());
        Assert.Equal("p1", ack.GetProperty("patchId").GetString());
        // No JalleDor.UI in this process: the patch fails and says why.
        Assert.False(ack.GetProperty("ok").GetBoolean());
        Assert.Contains("JalleDor.UI", ack.GetProperty("error").GetString());

        await SendAsync(ws, """{"type":"bogus","patchId":"p2"}""");
        ack = await ReceiveAsync(ws);
        Assert.Equal("p2", ack.GetProperty("patchId").GetString());
        Assert.Contains("Unknown message type", ack.GetProperty("error").GetString());
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static Task SendAsync(WebSocket ws, string text)
        => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonElement> ReceiveAsync(WebSocket ws)
    {
        // Each ReceiveAsync result is treated as one whole message, and only result.Count bytes of
        // the 64 KiB buffer are parsed.
        var buffer = new byte[65536];
        var result = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        // Clone copies the element out of the JsonDocument, so it stays valid after this method
        // returns.
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone();
    }
}
