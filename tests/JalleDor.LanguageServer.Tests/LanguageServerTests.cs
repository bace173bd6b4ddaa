/*
 * Exercises the JalleDor language server end to end. Most tests start an in-process session
 * through LspClient, send LSP requests and notifications as JSON, and check the replies, the
 * published diagnostics and the messages the server sends unprompted. A shared project on disk,
 * created once when the class is first used, gives the server two Button types and a BusyIndicator
 * to resolve tags against. Hot reload tests connect WebSocket agents to the endpoint the server
 * reports. The last test launches the built server as a separate process to check its exit code.
 */
using Xunit;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace JalleDor.LanguageServer.Tests;

public class LanguageServerTests
{
    /// <summary>
    /// Static initialization runs CreateFixture once per process, so every test reads the same
    /// directory. The process id in the name keeps concurrent test processes apart.
    /// </summary>
    private static readonly string Fixture = CreateFixture();

    /// <summary>A project on disk: BusyIndicator and Button controls in JalleDor.Controls over a minimal JalleDor.UI (which has its own Button).</summary>
    private static string CreateFixture()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalledor-lsp-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        // A bare SDK project file gives the directory a project to load. Existing files are
        // overwritten on each run.
        File.WriteAllText(Path.Combine(dir, "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        File.WriteAllText(Path.Combine(dir, "Ui.cs"), """
            namespace JalleDor.UI { public abstract class Node { } public abstract class Component : Node { } public class Button : Node { } }
            namespace JalleDor.Controls { public sealed class BusyIndicator : JalleDor.UI.Node { public bool IsActive { get; set; } } public class Button : JalleDor.UI.Node { public bool IsAccent { get; set; } } }
            """);
        return dir;
    }

    /// <summary>
    /// Returns the absolute file URI of a fixture path. Uri("") names the fixture directory itself
    /// and is passed as rootUri.
    /// </summary>
    private static string Uri(string name) => new Uri(Path.Combine(Fixture, name)).AbsoluteUri;

    [Fact]
    public async Task Unclosed_div_is_diagnosed_and_clears_when_fixed()
    {
        await using var lsp = new LspClient();
        await lsp.RequestAsync("initialize", new { rootUri = Uri("") });
        var uri = Uri("Broken.jalledor");

        await lsp.OpenAsync(uri, "<div>\n");
        var diagnostics = (await lsp.NextNotificationAsync("textDocument/publishDiagnostics")).GetProperty("diagnostics");
        Assert.Contains(diagnostics.EnumerateArray(), d => d.GetProperty("code").GetString() == "AW4001");

        await lsp.NotifyAsync("textDocument/didChange", new
        {
            textDocument = new { uri, version = 2 },
            contentChanges = new[] { new { range = new { start = new { line = 1, character = 0 }, end = new { line = 1, character = 0 } }, text = "</div>\n" } },
        });
        // The next diagnostics notification reflects version 2 and must no longer carry the
        // unclosed-element code.
        diagnostics = (await lsp.NextNotificationAsync("textDocument/publishDiagnostics")).GetProperty("diagnostics");
        Assert.DoesNotContain(diagnostics.EnumerateArray(), d => d.GetProperty("code").GetString() == "AW4001");
    }

    [Fact]
    public async Task Completion_offers_project_components_and_hover_shows_csharp_types()
    {
        await using var lsp = new LspClient();
        await lsp.RequestAsync("initialize", new { rootUri = Uri("") });
        var uri = Uri("Counter.jalledor");
        await lsp.OpenAsync(uri, "<div>@count</div>\n@code {\n    int count;\n}\n<Bu");

        var items = await lsp.RequestAsync("textDocument/completion", new { textDocument = new { uri }, position = new { line = 4, character = 3 } });
        Assert.Contains(items.EnumerateArray(), i => i.GetProperty("label").GetString() == "Button");
        Assert.Contains(items.EnumerateArray(), i => i.GetProperty("label").GetString() == "BusyIndicator");

        var hover = await lsp.RequestAsync("textDocument/hover", new { textDocument = new { uri }, position = new { line = 0, character = 8 } });
        Assert.Contains("int", hover.GetProperty("contents").GetProperty("value").GetString());
    }

    [Fact]
    public async Task Component_tags_resolve_in_the_markup_namespaces_before_the_default_usings()
    {
        await using var lsp = new LspClient();
        await lsp.RequestAsync("initialize", new { rootUri = Uri("") });
        await lsp.OpenAsync(Uri("Accent.jalledor"), "<Button IsAccent=\"true\" />\n");

        // JalleDor.Controls.Button has IsAccent, JalleDor.UI.Button has not.
        var diagnostics = (await lsp.NextNotificationAsync("textDocument/publishDiagnostics")).GetProperty("diagnostics");
        // Only the first diagnostics notification for the file is examined.
        Assert.DoesNotContain(diagnostics.EnumerateArray(), d => d.GetProperty("message").GetString()!.Contains("IsAccent"));
    }

    [Fact]
    public async Task Formatting_semantic_tokens_and_symbols_answer_from_the_document()
    {
        await using var lsp = new LspClient();
        // No rootUri is given and the file URI need not exist on disk: these features answer from
        // the opened text alone.
        await lsp.RequestAsync("initialize", new { });
        var uri = "file:///tmp/jalledor-lsp-tests/Page.jalledor";
        await lsp.OpenAsync(uri, "<div>\n<span>@title</span>\n</div>\n@code {\n    string title = \"x\";\n}\n");

        var edits = await lsp.RequestAsync("textDocument/formatting", new { textDocument = new { uri }, options = new { tabSize = 2, insertSpaces = true } });
        // Exactly one edit is expected, and its text must nest the span inside the div with four
        // spaces of indentation.
        Assert.Contains("\n    <span>", Assert.Single(edits.EnumerateArray()).GetProperty("newText").GetString());

        var tokens = await lsp.RequestAsync("textDocument/semanticTokens/full", new { textDocument = new { uri } });
        // The test checks only that some tokens were encoded.
        Assert.NotEqual(0, tokens.GetProperty("data").GetArrayLength());

        var symbols = await lsp.RequestAsync("textDocument/documentSymbol", new { textDocument = new { uri } });
        // The first top-level symbol is the div element, named with its angle brackets.
        Assert.Equal("<div>", symbols[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Documents_are_found_under_a_percent_encoded_uri()
    {
        await using var lsp = new LspClient();
        await lsp.RequestAsync("initialize", new { });
        // Stored under the normalized uri (".../a@b.jalledor"), asked for as the client spelled it.
        var uri = "file:///tmp/jalledor-lsp-tests/a%40b.jalledor";
        await lsp.OpenAsync(uri, "<div></div>\n");

        var symbols = await lsp.RequestAsync("textDocument/documentSymbol", new { textDocument = new { uri } });
        // One symbol means a request under the same encoded URI found the stored document.
        Assert.Equal(1, symbols.GetArrayLength());
    }

    [Fact]
    public async Task Unparseable_message_is_skipped_and_unknown_request_gets_method_not_found()
    {
        await using var lsp = new LspClient();
        // Invalid JSON is sent before any initialize, and the server must drop it and keep
        // reading.
        await lsp.WriteRawAsync("{not json");
        // -32601 is JSON-RPC's "Method not found". Getting it proves the server survived the bad
        // message and still dispatches by method name.
        var reply = await lsp.RequestAsync("jalledor/nothing", new { });
        Assert.Equal(-32601, reply.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task A_request_that_fails_gets_an_error_reply_and_the_session_goes_on()
    {
        await using var lsp = new LspClient();
        var uri = "file:///tmp/jalledor-lsp-tests/Fail.jalledor";
        await lsp.OpenAsync(uri, "<div></div>\n");

        // A string line number makes the hover handler fail, and -32603 is JSON-RPC's "Internal
        // error".
        var reply = await lsp.RequestAsync("textDocument/hover", new { textDocument = new { uri }, position = new { line = "0", character = 0 } });
        Assert.Equal(-32603, reply.GetProperty("error").GetProperty("code").GetInt32());
        // The document stays open and requests are still served after the failure.
        var symbols = await lsp.RequestAsync("textDocument/documentSymbol", new { textDocument = new { uri } });
        Assert.Equal(1, symbols.GetArrayLength());
    }

    [Fact]
    public async Task Watched_files_are_registered_by_a_request_whose_reply_is_not_answered()
    {
        await using var lsp = new LspClient();
        await lsp.RequestAsync("initialize", new { });
        await lsp.NotifyAsync("initialized", new { });

        // After initialized, the server sends a client/registerCapability request. Its id is read
        // as a string.
        var registration = await lsp.NextMessageAsync("client/registerCapability");
        var id = registration.GetProperty("id").GetString();
        // Answers the server's request as a client would. The server must take this as a response,
        // not as an unknown method to reject.
        await lsp.WriteRawAsync($"{{\"jsonrpc\":\"2.0\",\"id\":\"{id}\",\"result\":null}}");
        var reply = await lsp.RequestAsync("jalledor/nothing", new { });
        Assert.Equal(-32601, reply.GetProperty("error").GetProperty("code").GetInt32());
        // Queued holds every message read while waiting for the reply above. No error among them
        // shows the response was not answered as a request.
        Assert.DoesNotContain(lsp.Queued, m => m.TryGetProperty("error", out _));
    }

    [Fact]
    public async Task References_include_generic_usages_of_a_type()
    {
        await using var lsp = new LspClient();
        await lsp.RequestAsync("initialize", new { rootUri = Uri("") });
        var uri = Uri("Boxes.jalledor");
        await lsp.OpenAsync(uri, "<div></div>\n@code {\n    class Box<T> { }\n    Box<int> box;\n}\n");

        var references = await lsp.RequestAsync("textDocument/references", new { textDocument = new { uri }, position = new { line = 2, character = 11 }, context = new { includeDeclaration = false } });
        var location = Assert.Single(references.EnumerateArray());
        Assert.Equal(3, location.GetProperty("range").GetProperty("start").GetProperty("line").GetInt32());
        Assert.Equal(4, location.GetProperty("range").GetProperty("start").GetProperty("character").GetInt32());
        Assert.Equal(7, location.GetProperty("range").GetProperty("end").GetProperty("character").GetInt32());
    }

    [Fact]
    public async Task Every_custom_method_the_Visual_Studio_extension_sends_is_handled()
    {
        // 019 (net48) cannot load here, so its method names are read from its source.
        var root = new DirectoryInfo(Path.GetDirectoryName(SourcePath())!);
        while (!File.Exists(Path.Combine(root.FullName, "JalleDor.sln"))) root = root.Parent!;
        var source = File.ReadAllText(Path.Combine(root.FullName, "019_JalleDorVisualStudio/src/Lsp/JalleDorRpcService.cs"));
        // Collects each distinct string literal that starts with "jalledor/" and has only letters
        // and slashes after it. Exactly 8 are expected, so adding or removing a method there fails
        // this check first.
        var methods = System.Text.RegularExpressions.Regex.Matches(source, "\"(jalledor/[A-Za-z/]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Equal(8, methods.Count);

        await using var lsp = new LspClient();
        // OrderBy on a bool puts false first, so methods ending in "/stop" run after the rest.
        foreach (var method in methods.OrderBy(m => m.EndsWith("/stop")))
        {
            // "none" names no session, so replies may be errors, but never -32601, which would
            // mean no handler for the method.
            var reply = await lsp.RequestAsync(method, new { sessionId = "none" });
            Assert.False(reply.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object && error.GetProperty("code").GetInt32() == -32601, method);
        }
    }

    /// <summary>
    /// CallerFilePath makes the compiler supply this file's path at build time, so the search
    /// starts in the source tree rather than the output folder.
    /// </summary>
    private static string SourcePath([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    [Fact]
    public async Task Hot_reload_sends_a_style_patch_to_a_connected_agent()
    {
        await using var lsp = new LspClient();
        var start = await lsp.RequestAsync("jalledor/hotReload/start", new { });
        // The reply reports running and carries the endpoint URI the agent connects to.
        Assert.True(start.GetProperty("running").GetBoolean());

        using var agent = new ClientWebSocket();
        await agent.ConnectAsync(new Uri(start.GetProperty("endpoint").GetString()!), CancellationToken.None);
        // The hello names the agent's assembly as App.
        await agent.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"hello\",\"assembly\":\"App\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
        // The hub registers the client asynchronously.
        for (var i = 0; i < 100 && lsp.HotReload.Hub.ClientCount == 0; i++) await Task.Delay(20);

        // site.css is never written to disk; its text travels with the request.
        var css = Path.Combine(Fixture, "site.css");
        var applied = await lsp.RequestAsync("jalledor/hotReload/applyFile", new { uri = new Uri(css).AbsoluteUri, text = ".a { color: red; }" });
        Assert.True(applied.GetProperty("ok").GetBoolean());
        // One agent is connected, so exactly one is notified.
        Assert.Equal(1, applied.GetProperty("clientsNotified").GetInt32());

        var buffer = new byte[64 * 1024];
        // A single receive into a 64 KiB buffer is taken as the whole message. The token cancels
        // it after 10 seconds.
        var received = await agent.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token);
        using var patch = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
        Assert.Equal("stylePatch", patch.RootElement.GetProperty("type").GetString());
        Assert.Equal(".a { color: red; }", patch.RootElement.GetProperty("css").GetString());
    }

    [Fact]
    public async Task A_failed_ack_from_another_hooked_process_does_not_hide_the_apps_success()
    {
        await using var lsp = new LspClient();
        var endpoint = new Uri((await lsp.RequestAsync("jalledor/hotReload/start", new { })).GetProperty("endpoint").GetString()!);
        // Like the `dotnet run` host, which loads the startup hook but no JalleDor.UI, beside the app.
        using var host = new ClientWebSocket();
        using var app = new ClientWebSocket();
        await host.ConnectAsync(endpoint, CancellationToken.None);
        await app.ConnectAsync(endpoint, CancellationToken.None);
        // Polls up to 100 times every 20 ms, about 2 seconds, until both connections are counted.
        // Neither one sends a hello.
        for (var i = 0; i < 100 && lsp.HotReload.Hub.ClientCount < 2; i++) await Task.Delay(20);

        // Outside any project the patch compiles against the loaded assemblies, JalleDor.Example among them.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Counter.jalledor");
        // Left pending while both agents acknowledge the patch, and awaited only at the end.
        var applied = lsp.RequestAsync("jalledor/hotReload/applyFile", new { uri = new Uri(file).AbsoluteUri, text = "@namespace JalleDor.Example\n<span>Patched</span>\n" });
        await AckAsync(host, "\"ok\":false,\"error\":\"JalleDor.UI assembly is not loaded yet.\"");
        await Task.Delay(300); // the host answers first
        await AckAsync(app, "\"ok\":true");
        // The app's success must win even though the host's failure arrived first.
        Assert.True((await applied).GetProperty("ok").GetBoolean());
    }

    private static async Task AckAsync(ClientWebSocket agent, string result)
    {
        using var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        WebSocketReceiveResult received;
        do
        {
            // A patch may span several WebSocket frames, so frames are appended until
            // EndOfMessage. Each receive may take up to 30 seconds.
            received = await agent.ReceiveAsync(buffer, new CancellationTokenSource(30000).Token);
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        // The ack must echo the patchId of the patch it answers.
        var patchId = JsonDocument.Parse(message.ToArray()).RootElement.GetProperty("patchId").GetString();
        // result is spliced in as raw JSON members, so it must be valid member text such as
        // "\"ok\":true".
        await agent.SendAsync(Encoding.UTF8.GetBytes($"{{\"type\":\"patchAck\",\"patchId\":\"{patchId}\",{result}}}"), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    [Fact]
    public async Task Hot_reload_rejects_a_client_without_the_token()
    {
        await using var lsp = new LspClient();
        var start = await lsp.RequestAsync("jalledor/hotReload/start", new { });
        using var intruder = new ClientWebSocket();
        var port = start.GetProperty("port").GetInt32();
        // Uses the right port on loopback with a wrong token, so the handshake must fail.
        // ThrowsAnyAsync also accepts exceptions derived from WebSocketException.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => intruder.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/?token=wrong"), CancellationToken.None));
    }

    [Fact]
    public async Task Preview_mounts_the_document_and_shows_its_updated_text()
    {
        await using var lsp = new LspClient();
        // A path in a per-process temp folder outside the fixture. The markup is sent in each
        // request rather than read from disk.
        var uri = new Uri(Path.Combine(Path.GetTempPath(), "jalledor-preview-" + Environment.ProcessId, "Hello.jalledor")).AbsoluteUri;
        var opened = await lsp.RequestAsync("jalledor/preview/open", new { sessionId = "p1", uri, disableProjectCode = true, text = "<span>First label</span>" });
        Assert.Equal("frame", opened.GetProperty("type").GetString());

        var updated = await lsp.RequestAsync("jalledor/preview/update", new { sessionId = "p1", uri, text = "<span>Second label</span>" });
        Assert.Equal("frame", updated.GetProperty("type").GetString());
        // Highlighting "#text" reports that node's text. "Second label" proves the update replaced
        // the mounted markup.
        var found = await lsp.RequestAsync("jalledor/preview/command", new { sessionId = "p1", cmd = "highlight", tag = "#text" });
        Assert.Equal("Second label", found.GetProperty("info").GetProperty("TextPreview").GetString());

        var closed = await lsp.RequestAsync("jalledor/preview/close", new { sessionId = "p1" });
        Assert.Equal("closed", closed.GetProperty("type").GetString());
    }

    [Fact]
    public async Task Preview_of_markup_that_does_not_compile_answers_compileError()
    {
        await using var lsp = new LspClient();
        var reply = await lsp.RequestAsync("jalledor/preview/open", new { sessionId = "s1", uri = Uri("Broken.jalledor"), disableProjectCode = true, text = "<div>" });
        // A compile failure comes back as a normal reply of type compileError, carrying the same
        // AW4001 the diagnostics test expects for an unclosed div.
        Assert.Equal("compileError", reply.GetProperty("type").GetString());
        Assert.Contains("AW4001", reply.GetProperty("error").GetString());
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public async Task Process_exits_with_zero_only_after_shutdown(bool shutdown, int expected)
    {
        // Runs the built server under dotnet with stdin and stdout redirected, the streams it
        // speaks LSP over.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "jalledor-lsp.dll"));
        using var process = Process.Start(psi)!;
        // The test's transport reads the server's stdout and writes its stdin.
        var transport = new JsonRpcTransport(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);
        await transport.WriteMessageAsync(w => w.WriteRawValue("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}"));
        using (var init = await transport.ReadMessageAsync())
            Assert.Equal("JalleDor.LanguageServer", init!.RootElement.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        if (shutdown)
        {
            await transport.WriteMessageAsync(w => w.WriteRawValue("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"shutdown\"}"));
            (await transport.ReadMessageAsync())!.Dispose();
        }
        await transport.WriteMessageAsync(w => w.WriteRawValue("{\"jsonrpc\":\"2.0\",\"method\":\"exit\"}"));
        await process.WaitForExitAsync(new CancellationTokenSource(20000).Token);
        // LSP requires exit code 0 when exit follows shutdown and 1 otherwise. The two data rows
        // cover both cases.
        Assert.Equal(expected, process.ExitCode);
    }
}
