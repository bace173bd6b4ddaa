/*
 * Exercises the diagnostics stack end to end: the JSON parser's round trip and error positions, a
 * DevToolsClient talking to a DevToolsAgent over a loopback WebSocket or an in-process transport
 * pair, the WebSocket server's single-client and path rules, and DiagnosticHub's category gating.
 * In each protocol test the agent is attached to the host-side transport before the client sends
 * anything. Every session must pass App.hello, and the pairing token when one is set, before other
 * methods are answered. HelloAsync turns the callback-style Hello into an awaitable with a
 * ten-second limit, so a lost reply fails the test instead of hanging it.
 */
using System.Net.WebSockets;
using JalleDor.Diagnostics.Client;
using JalleDor.Diagnostics.Json;
using JalleDor.Diagnostics.Protocol;
using JalleDor.Diagnostics.Transport;

namespace JalleDor.Diagnostics.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void JsonRoundTripsAndReportsWhereItFails()
    {
        var value = JsonValue.Parse("""{"a":[1,2.5,-3e2,true,null],"s":"x\"\\\u00e9\n","o":{}}""");
        var o = Assert.IsType<JsonObject>(value);
        Assert.Equal("x\"\\é\n", ((JsonString)o["s"]!).Value);
        // Serialising, reparsing and serialising again must give identical text, which checks that
        // the writer's escaping matches what the parser accepts.
        Assert.Equal(value.ToJsonString(), JsonValue.Parse(value.ToJsonString()).ToJsonString());

        var error = Assert.Throws<JsonException>(() => JsonValue.Parse("{\"a\":\n [1,]}"));
        Assert.Equal(2, error.Line);
        Assert.Equal(5, error.Column);
        // Trailing content after a complete value, a missing colon and an unterminated string must
        // each throw rather than yield a partial result.
        Assert.Throws<JsonException>(() => JsonValue.Parse("[1] 2"));
        Assert.Throws<JsonException>(() => JsonValue.Parse("{\"a\" 1}"));
        Assert.Throws<JsonException>(() => JsonValue.Parse("\"open"));
    }

    [Fact]
    public async Task ClientOverLoopbackWebSocketSaysHelloAndCallsDomains()
    {
        // The test starts with Port = 0 and later reads the actual port from LocalEndPoint after
        // Start to build the client URI.
        using var server = new WebSocketServerTransport(new WebSocketServerOptions { Port = 0 });
        using var agent = new DevToolsAgent();
        agent.AddTarget(new DevToolsTarget("main", "Main window", new Size(800, 600)));
        // Both parameters are declared as Integer, so the later call that passes "2" as a string
        // is expected to fail with InvalidParams rather than be converted.
        agent.Console.RegisterCommand("add", "Adds two integers",
            args => (args.GetInt64("a") + args.GetInt64("b")).ToString(),
            new ConsoleParameter("a", ConsoleParameterType.Integer),
            new ConsoleParameter("b", ConsoleParameterType.Integer));
        // Attach comes before Start, so the agent already handles the transport when the first
        // client connects.
        agent.Attach(server);
        server.Start();

        using var transport = await WebSocketClientTransport.ConnectAsync(new Uri($"ws://127.0.0.1:{server.LocalEndPoint!.Port}/"));
        using var client = new DevToolsClient(transport);

        // Nothing but App.hello passes before the handshake.
        var early = await Assert.ThrowsAsync<DevToolsProtocolException>(() => client.CallAsync("App.getInfo"));
        Assert.Equal(DevToolsErrorCodes.InvalidRequest, early.Code);

        var hello = await HelloAsync(client, null);
        Assert.False(hello.IsError);
        // Walks result.targets[0].id to confirm that the hello reply lists the target added above.
        Assert.Equal("main", ((JsonString)((JsonObject)((JsonArray)hello.ResultObject["targets"]!)[0])["id"]!).Value);

        // The registered command computes 2 + 40, and the reply's result is the string "42"
        // because the handler returns ToString().
        var sum = (JsonObject)await client.CallAsync("Console.invoke", new JsonObject { ["name"] = "add", ["args"] = new JsonObject { ["a"] = 2, ["b"] = 40 } });
        Assert.Equal("42", ((JsonString)sum["result"]!).Value);
        var bad = await Assert.ThrowsAsync<DevToolsProtocolException>(() =>
            client.CallAsync("Console.invoke", new JsonObject { ["name"] = "add", ["args"] = new JsonObject { ["a"] = "2", ["b"] = 1 } }));
        Assert.Equal(DevToolsErrorCodes.InvalidParams, bad.Code);

        var missing = await Assert.ThrowsAsync<DevToolsProtocolException>(() => client.CallAsync("Nope.method"));
        Assert.Equal(DevToolsErrorCodes.MethodNotFound, missing.Code);
        // The third argument names a target; "other" was never added, so the call fails with
        // TargetNotFound even after a successful handshake.
        var noTarget = await Assert.ThrowsAsync<DevToolsProtocolException>(() => client.CallAsync("App.getInfo", null, "other"));
        Assert.Equal(DevToolsErrorCodes.TargetNotFound, noTarget.Code);
    }

    [Fact]
    public async Task PairingTokenGatesEverySession()
    {
        // The agent takes the host end of the connected in-process pair and the client takes the
        // other end, with no sockets involved.
        var (clientSide, hostSide) = InProcTransport.CreatePair();
        using var agent = new DevToolsAgent(new DevToolsAgentOptions { PairingToken = "s3cret" });
        agent.Attach(hostSide);
        using var client = new DevToolsClient(clientSide);

        // With a pairing token configured, an ordinary call before hello reports Unauthorized
        // rather than InvalidRequest.
        var denied = await Assert.ThrowsAsync<DevToolsProtocolException>(() => client.CallAsync("App.getInfo"));
        Assert.Equal(DevToolsErrorCodes.Unauthorized, denied.Code);
        // A wrong token is refused, but the session stays usable: the next hello with the right
        // token succeeds, and App.getInfo then returns an object.
        Assert.Equal(DevToolsErrorCodes.Unauthorized, (await HelloAsync(client, "wrong")).ErrorCode);
        Assert.False((await HelloAsync(client, "s3cret")).IsError);
        Assert.IsType<JsonObject>(await client.CallAsync("App.getInfo"));
    }

    [Fact]
    public async Task ServerTakesOneClientAtATime()
    {
        // The tests dial /devtools and expect a connection to /other to be refused.
        using var server = new WebSocketServerTransport(new WebSocketServerOptions { Port = 0, Path = "/devtools" });
        server.Start();
        var uri = new Uri($"ws://127.0.0.1:{server.LocalEndPoint!.Port}/devtools");
        using var first = await WebSocketClientTransport.ConnectAsync(uri);
        var received = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first message, so later traffic cannot fault the completion
        // source.
        server.Received += m => received.TrySetResult(System.Text.Encoding.UTF8.GetString(m.Span));
        await first.SendAsync("{\"ping\":1}"u8.ToArray());
        Assert.Equal("{\"ping\":1}", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // A second client is refused while the first is connected, and a wrong path always is.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => WebSocketClientTransport.ConnectAsync(uri));
        // Disposing the first client frees the slot, so the refusal that follows comes from the
        // wrong path alone.
        first.Dispose();
        await Assert.ThrowsAnyAsync<WebSocketException>(() =>
            WebSocketClientTransport.ConnectAsync(new Uri($"ws://127.0.0.1:{server.LocalEndPoint.Port}/other")));
    }

    [Fact]
    public void HubDeliversOnlyEnabledCategories()
    {
        var seen = new List<string>();
        // The handler takes each event by in-reference and appends its message, so seen records
        // delivery order.
        using var sub = DiagnosticHub.Subscribe<LogEvent>((in LogEvent e) => seen.Add(e.Message));
        // Custom is not enabled at this point, so this write must be dropped.
        DiagnosticHub.Write(DiagnosticCategory.Custom, new LogEvent(LogLevel.Info, "off"));
        // Enable returns a disposable scope, and the category is on only inside the using
        // statement.
        using (DiagnosticHub.Enable(DiagnosticCategory.Custom))
            DiagnosticHub.Write(DiagnosticCategory.Custom, new LogEvent(LogLevel.Info, "on"));
        Assert.Equal(["on"], seen);
    }

    /// <summary>
    /// Bridges the callback from Hello to a Task, and TrySetResult ignores any second reply.
    /// </summary>
    private static Task<DevToolsResponse> HelloAsync(DevToolsClient client, string? token)
    {
        var tcs = new TaskCompletionSource<DevToolsResponse>();
        client.Hello("tests", token, r => tcs.TrySetResult(r));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
