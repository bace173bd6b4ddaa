/*
 * Exercises the DevTools protocol end to end. A DevToolsSession mounts a small tree with a styled
 * #a element in a Harness, enables the tools, connects a client over a loopback WebSocket and
 * completes Hello. Each test then sends calls through Call, which pumps the harness until the
 * reply arrives, and checks both the reply and the live elements. Node ids come from
 * Tree.querySelector under the document root and match the elements' UniqueId. Events pushed by
 * the server collect in a locked list that the polling helpers read.
 */
using JalleDor.Css.Selectors;
using JalleDor.Diagnostics.Client;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;
using JalleDor.Diagnostics.Protocol;
using JalleDor.Diagnostics.Transport;
using JalleDor.Platform;

namespace JalleDor.UI.Tests;

/// <summary>A client connected over a loopback WebSocket to a host with DevTools enabled.</summary>
sealed class DevToolsSession : IDisposable
{
    public readonly Harness H;
    public readonly UIDevTools Tools;
    public readonly WebSocketClientTransport Transport;
    public readonly DevToolsClient Client;
    /// <summary>
    /// Every pushed event is appended here under a lock on the list, and Picked reads it under the
    /// same lock.
    /// </summary>
    public readonly List<DevToolsEvent> Events = new();
    /// <summary>
    /// Refers to the #a element, so protocol results can be compared with the live element.
    /// </summary>
    public readonly Ref<Element> A = new();

    public DevToolsSession()
    {
        // A single child #a with class x and the text "Hi", which an author rule makes red and 50
        // by 20.
        H = new Harness(new Div { Children = { new Div { Id = "a", Class = "x", Ref = A, Children = { "Hi" } } } },
            "#a { color: red; width: 50px; height: 20px; }");
        Tools = H.Host.EnableDevTools(new UIDevToolsOptions());
        Transport = H.Pump(WebSocketClientTransport.ConnectAsync(new Uri($"ws://127.0.0.1:{Tools.Port}/")));
        Client = new DevToolsClient(Transport);
        Client.EventReceived += e => { lock (Events) Events.Add(e); };
        var hello = new TaskCompletionSource<DevToolsResponse>();
        Client.Hello("tests", null, r => hello.TrySetResult(r));
        // The handshake reply must not be an error before the session is used.
        Assert.False(H.Pump(hello.Task).IsError);
    }

    /// <summary>
    /// Pump keeps the harness running until the response arrives, then returns its result.
    /// </summary>
    public JsonValue? Call(string method, JsonObject? parameters = null) => H.Pump(Client.CallAsync(method, parameters));

    /// <summary>
    /// Fetches the document on every read, so each use costs one round trip.
    /// </summary>
    public long Root => Call("Tree.getDocument")!["root"]!["id"]!.GetInt64();

    /// <summary>
    /// Makes two calls: Root first, then a query for the selector under it, returning the matched
    /// node id.
    /// </summary>
    public long Find(string selector) => Call("Tree.querySelector", new JsonObject { ["nodeId"] = Root, ["selector"] = selector })!["nodeId"]!.GetInt64();

    public void Dispose()
    {
        // Disposes the client, then the transport, then the harness, the reverse of the order they
        // were created.
        Client.Dispose();
        Transport.Dispose();
        H.Dispose();
    }
}

public class DevToolsTests
{
    [Fact]
    public void AppAndTreeAnswerOverTheWebSocket()
    {
        using var s = new DevToolsSession();
        Assert.Equal(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name, s.Call("App.getInfo")!["name"]!.GetString());
        var a = s.Find("#a");
        Assert.Equal(s.A.Current!.UniqueId, a);
        var box = s.A.Current.GetBoundingClientRect();
        // A point 45 across and 10 down lies inside the 50 by 20 box, so the hit test returns #a.
        var at = s.Call("Tree.getNodeAt", new JsonObject { ["x"] = box.X + 45, ["y"] = box.Y + 10 })!["nodeId"]!.GetInt64();
        Assert.Equal(a, at);
        s.Call("Tree.setAttribute", new JsonObject { ["nodeId"] = a, ["name"] = "data-k", ["value"] = "v" });
        // setClasses replaces the class list, which is why x is gone and y is set.
        s.Call("Tree.setClasses", new JsonObject { ["nodeId"] = a, ["classes"] = new JsonArray { "y" } });
        Assert.Equal("v", s.A.Current.GetAttribute("data-k"));
        Assert.True(s.A.Current.HasClass("y"));
        Assert.False(s.A.Current.HasClass("x"));
    }

    /// <summary>
    /// Returns the named property's value from Css.getComputedStyle, or the origin of the rule it
    /// came from for any other field. It returns null when the property is not listed.
    /// </summary>
    static string? Computed(DevToolsSession s, long node, string name, string field = "value")
    {
        foreach (var p in (JsonArray)s.Call("Css.getComputedStyle", new JsonObject { ["nodeId"] = node })!["properties"]!)
            if (p["name"]!.GetString() == name) return field == "value" ? p["value"]!.GetString() : p["from"]?["origin"]?.GetString();
        return null;
    }

