/*
 * Serves the JSON-RPC methods under the jalledor/hotReload/ prefix by running a loopback WebSocket
 * hub and turning file edits into JSON messages broadcast to the connected app clients.
 * HandleAsync dispatches start, status, applyFile and stop, and applyFile goes through
 * ApplyFileAsync, which picks a style patch, a compiled component patch or a bare metadata notice
 * by file extension. A component patch registers a pending completion source keyed by its patch id
 * before it is broadcast, and OnClientMessage, raised by the hub, settles that source when a
 * client acks. The hub, both ack dictionaries and the patch counter are shared between the RPC
 * path and the hub's message callback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using JalleDor.LanguageServer.Workspace;

namespace JalleDor.LanguageServer.HotReload;

/// <summary>
/// Coordinates jalledor/hotReload/* RPCs: hub lifecycle, component/style delta dispatch, client ack tracking.
/// </summary>
public sealed class HotReloadCoordinator : CustomLspHandler, IDisposable
{
    private readonly JalleDorLanguageService _languageService;
    private readonly LoopbackWebSocketHub _hub = new();
    /// <summary>
    /// Completion sources waiting for a patchAck, keyed by patch id; an entry lives only while
    /// DispatchJalledorEditAsync waits on it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pendingAcks =
        new(StringComparer.Ordinal);
    // Failed acks per patch: a failure settles the patch only once every connected client failed.
    private readonly ConcurrentDictionary<string, int> _failedAcks = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts style and component patches that were broadcast; metadata notices are not counted. It
    /// is updated and read only through Interlocked.
    /// </summary>
    private long _patchCount;

    public HotReloadCoordinator(JalleDorLanguageService languageService)
    {
        _languageService = languageService ?? throw new ArgumentNullException(nameof(languageService));
        // Subscribed before the hub can be started, so no client message arrives without a
        // handler.
        _hub.TextMessageReceived += OnClientMessage;
    }

    public LoopbackWebSocketHub Hub => _hub;

    /// <summary>
    /// Interlocked.Read gives a whole 64-bit read even on platforms where plain long reads are not
    /// atomic.
    /// </summary>
    public long PatchCount => Interlocked.Read(ref _patchCount);

    /// <summary>Start the hub (if needed) and return its endpoint URL.</summary>
    public string EnsureStarted()
    {
        // A hub that is already running is left as it is, so repeated start requests do not
        // restart it.
        if (!_hub.IsRunning)
            _hub.Start();
        return _hub.EndpointUrl;
    }

    /// <summary>Path to JalleDor.HotReload.Agent.dll for DOTNET_STARTUP_HOOKS, if built nearby.</summary>
    public string? ResolveStartupHookPath()
    {
        var baseDir = AppContext.BaseDirectory;
        // Looks next to the running binary first, then in the Release and Debug output folders of
        // a sibling 004_Agent project four directories up. The first file that exists wins, and
        // null means none was found, in which case start leaves out startupHookPath.
        var candidates = new[]
        {
            Path.Combine(baseDir, "JalleDor.HotReload.Agent.dll"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "004_Agent", "bin",
                "Release", "net10.0", "JalleDor.HotReload.Agent.dll")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "004_Agent", "bin",
                "Debug", "net10.0", "JalleDor.HotReload.Agent.dll")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "004_Agent", "bin",
                "Release", "net11.0", "JalleDor.HotReload.Agent.dll")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "004_Agent", "bin",
                "Debug", "net11.0", "JalleDor.HotReload.Agent.dll")),
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    public override bool CanHandle(string method)
        => method.StartsWith("jalledor/hotReload/", StringComparison.Ordinal);

    public override async Task HandleAsync(
        string method,
        bool hasId,
        JsonElement idElement,
        JsonElement @params,
        JsonRpcTransport transport,
        CancellationToken cancellationToken)
    {
        switch (method)
        {
            case "jalledor/hotReload/start":
            {
                // Start always reports running true, because EnsureStarted has just started the
                // hub if it was stopped. The reply also carries the hub's token and port along
                // with the endpoint.
                var endpoint = EnsureStarted();
                var hookPath = ResolveStartupHookPath();
                // Without an id the request is a notification: the hub is still started, but
                // nothing is written back.
                if (hasId)
                {
                    await WriteResultAsync(transport, idElement, w =>
                    {
                        w.WriteStartObject();
                        w.WriteBoolean("running", true);
                        w.WriteString("endpoint", endpoint);
                        w.WriteString("token", _hub.Token);
                        w.WriteNumber("port", _hub.Port);
                        if (!string.IsNullOrEmpty(hookPath))
                            w.WriteString("startupHookPath", hookPath);
                        w.WriteNumber("connectedClients", _hub.ClientCount);
                        w.WriteEndObject();
                    }, cancellationToken).ConfigureAwait(false);
                }
                break;
            }
            case "jalledor/hotReload/status":
                if (hasId)
                {
                    await WriteResultAsync(transport, idElement, w =>
                    {
                        w.WriteStartObject();
                        w.WriteBoolean("running", _hub.IsRunning);
                        // The endpoint is an empty string rather than a stale URL when the hub is
                        // stopped.
                        w.WriteString("endpoint", _hub.IsRunning ? _hub.EndpointUrl : string.Empty);
                        w.WriteNumber("connectedClients", _hub.ClientCount);
                        w.WriteNumber("patchCount", PatchCount);
                        w.WriteEndObject();
                    }, cancellationToken).ConfigureAwait(false);
                }
                break;

            case "jalledor/hotReload/applyFile":
            {
                // A missing uri, or params that are not an object, gives null, which is passed on
                // as an empty string.
                var uri = @params.ValueKind == JsonValueKind.Object && @params.TryGetProperty("uri", out var uriEl)
                    ? uriEl.GetString()
                    : null;

                // The text is used only when it is a JSON string; any other kind, including null,
                // makes ApplyFileAsync read the file from disk.
                var textOverride = @params.ValueKind == JsonValueKind.Object
                                   && @params.TryGetProperty("text", out var textEl)
                                   && textEl.ValueKind == JsonValueKind.String
                    ? textEl.GetString()
                    : null;

                var result = await ApplyFileAsync(uri ?? string.Empty, textOverride, cancellationToken).ConfigureAwait(false);

                if (hasId)
                {
                    await WriteResultAsync(transport, idElement, w =>
                    {
                        w.WriteStartObject();
                        w.WriteBoolean("ok", result.Ok);
                        w.WriteString("channel", result.Channel);
                        w.WriteNumber("elapsedMs", result.ElapsedMs);
                        w.WriteNumber("clientsNotified", result.ClientsNotified);
                        if (!string.IsNullOrEmpty(result.Error))
                            w.WriteString("error", result.Error);
                        w.WriteEndObject();
                    }, cancellationToken).ConfigureAwait(false);
                }
                break;
            }

            case "jalledor/hotReload/stop":
                // The hub is stopped even for a notification without an id; only the reply depends
                // on hasId.
                _hub.Stop();
                if (hasId)
                {
                    await WriteResultAsync(transport, idElement, static w =>
                    {
                        w.WriteStartObject();
                        w.WriteBoolean("stopped", true);
                        w.WriteEndObject();
                    }, cancellationToken).ConfigureAwait(false);
                }
                break;

            default:
                if (hasId)
                    await transport.WriteMessageAsync(w =>
                    {
                        w.WriteStartObject();
                        w.WriteString("jsonrpc", "2.0");
                        w.WritePropertyName("id");
                        idElement.WriteTo(w);
                        w.WritePropertyName("error");
                        w.WriteStartObject();
                        // -32601 is the JSON-RPC "method not found" code. A notification with an
                        // unknown method is dropped silently.
                        w.WriteNumber("code", -32601);
                        w.WriteString("message", "Unknown hotReload method: " + method);
                        w.WriteEndObject();
                        w.WriteEndObject();
                    }, cancellationToken).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Notify the running app that a file changed.</summary>
    public async Task<HotReloadDispatchResult> ApplyFileAsync(string uri, string? textOverride, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // A URI that TryGetLocalPath cannot map falls back to being treated as a plain path, which
        // is accepted only if that file exists.
        var filePath = JalleDorLanguageService.TryGetLocalPath(uri);
        if (filePath is null)
        {
            filePath = File.Exists(uri) ? uri : null;
        }

        if (string.IsNullOrEmpty(filePath))
        {
            return new HotReloadDispatchResult(false, "none", sw.ElapsedMilliseconds,
                0, "Invalid file URI or path.");
        }

        // Unsaved editor text in textOverride wins over the disk copy; a file that no longer
        // exists is sent as empty text.
        var text = textOverride ?? (File.Exists(filePath)
            ? await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false)
            : string.Empty);

        // The hub is started on demand, so applyFile works even if start was never called.
        EnsureStarted();

        // Checked before ".jalledor", so "*.jalledor.css" goes down the style path.
        if (filePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
        {
            return await DispatchCssEditAsync(filePath, text, sw, ct).ConfigureAwait(false);
        }

        if (filePath.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase))
        {
            return await DispatchJalledorEditAsync(filePath, text, sw, ct).ConfigureAwait(false);
        }

        // Any other extension only gets a metadataUpdate notice with a fresh patch id. No ack is
        // awaited, PatchCount is unchanged, and the result reports the channel enc-notify.
        var endpointSent = await _hub.BroadcastTextAsync(
            JsonSerializer.Serialize(new
            {
                type = "metadataUpdate",
                patchId = Guid.NewGuid().ToString("N"),
            }), ct).ConfigureAwait(false);

        return new HotReloadDispatchResult(true, "enc-notify", sw.ElapsedMilliseconds, endpointSent);
    }

    private async Task<HotReloadDispatchResult> DispatchCssEditAsync(
        string filePath,
        string cssContent,
        Stopwatch sw,
        CancellationToken ct)
    {
        var patchId = Guid.NewGuid().ToString("N");
        // The two suffixes never both match, because ".jalledor.global.css" does not end in
        // ".jalledor.css".
        var isPerComponent = filePath.EndsWith(".jalledor.css", StringComparison.OrdinalIgnoreCase);
        var isGlobal = filePath.EndsWith(".jalledor.global.css", StringComparison.OrdinalIgnoreCase);

        // The project is looked up only for the component-style suffixes; a plain stylesheet such
        // as site.css skips it.
        ProjectContext? project = isPerComponent || isGlobal
            ? _languageService.Workspace.GetOrLoadProjectForFile(filePath)
            : null;

        string json;
        if ((isPerComponent || isGlobal) && project is not null)
        {
            // Strips ".css" (4 chars) or ".global.css" (11 chars). "Counter.jalledor.css" and
            // "Counter.jalledor.global.css" both give "Counter.jalledor".
            var baseName = isPerComponent
                ? filePath[..^4]
                : filePath[..^11];

            var typeName = project.ResolveComponentFullTypeName(baseName);

            // Per-component CSS is rewritten under the component's scope attribute. Global
            // component CSS is sent unchanged but is still tagged with the type name.
            var scopedCss = isPerComponent
                ? JalleDor.Markup.Compiler.Styles.ScopedCss.Rewrite(
                    cssContent,
                    JalleDor.Markup.Compiler.Styles.ScopedCss.ScopeAttributeFor(typeName))
                : cssContent;

            json = JsonSerializer.Serialize(new
            {
                type = "stylePatch",
                patchId,
                key = typeName,
                css = scopedCss,
                isAppStyleSheet = false,
                componentTypeName = typeName,
                isGlobalComponentStyle = isGlobal,
            });
        }
        else
        {
            // Used for plain stylesheets and for component stylesheets whose project could not be
            // loaded. The key is "hotreload:" plus the file name, so site.css gives
            // "hotreload:site.css", and the CSS is sent raw.
            json = JsonSerializer.Serialize(new
            {
                type = "stylePatch",
                patchId,
                key = "hotreload:" + Path.GetFileName(filePath),
                css = cssContent,
                isAppStyleSheet = false,
            });
        }

        // Style patches wait for no ack: the broadcast count is reported as ClientsNotified
        // straight away.
        var count = await _hub.BroadcastTextAsync(json, ct).ConfigureAwait(false);
        Interlocked.Increment(ref _patchCount);
        return new HotReloadDispatchResult(true, "style-patch", sw.ElapsedMilliseconds, count);
    }

    private async Task<HotReloadDispatchResult> DispatchJalledorEditAsync(
        string filePath,
        string jalledorText,
        Stopwatch sw,
        CancellationToken ct)
    {
        var project = _languageService.Workspace.GetOrLoadProjectForFile(filePath);
        var compiled = HotPatchCompiler.CompileJalledorPatch(jalledorText, filePath, project);
        // A failed compile returns before anything is broadcast, so no client sees part of a patch
        // and PatchCount stays unchanged.
        if (!compiled.Ok || compiled.DllBytes is null || compiled.TargetTypeName is null)
        {
            return new HotReloadDispatchResult(false, "component-patch", sw.ElapsedMilliseconds, 0, compiled.Error);
        }

        // The Tailwind sheet goes out before the component patch, under the compiled patch id plus
        // "_tw" and flagged as an app stylesheet; its client count is discarded.
        if (!string.IsNullOrEmpty(compiled.TailwindCss) && !string.IsNullOrEmpty(compiled.TailwindKey))
        {
            var twJson = JsonSerializer.Serialize(new
            {
                type = "stylePatch",
                patchId = compiled.PatchId + "_tw",
                key = compiled.TailwindKey,
                css = compiled.TailwindCss,
                isAppStyleSheet = true,
            });
            await _hub.BroadcastTextAsync(twJson, ct).ConfigureAwait(false);
        }

        // Registered before the broadcast so that an ack arriving at once still finds its entry.
        // RunContinuationsAsynchronously stops the waiting code from resuming inline inside
        // OnClientMessage on the hub's thread.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingAcks[compiled.PatchId] = tcs;

        var componentJson = JsonSerializer.Serialize(new
        {
            type = "componentPatch",
            patchId = compiled.PatchId,
            targetTypeName = compiled.TargetTypeName,
            dllBase64 = Convert.ToBase64String(compiled.DllBytes),
            pdbBase64 = compiled.PdbBytes is { Length: > 0 }
                ? Convert.ToBase64String(compiled.PdbBytes)
                : null,
            scopedCss = compiled.ScopedCss,
            globalCss = compiled.GlobalCss,
            overrideStyles = compiled.OverrideStyles,
        });

        var count = await _hub.BroadcastTextAsync(componentJson, ct).ConfigureAwait(false);
        Interlocked.Increment(ref _patchCount);

        string? clientError = null;
        // There is no wait when no client received the patch, since nobody could ack it.
        if (count > 0)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Waits at most 3000 ms. On a timeout clientError stays null, so the result is
            // reported as ok with the broadcast count.
            timeoutCts.CancelAfter(3000);
            try
            {
                var ack = await tcs.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                // Only an ack with ok false and an error property becomes an error; an ok false
                // without an error leaves the result ok.
                if (ack.TryGetProperty("ok", out var okEl)
                    && okEl.ValueKind == JsonValueKind.False
                    && ack.TryGetProperty("error", out var errEl))
                {
                    clientError = errEl.GetString();
                }
            }
            catch
            {
                // Timeout, cancellation or unreadable ack; fall through without client ack
            }
        }

        // Both entries are removed on every path after the broadcast, whether the ack came, timed
        // out or was cancelled.
        _pendingAcks.TryRemove(compiled.PatchId, out _);
        _failedAcks.TryRemove(compiled.PatchId, out _);
        return new HotReloadDispatchResult(clientError is null, "component-patch", sw.ElapsedMilliseconds, count, clientError);
    }

    private void OnClientMessage(WebSocketClientSession session, string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            // A missing type becomes an empty string and matches no case.
            var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? string.Empty : string.Empty;

            switch (type)
            {
                case "hello":
                    // Falls back to "JalleDor.App" when the hello has no assembly property.
                    session.ClientInfo = root.TryGetProperty("assembly", out var asm) ? asm.GetString() : "JalleDor.App";
                    break;

                case "patchAck"
                    when root.TryGetProperty("patchId", out var patchIdEl):
                {
                    var patchId = patchIdEl.GetString() ?? string.Empty;
                    // Other processes started with the hook (the `dotnet run` host) ack a failure
                    // too; the app's own ack decides while any client is still to answer.
                    if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False
                        && _failedAcks.AddOrUpdate(patchId, 1, (_, n) => n + 1) < _hub.ClientCount)
                        break;
                    // A success ack settles the patch at once, and so does the failure that brings
                    // the count up to ClientCount. With two clients connected, a first failed ack
                    // raises the count to 1, which is below 2, so it is ignored; a second failure
                    // reaches 2 and settles the patch with that failure.
                    if (_pendingAcks.TryRemove(patchId, out var tcs))
                    {
                        // Cloned because doc is disposed when this handler returns, while the
                        // waiting dispatcher reads the element afterwards.
                        tcs.TrySetResult(root.Clone());
                    }
                    break;
                }
            }
        }
        catch
        {
            // Ignore malformed client messages
        }
    }

    /// <summary>
    /// Wraps a result writer in the JSON-RPC 2.0 response envelope and echoes the request id as it
    /// came, whatever its JSON kind.
    /// </summary>
    private static Task WriteResultAsync(
        JsonRpcTransport transport,
        JsonElement idElement,
        Action<Utf8JsonWriter> writeResult,
        CancellationToken ct)
    {
        return transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            w.WritePropertyName("id");
            idElement.WriteTo(w);
            w.WritePropertyName("result");
            writeResult(w);
            w.WriteEndObject();
        }, ct);
    }

    public void Dispose()
    {
        // Disposes only the hub; the language service is passed in from outside and is left alone.
        _hub.Dispose();
    }

    /// <summary>
    /// Channel names the path taken: none, style-patch, component-patch or enc-notify.
    /// ClientsNotified is the broadcast count of the last message sent, and Error is set only on
    /// failure paths.
    /// </summary>
    public sealed record HotReloadDispatchResult(
        bool Ok,
        string Channel,
        long ElapsedMs,
        int ClientsNotified,
        string? Error = null);
}
