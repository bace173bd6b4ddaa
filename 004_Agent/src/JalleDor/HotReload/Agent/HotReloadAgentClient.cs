/*
 * Connects the process to a WebSocket hot reload server named by an environment variable and
 * applies the patches it sends to the running UI. RunLoopAsync reconnects with backoff, sends a
 * hello message, then hands the socket to ReceiveLoopAsync, which reads one JSON message at a
 * time, dispatches it by its "type" field and answers each text message with a patchAck. Style and
 * component patches reach the UI assembly only through reflection on type and method names
 * resolved at runtime, and a missing type or method becomes a failed result rather than an
 * exception. Component patches are loaded into collectible load contexts tracked per component
 * type in a static dictionary, so re-patching a type unloads the context it replaces.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;

namespace JalleDor.HotReload.Agent;

public sealed class HotReloadAgentClient : IDisposable
{
    /// <summary>
    /// StartFromEnvironment reads this variable, and its value must be an absolute ws or wss URI or
    /// no agent is started.
    /// </summary>
    public const string EndpointEnvVar = "JALLEDOR_HOTRELOAD_ENDPOINT";

    /// <summary>
    /// Set at most once through CompareExchange, so repeated StartFromEnvironment calls never run a
    /// second background loop.
    /// </summary>
    private static HotReloadAgentClient? s_defaultInstance;

    private readonly Uri _endpoint;
    /// <summary>
    /// Cancelled by Dispose, which ends RunLoopAsync through the OperationCanceledException paths.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;

    // Each successful component patch keeps its DLL loaded in a collectible
    // AssemblyLoadContext so old delegate bindings stay alive until the component is
    // re-patched or removed.
    private static readonly ConcurrentDictionary<Type, CollectiblePatchContext> s_activePatches = new();

    public static void StartFromEnvironment()
    {
        string? raw = Environment.GetEnvironmentVariable(EndpointEnvVar);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri? endpoint))
        {
            return;
        }

        if (endpoint.Scheme is not ("ws" or "wss"))
        {
            return;
        }

        // The switch is set on every call that gets past the endpoint checks, even when an
        // instance is already running.
        AppContext.SetSwitch("JalleDor.UI.HotReload.Enabled", true);

        var candidate = new HotReloadAgentClient(endpoint);
        // Only the first caller stores its candidate and starts it; a losing candidate is left
        // unstarted.
        if (Interlocked.CompareExchange(ref s_defaultInstance, candidate, null) is null)
        {
            candidate.StartBackground();
        }
    }

    public HotReloadAgentClient(Uri endpoint)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
    }

    public void StartBackground()
    {
        // Unwrap makes _loopTask track the whole async loop rather than the outer task, which
        // completes at the loop's first await.
        _loopTask = Task.Factory.StartNew(
            () => RunLoopAsync(_cts.Token),
            _cts.Token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The returned task is already completed when StartAsync returns, so callers cannot await
        // the loop through it.
        _loopTask = Task.Run(async () =>
        {
            // The linked source stops the loop when either Dispose or the caller's token cancels.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, cancellationToken);
            await RunLoopAsync(linkedCts.Token).ConfigureAwait(false);
        }, cancellationToken);
        return Task.CompletedTask;
    }

    public static void UnloadPatchesForAssembly(Assembly? assembly)
    {
        if (assembly is null)
        {
            return;
        }

        // ToArray takes a snapshot so entries can be removed while iterating, and TryRemove
        // ensures each context is unloaded by only one caller.
        foreach (var kvp in s_activePatches.ToArray())
        {
            if (kvp.Key.Assembly == assembly && s_activePatches.TryRemove(kvp.Key, out var ctx))
            {
                try { ctx.Unload(); } catch { }
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Each attempt uses a new ClientWebSocket. After a failure the delay doubles with a 3000 ms
    /// cap, for example 200, 400, 800, 1600 and then 3000, because 3200 is capped. A successful
    /// connect resets it to 200. When the server closes normally, ReceiveLoopAsync returns without
    /// an exception and the loop reconnects at once with no delay.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        int backoffMs = 200;
        while (!ct.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(_endpoint, ct).ConfigureAwait(false);
                backoffMs = 200;
                await SendHelloAsync(ws, ct).ConfigureAwait(false);
                await ReceiveLoopAsync(ws, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                try
                {
                    await Task.Delay(backoffMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                backoffMs = Math.Min(backoffMs * 2, 3000);
            }
        }
    }

    private static async Task SendHelloAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // When the entry assembly is unavailable, the hello reports the fixed fallback name
        // instead.
        string assemblyName = Assembly.GetEntryAssembly()?.GetName().Name ?? "JalleDor.App";
        using var ms = new MemoryStream();
        // Disposing the writer flushes it, so ms.ToArray below sees the complete JSON object.
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "hello");
            writer.WriteNumber("pid", Environment.ProcessId);
            writer.WriteString("assembly", assemblyName);
            writer.WriteString("framework", Environment.Version.ToString());
            writer.WriteEndObject();
        }

        await ws.SendAsync(ms.ToArray(), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reassembles each WebSocket message from fragments of up to 64 KiB into ms and returns as
    /// soon as a Close frame arrives. Binary and empty messages are skipped without an ack. Every
    /// text message, including unparsable JSON and unknown types, gets exactly one ack.
    /// Cancellation is not caught here, so it propagates to RunLoopAsync.
    /// </summary>
    private static async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        byte[] buffer = new byte[65536];
        using var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reused across messages, so it is emptied before each new message is
            // read.
            ms.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType != WebSocketMessageType.Text || ms.Length == 0)
            {
                continue;
            }

            // Writing left the position at the end, so it is rewound before parsing.
            ms.Position = 0;
            PatchApplyResult applyResult;
            // Starts empty so an ack can still be sent when parsing fails before the id is read.
            string patchId = string.Empty;
            try
            {
                using var doc = await JsonDocument.ParseAsync(ms, cancellationToken: ct).ConfigureAwait(false);
                JsonElement root = doc.RootElement;
                string type = root.TryGetProperty("type", out JsonElement typeEl) ? typeEl.GetString() ?? string.Empty : string.Empty;
                patchId = root.TryGetProperty("patchId", out JsonElement idEl) ? idEl.GetString() ?? string.Empty : string.Empty;

                applyResult = type switch
                {
                    "stylePatch" => ApplyStylePatchMessage(root),
                    "componentPatch" => ApplyComponentPatchMessage(root),
                    "metadataUpdate" => ApplyMetadataUpdateMessage(root),
                    _ => new PatchApplyResult(false, 0, $"Unknown message type '{type}'.")
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation escape. InnerException is preferred because the
                // apply methods call into the UI through reflection, which wraps errors.
                applyResult = new PatchApplyResult(false, 0, ex.InnerException?.Message ?? ex.Message);
            }

            // The ack echoes the id from the message, which is an empty string when none was sent,
            // even though a component patch then uses a generated id for its load context.
            await SendAckAsync(ws, patchId, applyResult, ct).ConfigureAwait(false);
        }
    }

    private static async Task SendAckAsync(ClientWebSocket ws, string patchId, PatchApplyResult result, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "patchAck");
            writer.WriteString("patchId", patchId);
            writer.WriteBoolean("ok", result.Ok);
            writer.WriteNumber("elapsedMs", result.ElapsedMs);
            // The error field is written only when there is error text, so successful acks carry
            // no error property.
            if (!string.IsNullOrEmpty(result.Error))
            {
                writer.WriteString("error", result.Error);
            }
            writer.WriteEndObject();
        }

        await ws.SendAsync(ms.ToArray(), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks one of three routes in order: a component type name registers a style override for
    /// that type, an app stylesheet goes to AppStyleSheets.RegisterOrUpdate, and anything else goes
    /// to HotReloadManager.ApplyStyleUpdate. Every failure, including exceptions thrown by the
    /// invoked code, comes back as a result with Ok false and the elapsed time.
    /// </summary>
    public static PatchApplyResult ApplyStylePatch(
        string key,
        string css,
        bool isAppStyleSheet = false,
        string? componentTypeName = null,
        bool isGlobalComponentStyle = false,
        Type? explicitComponentType = null)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            Assembly? uiAsm = FindJalleDorUiAssembly();
            if (uiAsm is null)
            {
                return new PatchApplyResult(false, sw.ElapsedMilliseconds, "JalleDor.UI assembly is not loaded yet.");
            }

            if (!string.IsNullOrWhiteSpace(componentTypeName))
            {
                // A type supplied by the caller takes precedence over the name lookup across
                // loaded assemblies.
                var componentType = explicitComponentType ?? ResolveLoadedType(componentTypeName);
                if (componentType is null)
                {
                    return new PatchApplyResult(false, sw.ElapsedMilliseconds, $"Component type '{componentTypeName}' not found.");
                }

                Type? registryType = uiAsm.GetType("JalleDor.UI.HotReload.HotReloadRegistry");
                MethodInfo? method = registryType?.GetMethod("RegisterStyleOverride", BindingFlags.Public | BindingFlags.Static);
                if (method is null)
                {
                    return new PatchApplyResult(false, sw.ElapsedMilliseconds, "HotReloadRegistry.RegisterStyleOverride not found.");
                }

                // The CSS fills exactly one of the last two arguments. For example,
                // isGlobalComponentStyle true passes (type, null, css), and false passes (type,
                // css, null).
                method.Invoke(null, new object?[] { componentType, isGlobalComponentStyle ? null : css, isGlobalComponentStyle ? css : null });
                NotifyMetadataUpdated(uiAsm, new[] { componentType });
                return new PatchApplyResult(true, sw.ElapsedMilliseconds);
            }

            if (isAppStyleSheet)
            {
                Type? stylesType = uiAsm.GetType("JalleDor.UI.AppStyleSheets");
                // The parameter types are given so that only the two-string overload matches. The
                // CSS text is passed first and the key second.
                MethodInfo? method = stylesType?.GetMethod("RegisterOrUpdate", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string), typeof(string) });
                if (method is null)
                {
                    return new PatchApplyResult(false, sw.ElapsedMilliseconds, "AppStyleSheets.RegisterOrUpdate not found.");
                }

                method.Invoke(null, new object?[] { css, key });
                NotifyMetadataUpdated(uiAsm, null);
                return new PatchApplyResult(true, sw.ElapsedMilliseconds);
            }

            Type? managerType = uiAsm.GetType("JalleDor.UI.HotReload.HotReloadManager");
            MethodInfo? styleMethod = managerType?.GetMethod("ApplyStyleUpdate", BindingFlags.Public | BindingFlags.Static);
            if (styleMethod is null)
            {
                return new PatchApplyResult(false, sw.ElapsedMilliseconds, "HotReloadManager.ApplyStyleUpdate not found.");
            }

            // Unlike the component and app stylesheet routes, this path does not call
            // NotifyMetadataUpdated itself.
            styleMethod.Invoke(null, new object?[] { key, css });
            return new PatchApplyResult(true, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            return new PatchApplyResult(false, sw.ElapsedMilliseconds, ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// Loads the patch DLL into a new collectible context named after patchId and binds its first
    /// public static Build(Component) method that returns a Node as a Func&lt;Component, Node&gt;.
    /// It registers that delegate with the styles and swaps the tracked context for the type,
    /// unloading the old one. It then clears the SVG cache and notifies the UI.
    /// </summary>
    public static PatchApplyResult ApplyComponentPatch(
        string targetTypeName,
        string patchId,
        byte[] dllBytes,
        byte[]? pdbBytes,
        string? scopedCss,
        string? globalCss,
        bool overrideStyles,
        Type? explicitTargetType = null)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            Assembly? uiAsm = FindJalleDorUiAssembly();
            if (uiAsm is null)
            {
                return new PatchApplyResult(false, sw.ElapsedMilliseconds, "JalleDor.UI assembly is not loaded yet.");
            }

            Type? targetType = explicitTargetType ?? ResolveLoadedType(targetTypeName);
            if (targetType is null)
            {
                return new PatchApplyResult(false, sw.ElapsedMilliseconds, $"Component type '{targetTypeName}' not found in loaded assemblies.");
            }

            Type? componentType = uiAsm.GetType("JalleDor.UI.Component");
            Type? nodeType = uiAsm.GetType("JalleDor.UI.Node");
            Type? registryType = uiAsm.GetType("JalleDor.UI.HotReload.HotReloadRegistry");
            if (componentType is null || nodeType is null || registryType is null)
            {
                return new PatchApplyResult(false, sw.ElapsedMilliseconds, "JalleDor.UI.HotReload.HotReloadRegistry not available.");
            }

            // The target's context is handed to the patch context so the patch's references
            // resolve to the already-loaded types.
            var sourceAlc = AssemblyLoadContext.GetLoadContext(targetType.Assembly);
            var collectibleAlc = new CollectiblePatchContext($"JalleDor.HotPatch.{patchId}", sourceAlc, targetType.Assembly);
            // Any path that ends before the context is stored in s_activePatches, early returns
            // and exceptions included, leaves this false, so the finally block unloads the new
            // context.
            bool installed = false;
            try
            {
                using MemoryStream dllStream = new MemoryStream(dllBytes, writable: false);
                using MemoryStream? pdbStream = pdbBytes is not null && pdbBytes.Length > 0 ? new MemoryStream(pdbBytes, writable: false) : null;
                Assembly patchAssembly = pdbStream is not null
                    ? collectibleAlc.LoadFromStream(dllStream, pdbStream)
                    : collectibleAlc.LoadFromStream(dllStream);

                MethodInfo? buildMethod = null;
                // GetTypes can throw when a type fails to load; the outer catch turns that into a
                // failed result.
                foreach (Type cand in patchAssembly.GetTypes())
                {
                    // Passing the parameter types requires the single parameter to be exactly
                    // Component, while the return type only needs to be assignable to Node.
                    MethodInfo? m = cand.GetMethod("Build", BindingFlags.Public | BindingFlags.Static, new[] { componentType });
                    if (m is not null && nodeType.IsAssignableFrom(m.ReturnType))
                    {
                        buildMethod = m;
                        break;
                    }
                }

                if (buildMethod is null)
                {
                    return new PatchApplyResult(false, sw.ElapsedMilliseconds, "Patch assembly does not contain static Build(Component) entry point.");
                }

                // The delegate type is built from the runtime Component and Node types, because
                // they are only known through reflection here.
                var funcType = typeof(Func<,>).MakeGenericType(componentType, nodeType);
                Delegate buildDelegate = buildMethod.CreateDelegate(funcType);

                MethodInfo? registerMethod = registryType.GetMethod("RegisterBuildOverride", BindingFlags.Public | BindingFlags.Static);
                if (registerMethod is null)
                {
                    return new PatchApplyResult(false, sw.ElapsedMilliseconds, "HotReloadRegistry.RegisterBuildOverride not found.");
                }

                // Registration comes before the swap, so if it throws, the previous context stays
                // tracked and only the new one is unloaded.
                registerMethod.Invoke(null, new object?[] { targetType, buildDelegate, scopedCss, globalCss, overrideStyles });

                // Replace the tracked AssemblyLoadContext for this component type atomically and release the previous one.
                CollectiblePatchContext? previous = null;
                // previous stays null when the type had no tracked context, so the first patch of
                // a type unloads nothing.
                s_activePatches.AddOrUpdate(targetType, collectibleAlc, (_, old) =>
                {
                    previous = old;
                    return collectibleAlc;
                });
                installed = true;

                if (previous is not null && !ReferenceEquals(previous, collectibleAlc))
                {
                    try { previous.Unload(); } catch { }
                }

                Type? svgCacheType = uiAsm.GetType("JalleDor.UI.HotReload.SvgDocumentCache");
                MethodInfo? clearMethod = svgCacheType?.GetMethod("Clear", BindingFlags.Public | BindingFlags.Static);
                // The cache clear is optional and skipped when the cache type or its Clear method
                // is absent.
                clearMethod?.Invoke(null, null);

                NotifyMetadataUpdated(uiAsm, new[] { targetType });
                return new PatchApplyResult(true, sw.ElapsedMilliseconds);
            }
            finally
            {
                if (!installed)
                {
                    try { collectibleAlc.Unload(); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            return new PatchApplyResult(false, sw.ElapsedMilliseconds, ex.InnerException?.Message ?? ex.Message);
        }
    }

    private static PatchApplyResult ApplyStylePatchMessage(JsonElement root)
    {
        // A missing or null key falls back to "hotreload", and missing CSS becomes an empty
        // string.
        string key = root.TryGetProperty("key", out var k) ? k.GetString() ?? "hotreload" : "hotreload";
        string css = root.TryGetProperty("css", out var c) ? c.GetString() ?? string.Empty : string.Empty;
        // Only a JSON true literal enables the flag; a string "true" or any other value counts as
        // false.
        bool isAppStyleSheet = root.TryGetProperty("isAppStyleSheet", out var app) && app.ValueKind == JsonValueKind.True;
        string? componentName = root.TryGetProperty("componentTypeName", out var comp) && comp.ValueKind == JsonValueKind.String
            ? comp.GetString()
            : null;
        bool isGlobalComponentStyle = root.TryGetProperty("isGlobalComponentStyle", out var global) && global.ValueKind == JsonValueKind.True;
        return ApplyStylePatch(key, css, isAppStyleSheet, componentName, isGlobalComponentStyle);
    }

    private static PatchApplyResult ApplyComponentPatchMessage(JsonElement root)
    {
        string targetTypeName = root.TryGetProperty("targetTypeName", out var tt) ? tt.GetString() ?? string.Empty : string.Empty;
        // A missing or null patchId gets a new GUID in "N" format, 32 hex digits without dashes,
        // used only to name the load context.
        string patchId = root.TryGetProperty("patchId", out var pid) ? pid.GetString() ?? Guid.NewGuid().ToString("N") : Guid.NewGuid().ToString("N");
        string dllBase64 = root.TryGetProperty("dllBase64", out var dll) ? dll.GetString() ?? string.Empty : string.Empty;
        string? pdbBase64 = root.TryGetProperty("pdbBase64", out var pdb) && pdb.ValueKind == JsonValueKind.String ? pdb.GetString() : null;
        string? scopedCss = root.TryGetProperty("scopedCss", out var sc) && sc.ValueKind == JsonValueKind.String ? sc.GetString() : null;
        string? globalCss = root.TryGetProperty("globalCss", out var gc) && gc.ValueKind == JsonValueKind.String ? gc.GetString() : null;
        bool overrideStyles = root.TryGetProperty("overrideStyles", out var ov) && ov.ValueKind == JsonValueKind.True;

        if (string.IsNullOrEmpty(targetTypeName) || string.IsNullOrEmpty(dllBase64))
        {
            return new PatchApplyResult(false, 0, "Missing targetTypeName or dllBase64.");
        }

        // Invalid Base64 throws FormatException here; ReceiveLoopAsync catches it and sends a
        // failed ack.
        byte[] dllBytes = Convert.FromBase64String(dllBase64);
        byte[]? pdbBytes = string.IsNullOrEmpty(pdbBase64) ? null : Convert.FromBase64String(pdbBase64);
        return ApplyComponentPatch(targetTypeName, patchId, dllBytes, pdbBytes, scopedCss, globalCss, overrideStyles);
    }

    /// <summary>
    /// Succeeds whenever the UI assembly is loaded. A missing or unresolvable targetTypeName leaves
    /// updatedTypes null, and that null is passed on to NotifyMetadataUpdated.
    /// </summary>
    private static PatchApplyResult ApplyMetadataUpdateMessage(JsonElement root)
    {
        var sw = Stopwatch.StartNew();
        Assembly? uiAsm = FindJalleDorUiAssembly();
        if (uiAsm is null)
        {
            return new PatchApplyResult(false, sw.ElapsedMilliseconds, "JalleDor.UI assembly not loaded.");
        }

        string? componentName = root.TryGetProperty("targetTypeName", out var tt) && tt.ValueKind == JsonValueKind.String
            ? tt.GetString()
            : null;
        Type[]? updatedTypes = null;
        if (!string.IsNullOrEmpty(componentName))
        {
            var type = ResolveLoadedType(componentName);
            if (type is not null)
            {
                updatedTypes = new[] { type };
            }
        }

        NotifyMetadataUpdated(uiAsm, updatedTypes);
        return new PatchApplyResult(true, sw.ElapsedMilliseconds);
    }

    private static void NotifyMetadataUpdated(Assembly uiAsm, Type[]? updatedTypes)
    {
        Type? managerType = uiAsm.GetType("JalleDor.UI.HotReload.HotReloadManager");
        MethodInfo? method = managerType?.GetMethod("NotifyMetadataUpdated", BindingFlags.Public | BindingFlags.Static);
        // Does nothing when the manager type or method is missing. The array is wrapped in an
        // object array so it, or null, is passed as the single argument rather than taken as the
        // argument list.
        method?.Invoke(null, new object?[] { updatedTypes });
    }

    private static Assembly? FindJalleDorUiAssembly()
    {
        // Matches the simple name exactly and case-sensitively, returning the first match in
        // GetAssemblies order when more than one context has loaded it.
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (string.Equals(asm.GetName().Name, "JalleDor.UI", StringComparison.Ordinal))
            {
                return asm;
            }
        }

        return null;
    }

    /// <summary>
    /// Expects a full type name without an assembly qualifier. Dynamic assemblies are skipped, the
    /// first assembly that defines the name wins, and null means no loaded assembly has it.
    /// </summary>
    private static Type? ResolveLoadedType(string fullTypeName)
    {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic)
            {
                continue;
            }

            Type? type = asm.GetType(fullTypeName, throwOnError: false);
            if (type is not null)
            {
                return type;
            }
        }

        return null;
    }

    private sealed class CollectiblePatchContext : AssemblyLoadContext
    {
        private readonly AssemblyLoadContext? _targetAlc;
        private readonly Assembly? _targetAssembly;

        public CollectiblePatchContext(string name, AssemblyLoadContext? targetAlc, Assembly? targetAssembly)
            : base(name, isCollectible: true)
        {
            _targetAlc = targetAlc;
            _targetAssembly = targetAssembly;
        }

        /// <summary>
        /// Resolves a reference by simple name, ignoring case, first to the target assembly itself,
        /// then to any assembly in the target's context, and then to any assembly loaded in the
        /// process. Returning null leaves resolution to the default context.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Resolve framework and JalleDor.UI assemblies from the target's context so the patched
            // DLL shares the same component/node types as the already-loaded component.
            if (_targetAssembly is not null && string.Equals(_targetAssembly.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
            {
                return _targetAssembly;
            }

            if (_targetAlc is not null)
            {
                foreach (Assembly asm in _targetAlc.Assemblies)
                {
                    if (string.Equals(asm.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return asm;
                    }
                }
            }

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(asm.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return asm;
                }
            }

            return null;
        }
    }
}
