/*
 * Runs a preview worker process that takes JSON commands one at a time and sends back exactly one
 * JSON reply for each. Main reads the arguments and may start a watchdog that ends the process
 * once a given parent process is gone. It then runs either the stdio loop (one line per request)
 * or the WebSocket client loop (one text message per request). Both loops pass each request to the
 * dictionary-based HandleCommand, which picks or creates a PreviewSession by sessionId and hands
 * the parsed root to the private command switch; frame replies are built by SerializeFrame. The
 * session dictionary is only used by the thread running the command loop, and every session is
 * disposed when that loop ends.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.PreviewWorker;

/// <summary>
/// Entry point for the out-of-process preview renderer. Two modes, same command
/// handling either way:
///
/// • Default (no args) — newline-delimited JSON over stdin/stdout, exactly one
///   reply per request, synchronous.
/// • <c>--connect &lt;ws://host:port&gt;</c> (or <c>-c</c>) — opens a WebSocket to that
///   endpoint and speaks the SAME JSON protocol (one text message per request, one
///   text message back), with the worker as the WS <i>client</i>. Only the transport
///   (stdio vs ws) differs.
///
/// Optional <c>--parent-pid &lt;N&gt;</c> starts a watchdog that exits when the
/// parent process disappears.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns the exit code of the chosen transport loop; neither loop returns anything other than
    /// 0.
    /// </summary>
    public static int Main(string[] args)
    {
        string? connect = null;
        int? parentPid = null;
        // The bound stops one short of the end so args[i + 1] always exists, which means a flag
        // given as the last argument has no value and is ignored. A later occurrence of the same
        // flag overwrites an earlier one, so "-c a --connect b" connects to b.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] is "--connect" or "-c")
                connect = args[i + 1];
            else if (args[i] == "--parent-pid" && int.TryParse(args[i + 1], out int pid) && pid > 0)
                parentPid = pid;
        }

        // parentPid is only ever set to a positive value above, so this starts the watchdog
        // exactly when a valid --parent-pid was parsed.
        if (parentPid is > 0)
            StartParentPidWatchdog(parentPid.Value);

        // A missing, empty or whitespace-only --connect value selects stdio mode; any other value
        // must parse as a Uri before WebSocket mode starts.
        return string.IsNullOrWhiteSpace(connect)
            ? RunStdioMode()
            : RunWebSocketMode(new Uri(connect));
    }

    /// <summary>
    /// Polls every two seconds on a background thread, so the worker ends within about two seconds
    /// of the parent exiting, and the thread itself never keeps the process alive.
    /// </summary>
    private static void StartParentPidWatchdog(int parentPid)
    {
        var t = new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(2000);
                try
                {
                    // GetProcessById throws when no process has that id, which the catch below
                    // treats the same as an exited parent.
                    using var proc = Process.GetProcessById(parentPid);
                    if (proc.HasExited)
                    {
                        Environment.Exit(0);
                    }
                }
                catch
                {
                    // Any failure to look up or query the parent, not just a missing process, ends
                    // the worker with exit code 0.
                    Environment.Exit(0);
                }
            }
        })
        { IsBackground = true, Name = "JalleDor.PreviewWorker.ParentWatchdog" };
        t.Start();
    }

    // ---------------------------------------------------------------- modes

    private static int RunStdioMode()
    {
        // One process backs multiple independent previews at once. Every protocol
        // command carries an optional "sessionId" (default "default"), so all mounted
        // components coexist here and their state never crosses.
        var sessions = new Dictionary<string, PreviewSession>(StringComparer.Ordinal);
        string? line;
        try
        {
            // ReadLine returns null at end of input, which is the only normal way out of this
            // loop.
            while ((line = Console.In.ReadLine()) != null)
            {
                // Blank lines get no reply at all, so the caller must not wait for a response to
                // them.
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // Each line is handled fully before the next is read, so replies come back in
                // request order and only this thread touches the sessions.
                var reply = HandleCommand(sessions, line);
                Console.Out.WriteLine(reply);
                // Flushing after every reply lets the reading side receive it right away instead
                // of once a buffer fills.
                Console.Out.Flush();
            }

            return 0;
        }
        finally
        {
            // Runs on normal end of input and also when reading or writing throws, so every
            // mounted session is disposed either way.
            foreach (var s in sessions.Values)
                s.Dispose();
        }
    }

    /// <summary>
    /// The worker is a WebSocket CLIENT dialing <paramref name="endpoint"/>; commands are
    /// tagged with their own <c>sessionId</c>, backed by the same <c>sessions</c> dictionary
    /// as stdio mode.
    /// <para>
    /// Two concurrent phases:
    /// <list type="bullet">
    /// <item>a RECEIVE task reads frames and enqueues a (raw text, reply-slot) job,
    /// then waits for the reply and sends it back;</item>
    /// <item>the MAIN THREAD drains the job queue and runs each through the
    /// synchronous <c>HandleCommand(sessions, json)</c>.</item>
    /// </list>
    /// A connection that closes or fails makes the receive task complete the queue, and
    /// the main loop drains and returns, same as EOF ending the stdio loop.
    /// </para>
    /// </summary>
    private static int RunWebSocketMode(Uri endpoint)
    {
        // Touched only by the main thread in the consuming loop below; the receive task never
        // reads it.
        var sessions = new Dictionary<string, PreviewSession>(StringComparer.Ordinal);
        // Each job pairs the raw request text with a callback that completes the receive task's
        // pending reply.
        using var queue = new BlockingCollection<(string reqJson, Action<string> reply)>();
        using var cts = new CancellationTokenSource();

        // Runs the socket on a thread-pool task so the main thread stays free to run the
        // synchronous command handling.
        var receiveTask = Task.Run(async () =>
        {
            using var ws = new ClientWebSocket();
            try
            {
                // The first message sent after connecting is a workerReady notice carrying this
                // process id, so the remote side can tell which worker dialled in.
                await ws.ConnectAsync(endpoint, cts.Token).ConfigureAwait(false);
                await SendTextAsync(ws, JsonSerializer.Serialize(new
                {
                    type = "workerReady",
                    pid = Environment.ProcessId,
                }), cts.Token).ConfigureAwait(false);

                // A single 128 KiB buffer is reused for every read; longer messages arrive over
                // several reads and are joined in the MemoryStream.
                var buffer = new byte[128 * 1024];
                using var ms = new MemoryStream();
                while (ws.State == WebSocketState.Open && !cts.IsCancellationRequested)
                {
                    // Clears the bytes of the previous message while keeping the stream's capacity
                    // for reuse.
                    ms.SetLength(0);
                    WebSocketReceiveResult result;
                    do
                    {
                        // Loops until EndOfMessage so a request split across frames is rebuilt in
                        // full before it is decoded.
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).ConfigureAwait(false);
                        // A Close frame ends the task at once; the finally block still completes
                        // the queue so the main loop stops.
                        if (result.MessageType == WebSocketMessageType.Close)
                            return;
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // Only text messages are requests; binary messages are read fully and then
                    // dropped with no reply.
                    if (result.MessageType != WebSocketMessageType.Text)
                        continue;

                    // GetBuffer may be larger than the data written, so only the first ms.Length
                    // bytes are decoded.
                    var payload = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    // RunContinuationsAsynchronously keeps the code after the await below off the
                    // main thread that calls TrySetResult, so sending the reply never blocks
                    // command handling.
                    var replyTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    queue.Add((payload, r => replyTcs.TrySetResult(r)));
                    // The task waits for this reply before reading another message, so at most one
                    // request is queued at a time and replies keep request order.
                    var reply = await replyTcs.Task.ConfigureAwait(false);
                    await SendTextAsync(ws, reply, cts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                // The connection ended; completing the queue below ends the main loop.
            }
            finally
            {
                // CompleteAdding after a close, an error or cancellation lets
                // GetConsumingEnumerable finish, which is how the main loop learns the connection
                // is over.
                queue.CompleteAdding();
            }
        });

        try
        {
            // Blocks on this thread until a job arrives, and ends once the queue is marked
            // complete and empty.
            foreach (var (reqJson, reply) in queue.GetConsumingEnumerable())
            {
                var result = HandleCommand(sessions, reqJson);
                // Completes the receive task's pending reply, which then sends the text back over
                // the socket.
                reply(result);
            }
        }
        finally
        {
            // Clearing after disposal leaves no disposed sessions in the dictionary.
            foreach (var s in sessions.Values) s.Dispose();
            sessions.Clear();
        }

        // The receive task has normally finished already; cancelling also ends any receive or send
        // still pending on the token.
        cts.Cancel();
        // Waits at most two seconds for the task to wind down and ignores any exception it ended
        // with, then exits with 0.
        try { receiveTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
        return 0;
    }

    /// <summary>
    /// Sends the whole UTF-8 encoded text as a single text message with endOfMessage set, matching
    /// the one message per reply rule.
    /// </summary>
    private static async Task SendTextAsync(ClientWebSocket ws, string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    // -------------------------------------------------------- session dispatch

    /// <summary>
    /// Session-aware entry: every command carries an optional "sessionId" (default
    /// "default"). A session is created by its "mount"/"mountBytes"; all other commands
    /// act on it. HandleCommand(PreviewSession, json) stays the per-session engine
    /// single-shot callers also use.
    /// </summary>
    public static string HandleCommand(Dictionary<string, PreviewSession> sessions, string json)
    {
        // Declared outside the try so the error reply can still echo the request id when something
        // fails after the id was read.
        var id = string.Empty;
        try
        {
            // Malformed JSON throws here and comes back as an error reply with an empty id.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // ToString gives a string id as-is and any other JSON value as its text, so "id": 7 is
            // echoed as "7".
            id = root.TryGetProperty("id", out var idEl) ? idEl.ToString() : string.Empty;
            var cmd = root.TryGetProperty("cmd", out var cmdEl) ? (cmdEl.GetString() ?? string.Empty) : string.Empty;
            // A missing, non-string or blank sessionId falls back to "default", so clients that
            // never send one all share one session.
            var sessionId = root.TryGetProperty("sessionId", out var sidEl) && sidEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(sidEl.GetString())
                ? sidEl.GetString()!
                : "default";
            // Handled before the session lookup so closing an unknown session does not create one.
            if (cmd == "closeSession")
            {
                // Remove both takes the session out and hands it back, so it is disposed only when
                // it was present.
                if (sessions.Remove(sessionId, out var closing))
                    closing.Dispose();
                // Replies "closed" whether or not the session existed, and activeSessions is the
                // count after removal.
                return JsonSerializer.Serialize(new { type = "closed", id, sessionId, activeSessions = sessions.Count });
            }

            // Only mount and mountBytes may create a session; every other command for an unknown
            // id gets a noop reply instead of an error.
            if (!sessions.TryGetValue(sessionId, out var session))
            {
                // Unknown session: a mount creates it; anything else is a no-op.
                if (cmd != "mount" && cmd != "mountBytes")
                    return JsonSerializer.Serialize(new { type = "noop", id, reason = $"Session '{sessionId}' is not mounted." });
                // Every new session starts from these fixed constructor arguments, whatever the
                // request carries.
                session = new PreviewSession(640, 420, 1.0, false);
                sessions[sessionId] = session;
            }

            // Both mount and every later command for this id go through the shared per-session
            // switch.
            return HandleCommand(session, root, id);
        }
        catch (Exception ex)
        {
            // When the exception wraps another, the inner message is reported, since it usually
            // names the actual failure.
            return JsonSerializer.Serialize(new
            {
                type = "error",
                id,
                error = ex.InnerException?.Message ?? ex.Message,
            });
        }
    }

    /// <summary>
    /// Single-session form: there is no sessionId lookup or closeSession handling, so closeSession
    /// here falls through to the unknown-command reply.
    /// </summary>
    public static string HandleCommand(PreviewSession session, string json)
    {
        var id = string.Empty;
        try
        {
            // Parse failures and any exception from the switch below are turned into the same
            // error reply shape as the dictionary form.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            id = root.TryGetProperty("id", out var idEl) ? idEl.ToString() : string.Empty;
            return HandleCommand(session, root, id);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new
            {
                type = "error",
                id,
                error = ex.InnerException?.Message ?? ex.Message,
            });
        }
    }

    /// <summary>
    /// Called by both public forms, which catch its exceptions; a missing required property makes
    /// GetProperty throw, so that request gets an error reply.
    /// </summary>
    private static string HandleCommand(PreviewSession session, JsonElement root, string reqId)
    {
        // A missing cmd becomes an empty string, which reaches the default case.
        var cmd = root.TryGetProperty("cmd", out var cmdEl) ? (cmdEl.GetString() ?? string.Empty) : string.Empty;

        switch (cmd)
        {
            case "mount":
            {
                // assemblyPath and componentType are required; variantId is optional and is used
                // only when it is a JSON string.
                var assemblyPath = root.GetProperty("assemblyPath").GetString() ?? string.Empty;
                var componentType = root.GetProperty("componentType").GetString() ?? string.Empty;
                string? variantId = root.TryGetProperty("variantId", out var vidEl) && vidEl.ValueKind == JsonValueKind.String
                    ? vidEl.GetString()
                    : null;
                // Mount first, then render, then read props: the frame and the prop list both
                // describe the component just mounted.
                var variants = session.LoadAssemblyAndMount(assemblyPath, componentType, variantId);
                var frame = session.RenderFrame();
                var props = session.GetProps();
                // Only mount replies carry both variants and props, so the client gets the prop
                // list from the start.
                return SerializeFrame(reqId, frame, variants, props);
            }

            case "mountBytes":
            {
                // Standalone-file preview: host an assembly from BASE64 bytes
                // (+ optional BASE64 portable PDB), then mount.
                var dllB64 = root.GetProperty("dllBase64").GetString() ?? string.Empty;
                // Invalid base64 makes FromBase64String throw, which becomes an error reply.
                var dllBytes = Convert.FromBase64String(dllB64);
                // A pdbBase64 that is present but not a string is treated as no PDB.
                byte[]? pdbBytes = root.TryGetProperty("pdbBase64", out var pdbEl) && pdbEl.ValueKind == JsonValueKind.String
                    ? Convert.FromBase64String(pdbEl.GetString() ?? string.Empty)
                    : null;
                var componentType = root.GetProperty("componentType").GetString() ?? string.Empty;
                string? variantId = root.TryGetProperty("variantId", out var vidEl) && vidEl.ValueKind == JsonValueKind.String
                    ? vidEl.GetString()
                    : null;
                // Optional probe directory passed on to the session.
                string? probeDir = root.TryGetProperty("probeDirectory", out var pdEl) && pdEl.ValueKind == JsonValueKind.String
                    ? pdEl.GetString()
                    : null;
                // Follows the same mount, render, props order as the path-based mount.
                var variants = session.LoadStandaloneBytesAndMount(dllBytes, pdbBytes, componentType, variantId, probeDir);
                var frame = session.RenderFrame();
                var props = session.GetProps();
                return SerializeFrame(reqId, frame, variants, props);
            }

            case "env":
            {
                // Input and environment commands reply noop until something is mounted, so an
                // early event never reaches an empty session.
                if (!session.IsMounted)
                    return JsonSerializer.Serialize(new { type = "noop", id = reqId });
                // Each setting is optional and is passed as null when absent or of the wrong type,
                // for example a fractional width or "dark": "yes".
                var frame = session.ApplyEnvironment(
                    GetOptInt(root, "width"),
                    GetOptInt(root, "height"),
                    GetOptDouble(root, "scale"),
                    GetOptBool(root, "dark"),
                    GetOptBool(root, "highContrast"),
                    GetOptBool(root, "reducedMotion"),
                    GetOptDouble(root, "fontScale"),
                    GetOptBool(root, "rtl"));
                // Event-style replies send null variants and props, which appear as JSON null in
                // the frame reply.
                return SerializeFrame(reqId, frame, null, null);
            }

            case "pointer":
            {
                if (!session.IsMounted)
                    return JsonSerializer.Serialize(new { type = "noop", id = reqId });
                // kind, x and y are required; GetString only returns null for a JSON null, so that
                // falls back to "move".
                var kind = root.GetProperty("kind").GetString() ?? "move";
                var x = root.GetProperty("x").GetDouble();
                var y = root.GetProperty("y").GetDouble();
                // A missing button becomes -1 and missing buttons becomes 0; present values that
                // are not whole numbers throw.
                var button = root.TryGetProperty("button", out var bEl) ? bEl.GetInt32() : -1;
                // Modifier flags below default to false unless the request sends a real JSON true.
                var buttons = root.TryGetProperty("buttons", out var btEl) ? btEl.GetInt32() : 0;
                var frame = session.HandlePointer(
                    kind, x, y, button, buttons,
                    GetOptBool(root, "shift") ?? false,
                    GetOptBool(root, "ctrl") ?? false,
                    GetOptBool(root, "alt") ?? false,
                    GetOptBool(root, "meta") ?? false);
                return SerializeFrame(reqId, frame, null, null);
            }

            case "wheel":
            {
                if (!session.IsMounted)
                    return JsonSerializer.Serialize(new { type = "noop", id = reqId });
                var x = root.GetProperty("x").GetDouble();
                var y = root.GetProperty("y").GetDouble();
                // Missing deltas default to 0.0, so a wheel event with neither delta still reaches
                // the session.
                var deltaY = root.TryGetProperty("deltaY", out var dyEl) ? dyEl.GetDouble() : 0.0;
                var deltaX = root.TryGetProperty("deltaX", out var dxEl) ? dxEl.GetDouble() : 0.0;
                var frame = session.HandleWheel(
                    x, y, deltaY, deltaX,
                    GetOptBool(root, "shift") ?? false,
                    GetOptBool(root, "ctrl") ?? false,
                    GetOptBool(root, "alt") ?? false,
                    GetOptBool(root, "meta") ?? false);
                return SerializeFrame(reqId, frame, null, null);
            }

            case "key":
            {
                if (!session.IsMounted)
                    return JsonSerializer.Serialize(new { type = "noop", id = reqId });
                // kind falls back to "down" only when it is a JSON null; the key property must be
                // present.
                var kind = root.GetProperty("kind").GetString() ?? "down";
                var keyName = root.GetProperty("key").GetString() ?? string.Empty;
                var frame = session.HandleKey(
                    kind, keyName,
                    GetOptBool(root, "shift") ?? false,
                    GetOptBool(root, "ctrl") ?? false,
                    GetOptBool(root, "alt") ?? false,
                    GetOptBool(root, "meta") ?? false);
                return SerializeFrame(reqId, frame, null, null);
            }

            case "text":
            {
                if (!session.IsMounted)
                    return JsonSerializer.Serialize(new { type = "noop", id = reqId });
                // A JSON null text is sent on as an empty string.
                var text = root.GetProperty("text").GetString() ?? string.Empty;
                var frame = session.HandleTextInput(text);
                return SerializeFrame(reqId, frame, null, null);
            }

            case "stepAnimation":
            {
                // Advance animations by the elapsed time and report the produced frame.
                if (!session.IsMounted)
                    return JsonSerializer.Serialize(new { type = "noop", id = reqId });
                // With no deltaMs the step defaults to 16.0 ms.
                var deltaMs = root.TryGetProperty("deltaMs", out var msEl) ? msEl.GetDouble() : 16.0;
                var frame = session.StepAnimation(deltaMs);
                return SerializeFrame(reqId, frame, null, null);
            }

            case "setProp":
            {
                // Set (or clear, when the value is null) a dynamic prop, then return
                // the fresh frame + props so the editor can pre-fill its widgets.
                var name = root.GetProperty("name").GetString() ?? string.Empty;
                // A JSON null clears, a JSON string passes through as-is (including
                // ""), any other JSON value passes as its raw JSON text.
                string? value = null;
                // When "value" is absent, value stays null and so clears the prop, the same as an
                // explicit null.
                if (root.TryGetProperty("value", out var valEl))
                {
                    // For example "value": 42 passes "42", "value": true passes "true", "value":
                    // "" passes an empty string, and "value": null clears.
                    value = valEl.ValueKind switch
                    {
                        JsonValueKind.String => valEl.GetString(),
                        JsonValueKind.Undefined or JsonValueKind.Null => null,
                        _ => valEl.GetRawText(),
                    };
                }

                // setProp has no IsMounted check here, so whatever happens on an unmounted session
                // is up to PreviewSession.
                var frame = session.SetProp(name, value);
                // Returns the props again after the change so the editor shows the values the
                // session now holds.
                return SerializeFrame(reqId, frame, null, session.GetProps());
            }

            case "inspect":
            {
                // A preview pixel -> the element/component rendered there.
                var x = root.GetProperty("x").GetDouble();
                var y = root.GetProperty("y").GetDouble();

                // Replies with type "inspectResult" and no frame; the lookup result is serialized
                // as returned.
                var info = session.InspectAt(x, y);
                return JsonSerializer.Serialize(new { type = "inspectResult", id = reqId, info });
            }

            case "highlight":
            {
                // Locate an element by tag, element id and/or class name (plus
                // occurrence), all optional.
                var tag = root.TryGetProperty("tag", out var tagEl) && tagEl.ValueKind == JsonValueKind.String
                    ? tagEl.GetString()
                    : null;
                var elementId = root.TryGetProperty("elementId", out var eidEl) && eidEl.ValueKind == JsonValueKind.String
                    ? eidEl.GetString()
                    : null;
                var className = root.TryGetProperty("className", out var clsEl) && clsEl.ValueKind == JsonValueKind.String
                    ? clsEl.GetString()
                    : null;
                // occurrence defaults to 0 when missing or not a whole number, and each filter
                // left out is passed as null.
                var occurrence = GetOptInt(root, "occurrence") ?? 0;

                // Uses the same "inspectResult" reply type as inspect, so the client can treat
                // both replies alike.
                var info = session.HighlightElement(tag, elementId, className, occurrence);
                return JsonSerializer.Serialize(new { type = "inspectResult", id = reqId, info });
            }

            case "tree":
            {
                // The visual tree of the mounted component.
                var tree = session.GetVisualTree(16);
                // The tree is requested with a fixed argument of 16 and sent under the "root"
                // property.
                return JsonSerializer.Serialize(new { type = "visualTree", id = reqId, root = tree });
            }

            case "stylePatch":
            {
                // A missing key or a JSON null key becomes "preview"; a key of another JSON type
                // makes GetString throw.
                var key = root.TryGetProperty("key", out var skEl) ? (skEl.GetString() ?? "preview") : "preview";
                var css = root.GetProperty("css").GetString() ?? string.Empty;
                var isApp = GetOptBool(root, "isAppStyleSheet") ?? false;
                string? tn = root.TryGetProperty("componentTypeName", out var tnEl) && tnEl.ValueKind == JsonValueKind.String
                    ? tnEl.GetString()
                    : null;
                var isGlobalComp = GetOptBool(root, "isGlobalComponentStyle") ?? false;
                var frame = session.ApplyStylePatch(key, css, isApp, tn, isGlobalComp);
                return SerializeFrame(reqId, frame, null, null);
            }

            case "componentPatch":
            {
                var targetTypeName = root.GetProperty("targetTypeName").GetString() ?? string.Empty;
                // A JSON null patchId becomes a new GUID in "N" format, 32 hex digits without
                // hyphens; a missing patchId throws.
                var patchId = root.GetProperty("patchId").GetString() ?? Guid.NewGuid().ToString("N");
                // The DLL bytes are required, while the PDB and both CSS values are optional and
                // used only when they are JSON strings.
                var dllBytes = Convert.FromBase64String(root.GetProperty("dllBase64").GetString() ?? string.Empty);
                byte[]? pdbBytes = root.TryGetProperty("pdbBase64", out var pdbEl) && pdbEl.ValueKind == JsonValueKind.String
                    ? Convert.FromBase64String(pdbEl.GetString() ?? string.Empty)
                    : null;
                string? scopedCss = root.TryGetProperty("scopedCss", out var scEl) && scEl.ValueKind == JsonValueKind.String
                    ? scEl.GetString()
                    : null;
                string? globalCss = root.TryGetProperty("globalCss", out var gcEl) && gcEl.ValueKind == JsonValueKind.String
                    ? gcEl.GetString()
                    : null;
                // Like setProp, the reply carries the props again because a patched component may
                // declare different ones.
                var overrideStyles = GetOptBool(root, "overrideStyles") ?? false;
                var frame = session.ApplyComponentPatch(targetTypeName, patchId, dllBytes, pdbBytes, scopedCss, globalCss, overrideStyles);
                return SerializeFrame(reqId, frame, null, session.GetProps());
            }

            default:
                // An unknown or missing cmd comes back as an error reply that names the command
                // text.
                return JsonSerializer.Serialize(new { type = "error", id = reqId, error = $"Unknown command '{cmd}'." });
        }
    }

    /// <summary>
    /// Packages a <see cref="PreviewFrameOutput"/> as the JSON reply the protocol
    /// expects (base64 PNG bytes + cursor + the optional damage rect).
    /// </summary>
    private static string SerializeFrame(
        string reqId,
        PreviewFrameOutput frame,
        IReadOnlyList<PreviewVariantDescriptor>? variants,
        IReadOnlyList<PreviewPropDescriptor>? props)
    {
        // damage is sent only when both DamageW and DamageH are positive, so a 0 by 30 rectangle
        // is reported as null; variants, props and error are written as null when absent.
        var payload = new
        {
            type = "frame",
            id = reqId,
            width = frame.Width,
            height = frame.Height,
            scale = frame.Scale,
            pngBase64 = Convert.ToBase64String(frame.PngBytes),
            cursor = frame.Cursor,
            frameMs = frame.FrameMs,
            damage = frame.DamageW > 0 && frame.DamageH > 0
                ? new { x = frame.DamageX, y = frame.DamageY, w = frame.DamageW, h = frame.DamageH }
                : null,
            error = frame.Error,
            variants,
            // Declared dynamic properties so the editor pre-fills its prop widgets.
            props,
        };
        // Every frame reply has the same property set, with unused members present as JSON null
        // rather than left out.
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// A fractional or out-of-range number gives null; a value that is not a number at all makes
    /// TryGetInt32 throw, which ends in an error reply.
    /// </summary>
    private static int? GetOptInt(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.TryGetInt32(out var value) ? value : null;

    /// <summary>
    /// Missing gives null; a value that is not a JSON number makes TryGetDouble throw, which ends
    /// in an error reply.
    /// </summary>
    private static double? GetOptDouble(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.TryGetDouble(out var value) ? value : null;

    /// <summary>
    /// Only JSON true or false count; strings such as "true", numbers and null all give null
    /// without throwing.
    /// </summary>
    private static bool? GetOptBool(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
            ? el.GetBoolean()
            : null;
}
