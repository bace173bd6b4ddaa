/*
 * Mounts a Tally component, connects a DevToolsClient over a loopback WebSocket and reads the
 * component's properties and state through the protocol. The client sends Hello and
 * Components.enable, takes the component id from Components.getTree, and then queries getProps and
 * getState with that id.
 */
using JalleDor.Diagnostics.Client;
using JalleDor.Diagnostics.Json;
using JalleDor.Diagnostics.Protocol;
using JalleDor.Diagnostics.Transport;

namespace JalleDor.UI.Tests;

public class ComponentInspectorTests
{
    sealed class Tally : Component
    {
        public readonly Ref<Element> Button = new();
        private readonly State<int> _clicks = new(0);
        public string Title { get; set; } = "";
        public int Step { get; set; }

        protected override Node Build() => new Button(Title) { Ref = Button, OnClick = _ => _clicks.Value += Step };
    }

    [Fact]
    public void GetPropsAndGetStateAnswerFromTheComponent()
    {
        var tally = new Tally { Title = "Add", Step = 2 };
        using var h = new Harness(new Div { Children = { tally } });
        var tools = h.Host.EnableDevTools(new UIDevToolsOptions());
        // Connects to the port the enabled tools report; Pump waits for the connection while
        // keeping the harness running.
        using var transport = h.Pump(WebSocketClientTransport.ConnectAsync(new Uri($"ws://127.0.0.1:{tools.Port}/")));
        using var client = new DevToolsClient(transport);
        var hello = new TaskCompletionSource<DevToolsResponse>();
        client.Hello("tests", null, r => hello.TrySetResult(r));
        h.Pump(hello.Task);
        h.Pump(client.CallAsync("Components.enable"));
        // Takes the id of the first root in the component tree, which is the Tally.
        var id = h.Pump(client.CallAsync("Components.getTree"))!["roots"]![0]!["id"]!.GetInt64();
        // Values formats each returned entry as name:type=preview and joins the entries with
        // commas.
        string Values(string method, string key) => string.Join(", ", ((JsonArray)h.Pump(client.CallAsync(method, new JsonObject { ["componentId"] = id }))![key]!)
            .Select(v => $"{v!["name"]!.GetString()}:{v["type"]!.GetString()}={v["preview"]!.GetString()}"));

        Assert.Equal("Title:String=Add, Step:Int32=2", Values("Components.getProps", "props"));
        h.Click(tally.Button.Current!);
        // One click adds Step, which is 2, to _clicks, and getState now reports that value.
        Assert.Equal("_clicks:Int32=2", Values("Components.getState", "state"));
    }
}