    [Fact]
    public void CssAndLayoutReadAndChangeTheLiveStyle()
    {
        using var s = new DevToolsSession();
        var a = s.Find("#a");
        s.Call("Css.enable");
        var before = Computed(s, a, "color");
        // color is set by the author rule for #a; display is set by no rule, so its origin is
        // default.
        Assert.Equal("author", Computed(s, a, "color", "origin"));
        Assert.Equal("default", Computed(s, a, "display", "origin"));
        Assert.NotNull(s.Call("Css.getMatchedRules", new JsonObject { ["nodeId"] = a }));
        // Sets the node's own style text; the following frame applies it before color is read
        // again.
        s.Call("Css.setStyleText", new JsonObject { ["target"] = new JsonObject { ["nodeId"] = a }, ["text"] = "color: blue" });
        s.H.Frames();
        Assert.NotEqual(before, Computed(s, a, "color"));
        s.Call("Css.forcePseudoState", new JsonObject { ["nodeId"] = a, ["states"] = new JsonArray { "hover" } });
        // Forcing hover sets the Hover flag on the element's live states.
        Assert.True((s.A.Current!.States & PseudoStates.Hover) != 0);
        Assert.NotNull(s.Call("Layout.getBoxModel", new JsonObject { ["nodeId"] = a }));
    }

    [Fact]
    public void OverlayHighlightsAndPicksWithThePointer()
    {
        using var s = new DevToolsSession();
        var a = s.Find("#a");
        s.Call("Overlay.enable");
        s.Call("Overlay.highlightNode", new JsonObject { ["nodeId"] = a });
        Assert.True(s.Tools.HasOverlay);
        // In pick mode, a pointer press over a node is reported as an Overlay.nodePicked event.
        s.Call("Overlay.setInspectMode", new JsonObject { ["mode"] = "pick" });
        var box = s.A.Current!.GetBoundingClientRect();
        var p = new Point(box.X + 2, box.Y + 2);
        s.H.Window.SendPointer(new RawPointerEvent(RawPointerEventType.Down, PointerType.Mouse, 1, p, PointerButtons.Left, PointerButtons.Left, KeyModifiers.None, TimeSpan.Zero));
        // The event arrives asynchronously, so this runs frames and sleeps 2 ms between checks, up
        // to 500 times.
        for (var i = 0; i < 500 && !Picked(s); i++) { s.H.Frames(); Thread.Sleep(2); }
        Assert.True(Picked(s));
    }

    static bool Picked(DevToolsSession s)
    {
        lock (s.Events) return s.Events.Exists(e => e.Method == "Overlay.nodePicked");
    }

    [Fact]
    public void RenderCapturesAPngScreenshot()
    {
        using var s = new DevToolsSession();
        var blob = new TaskCompletionSource<byte[]>();
        // The screenshot bytes arrive as a separate blob on the transport, while the JSON reply
        // carries only a blobId.
        s.Transport.BlobReceived += b => blob.TrySetResult(b.ToArray());
        Assert.NotNull(s.Call("Render.getLayerTree")!["root"]);
        Assert.NotNull(s.Call("Render.getDisplayList", new JsonObject { ["format"] = "summary" }));
        Assert.NotNull(s.Call("Render.captureScreenshot", new JsonObject { ["format"] = "png" })!["blobId"]);
        // The first four bytes must be the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, s.H.Pump(blob.Task)[..4]);
    }

    [Fact]
    public void PerfResourcesComponentsAndConsoleAnswer()
    {
        using var s = new DevToolsSession();
        s.Call("Perf.enable");
        // The recording spans a requested frame and three more, and stopping it returns a blob id
        // for the trace.
        s.Call("Perf.startRecording");
        s.H.Host.RequestFrame();
        s.H.Frames(3);
        Assert.NotNull(s.Call("Perf.stopRecording")!["blobId"]);
        Assert.NotNull(s.Call("Resources.getMemory"));
        s.Call("Components.enable");
        Assert.NotNull(s.Call("Components.getTree"));
        // Registers a console command with one integer parameter n that returns twice n as text,
        // so invoking it with 21 gives "42".
        s.Tools.Agent.Console.RegisterCommand("twice", "Doubles a number", args => (2 * args.GetInt64("n")).ToString(),
            new ConsoleParameter("n", ConsoleParameterType.Integer));
        Assert.Contains("twice", s.Call("Console.getCommands")!.ToJsonString());
        Assert.Equal("42", s.Call("Console.invoke", new JsonObject { ["name"] = "twice", ["args"] = new JsonObject { ["n"] = 21 } })!["result"]!.GetString());
    }
}
