/*
 * Runs the preview worker as a separate dotnet process for each test. It talks to the worker over
 * redirected standard input and output, with one JSON request and one JSON reply per line. Each
 * test mounts the example app's Counter, drives it with pointer, text, key, style patch and
 * highlight commands, and compares the PNG frames the replies carry. Highlight reports an
 * element's box, which Find and Click use to aim pointer events. One test starts the worker in
 * connect mode, where the same messages travel over a WebSocket the worker dials.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using JalleDor.Imaging;
using Xunit;

namespace JalleDor.PreviewWorker.Tests;

/// <summary>Drives the preview worker as a process over its JSON protocol, mounting the example app.</summary>
public sealed class WorkerTests : IDisposable
{
    private static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>
    /// The mount request most tests send first, which loads the example assembly by path from the
    /// test output folder.
    /// </summary>
    private static readonly string Mount = JsonSerializer.Serialize(new
    {
        cmd = "mount", id = "m", assemblyPath = Path.Combine(Dir, "JalleDor.Example.dll"), componentType = "JalleDor.Example.Counter",
    });

    private readonly Process _worker;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own worker process, and
    /// Dispose ends it.
    /// </summary>
    public WorkerTests() => _worker = Start();

    private static Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Dir, "JalleDor.PreviewWorker.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>
    /// Replies are read strictly in the order requests are written, so the line read here is taken
    /// as the answer to the request just sent.
    /// </summary>
    private JsonElement Send(string json)
    {
        _worker.StandardInput.WriteLine(json);
        return JsonDocument.Parse(_worker.StandardOutput.ReadLine()!).RootElement.Clone();
    }

    /// <summary>
    /// Fails the test unless the reply is a frame, then decodes the base64 PNG bytes it carries.
    /// </summary>
    private static byte[] Png(JsonElement frame)
    {
        Assert.Equal("frame", frame.GetProperty("type").GetString());
        return Convert.FromBase64String(frame.GetProperty("pngBase64").GetString()!);
    }

    private JsonElement Find(string tag)
    {
        // In the $$ raw string the double braces insert the tag while the single braces stay as
        // JSON; the element must be found.
        var info = Send($$"""{"cmd":"highlight","tag":"{{tag}}"}""").GetProperty("info");
        Assert.True(info.GetProperty("Found").GetBoolean());
        return info;
    }

    private byte[] Click(JsonElement box)
    {
        // Aims at the centre of the box; for example, X 10 and Width 80 give x = 10 + 40 = 50.
        double x = box.GetProperty("X").GetDouble() + box.GetProperty("Width").GetDouble() / 2, y = box.GetProperty("Y").GetDouble() + box.GetProperty("Height").GetDouble() / 2;
        Send($$"""{"cmd":"pointer","kind":"down","x":{{x}},"y":{{y}},"button":0,"buttons":1}""");
        // Only the frame from the up event's reply is returned, which is the one rendered after
        // the click completes.
        return Png(Send($$"""{"cmd":"pointer","kind":"up","x":{{x}},"y":{{y}},"button":0,"buttons":0}"""));
    }

    [Fact]
    public void Mount_replies_with_a_frame_of_the_preview_variant_showing_its_text()
    {
        var frame = Send(Mount);
        Assert.Equal(360, frame.GetProperty("width").GetInt32());
        Assert.Equal("Counter", frame.GetProperty("variants")[0].GetProperty("Name").GetString());
        // Text is drawn dark on the light Fluent surface: the text block's box holds dark pixels.
        var text = Find("TextBlock");
        var bitmap = PngCodec.Decode(Png(frame));
        int dark = 0;
        // The loop counts pixels whose red channel is below 0.4 across the full width of every row
        // the text block covers, and more than 20 means the text was drawn dark.
        for (int y = (int)text.GetProperty("Y").GetDouble(); y < text.GetProperty("Y").GetDouble() + text.GetProperty("Height").GetDouble(); y++)
            for (int x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).R < 0.4f) dark++;
        Assert.True(dark > 20, $"only {dark} dark pixels where the text is");
    }

    [Fact]
    public void A_click_on_the_button_and_typed_keys_change_the_next_frame()
    {
        var first = Png(Send(Mount));
        // The click must change the frame and the count. Clicking the input then focuses it, and
        // typing and a Backspace must each produce a different frame.
        Assert.NotEqual(first, Click(Find("Button")));
        Assert.Equal("Clicked 1 times", Find("TextBlock").GetProperty("TextPreview").GetString());
        var focused = Click(Find("input"));
        var typed = Png(Send("""{"cmd":"text","text":"hi"}"""));
        Assert.NotEqual(focused, typed);
        Assert.NotEqual(typed, Png(Send("""{"cmd":"key","kind":"down","key":"Backspace"}""")));
    }

    [Fact]
    public void StylePatch_re_renders_with_the_new_rule()
    {
        var before = Png(Send(Mount));
        // Adding a red background rule for .counter must make the reply's frame differ from the
        // mounted one.
        var after = Send("""{"cmd":"stylePatch","key":"test","css":".counter { background: #ff0000; }","isAppStyleSheet":true}""");
        Assert.NotEqual(before, Png(after));
    }

    [Fact]
    public void A_component_stylePatch_after_a_remount_styles_the_mounted_type()
    {
        // Each mountBytes loads a new assembly; the unloaded one still defines the same type name.
        var mountBytes = JsonSerializer.Serialize(new { cmd = "mountBytes", dllBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Dir, "JalleDor.Example.dll"))), componentType = "JalleDor.Example.Counter" });
        // The first mount loads one copy of the assembly, and the second loads another copy whose
        // frame is the baseline. The patch, keyed only by the type name, must style the copy now
        // mounted.
        Send(mountBytes);
        var before = Png(Send(mountBytes));
        var after = Send("""{"cmd":"stylePatch","key":"c","css":".counter { background: #ff0000; }","componentTypeName":"JalleDor.Example.Counter"}""");
        Assert.NotEqual(before, Png(after));
    }

    [Fact]
    public void A_bad_request_gets_an_error_reply_and_the_loop_goes_on()
    {
        // An unparsable line and a mount of a missing assembly each get an error reply, and the
        // same process must still mount and render afterwards; closing the session leaves zero
        // active sessions.
        Assert.Equal("error", Send("not json").GetProperty("type").GetString());
        Assert.Equal("error", Send("""{"id":7,"cmd":"mount","assemblyPath":"/missing.dll","componentType":"X"}""").GetProperty("type").GetString());
        Assert.Equal("frame", Send(Mount).GetProperty("type").GetString());
        Assert.Equal(0, Send("""{"cmd":"closeSession"}""").GetProperty("activeSessions").GetInt32());
    }

    [Fact]
    public async Task Connect_mode_dials_the_endpoint_says_workerReady_and_answers()
    {
        // Binding to port 0 lets the system pick a free port, which is released at once so
        // HttpListener can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        using var worker = Start("--connect", $"ws://127.0.0.1:{port}/", "--parent-pid", Environment.ProcessId.ToString());
        try
        {
            // Waits up to 30 seconds for the worker to connect, then accepts the request as a
            // WebSocket; the first message must be workerReady.
            var ws = (await http.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30)).ContinueWith(t => t.Result.AcceptWebSocketAsync(null)).Unwrap()).WebSocket;
            Assert.Contains("workerReady", await Receive(ws));
            await ws.SendAsync(Encoding.UTF8.GetBytes(Mount), WebSocketMessageType.Text, true, default);
            Assert.Contains("\"type\":\"frame\"", await Receive(ws));
            // Closing the output side of the socket must make the worker exit within ten seconds.
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
            Assert.True(worker.WaitForExit(10_000));
        }
        finally
        {
            // If an assertion failed before the worker exited, it is killed so no process is left
            // running.
            if (!worker.HasExited) worker.Kill();
        }
    }

    private static async Task<string> Receive(WebSocket ws)
    {
        // A message may arrive in several fragments. Each fragment is appended until EndOfMessage,
        // reading up to 1 MiB at a time with a 60 second limit on each read.
        var buffer = new byte[1 << 20];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, default).WaitAsync(TimeSpan.FromSeconds(60));
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public void Dispose()
    {
        _worker.StandardInput.Close();
        if (!_worker.WaitForExit(10_000)) _worker.Kill();
        _worker.Dispose();
    }
}
