/*
 * Answers the custom preview requests by compiling documents, driving one worker process and
 * relaying its replies. HandleAsync routes each method to Open, Update, Command or Close. Each of
 * these builds a JSON command and calls SendAsync, which lets one request at a time use the worker
 * pipe and matches replies by id. Open stores the session's options, then MountAsync compiles and
 * mounts the document and records the mounted assembly. Update reuses those records to send a
 * lighter patch and falls back to a full mount. _sessions and _mounted are always accessed under a
 * lock on _sessions.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalleDor.LanguageServer.HotReload;
using JalleDor.LanguageServer.Workspace;

namespace JalleDor.LanguageServer.Preview;

/// <summary>
/// Serves jalledor/preview/* for the editor's designer: compiles the document into a standalone
/// assembly (HotPatchCompiler.CompileStandalonePreview), mounts it in the preview worker process
/// (JalleDor.PreviewWorker, newline-delimited JSON over its stdin/stdout, one reply per request),
/// forwards input and inspection commands, and returns the worker's reply as the LSP result.
/// One worker serves every session; it is started on first use and again after it exits.
/// </summary>
public sealed class PreviewOrchestrator : CustomLspHandler, IDisposable
{
    /// <summary>
    /// Supplies open documents and the workspace used to find the project for a file.
    /// </summary>
    private readonly JalleDorLanguageService _service;
    /// <summary>
    /// Gates the pipe: a second request written before the first reply was read could have its
    /// reply consumed, and skipped, by the other reader.
    /// </summary>
    private readonly SemaphoreSlim _workerGate = new(1, 1);
    // What each open session was opened with, so updates compile and mount it the same way.
    private readonly Dictionary<string, (bool DisableProjectCode, string? VariantId)> _sessions = new(StringComparer.Ordinal);
    // The assembly each session last mounted: markup updates are compiled as patches against it.
    private readonly Dictionary<string, byte[]> _mounted = new(StringComparer.Ordinal);
    /// <summary>
    /// Created or replaced only in EnsureWorker, under the gate; CloseAsync and Dispose read it
    /// without the gate.
    /// </summary>
    private Process? _worker;
    /// <summary>
    /// Gives each request a unique id, kept as an invariant-culture string, which SendAsync
    /// compares with the reply's "id".
    /// </summary>
    private long _nextId;

    public PreviewOrchestrator(JalleDorLanguageService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// The worker: JALLEDOR_PREVIEW_WORKER if set, else JalleDor.PreviewWorker.dll beside the
    /// server, else the worker project's build output (artifacts layout or bin/&lt;config&gt;/net10.0).
    /// </summary>
    public static string? ResolvePreviewWorkerPath()
    {
        const string dll = "JalleDor.PreviewWorker.dll";
        var env = Environment.GetEnvironmentVariable("JALLEDOR_PREVIEW_WORKER");
        // The variable is used only when it names an existing file; otherwise the search falls
        // through to the built layouts.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return Path.GetFullPath(env);

        var baseDir = AppContext.BaseDirectory;
        var candidates = new List<string> { Path.Combine(baseDir, dll) };
        // Artifacts layout: <artifacts>/bin/JalleDor.LanguageServer/<config>/ beside <artifacts>/bin/JalleDor.PreviewWorker/<config>/.
        var config = Path.GetFileName(Path.TrimEndingDirectorySeparator(baseDir));
        candidates.Add(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "JalleDor.PreviewWorker", config, dll)));
        // Project layout: 012_JalleDorLanguageServer/bin/<Config>/net10.0/ beside 003_JalleDorPreviewWorker/bin/<Config>/net10.0/.
        foreach (var c in new[] { "Debug", "Release" })
        {
            // From .../012_JalleDorLanguageServer/bin/Debug/net10.0/, four levels up is the folder
            // holding both projects.
            candidates.Add(Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "003_JalleDorPreviewWorker", "bin", c, "net10.0", dll)));
        }

        // The first existing candidate, in the order added, wins; null makes SendAsync reply with
        // an error instead of starting anything.
        return candidates.FirstOrDefault(File.Exists);
    }

    public override bool CanHandle(string method)
        => method.StartsWith("jalledor/preview/", StringComparison.Ordinal);

    public override async Task HandleAsync(
        string method,
        bool hasId,
        JsonElement idElement,
        JsonElement @params,
        JsonRpcTransport transport,
        CancellationToken cancellationToken)
    {
        JsonNode? reply;
        try
        {
            // Any other prefixed method gets an error reply rather than an exception.
            reply = method switch
            {
                "jalledor/preview/open" => await OpenAsync(@params, cancellationToken).ConfigureAwait(false),
                "jalledor/preview/update" => await UpdateAsync(@params, cancellationToken).ConfigureAwait(false),
                "jalledor/preview/command" => await CommandAsync(@params, cancellationToken).ConfigureAwait(false),
                "jalledor/preview/close" => await CloseAsync(@params, cancellationToken).ConfigureAwait(false),
                _ => Error("Unknown preview method: " + method),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            reply = Error(ex.Message);
        }

        // Without an id the request is a notification and gets no response, though its work has
        // already run.
        if (!hasId) return;
        await transport.WriteMessageAsync(w =>
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            w.WritePropertyName("id");
            // The id is copied verbatim, so a number stays a number and a string stays a string.
            idElement.WriteTo(w);
            w.WritePropertyName("result");
            if (reply is null) w.WriteNullValue();
            else reply.WriteTo(w);
            w.WriteEndObject();
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonNode?> OpenAsync(JsonElement p, CancellationToken ct)
    {
        // Clients that omit sessionId all share the "default" session.
        var sessionId = GetString(p, "sessionId") ?? "default";
        var uri = GetString(p, "uri") ?? string.Empty;
        // Only the JSON value true turns project code off; any other value leaves it on.
        var disableProjectCode = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("disableProjectCode", out var d) && d.ValueKind == JsonValueKind.True;
        var variantId = GetString(p, "variantId");
        // The options are recorded before mounting, so a later update reuses them even when this
        // first mount fails.
        lock (_sessions) _sessions[sessionId] = (disableProjectCode, variantId);
        return await MountAsync(sessionId, uri, GetString(p, "text"), disableProjectCode, variantId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A stylesheet edit is sent as a stylePatch; a markup edit is sent as a componentPatch of the
    /// mounted component, which keeps its State&lt;T&gt; and the session's environment (size, theme,
    /// scale). Where the patch cannot compile or apply, the edit is compiled again and remounted.
    /// </summary>
    private async Task<JsonNode?> UpdateAsync(JsonElement p, CancellationToken ct)
    {
        var sessionId = GetString(p, "sessionId") ?? "default";
        var uri = GetString(p, "uri") ?? string.Empty;
        var text = GetString(p, "text");
        var path = JalleDorLanguageService.TryGetLocalPath(uri) ?? uri;
        if (path.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
        {
            // The two suffixes never both match, since ".jalledor.global.css" does not end in
            // ".jalledor.css".
            var isScoped = path.EndsWith(".jalledor.css", StringComparison.OrdinalIgnoreCase);
            var isGlobal = path.EndsWith(".jalledor.global.css", StringComparison.OrdinalIgnoreCase);
            // The editor text comes first, then the file on disk; a missing file gives an empty
            // stylesheet.
            var css = text ?? (File.Exists(path) ? await File.ReadAllTextAsync(path, ct).ConfigureAwait(false) : string.Empty);
            var request = new JsonObject { ["cmd"] = "stylePatch", ["sessionId"] = sessionId, ["isAppStyleSheet"] = false };
            if (isScoped || isGlobal)
            {
                // Both strip back to the markup file: "Button.jalledor.css" loses 4 chars and
                // "Button.jalledor.global.css" loses 11, each giving "Button.jalledor".
                var baseName = isScoped ? path[..^4] : path[..^11];
                var project = _service.Workspace.GetOrLoadProjectForFile(baseName);
                // With no resolved name, the type is the inferred namespace, or
                // JalleDor.StandalonePreview, plus the sanitized file name without its last
                // extension, e.g. "Button" from "Button.jalledor".
                var typeName = project?.ResolveComponentFullTypeName(baseName)
                    ?? (project?.InferNamespace(baseName) ?? "JalleDor.StandalonePreview") + "." + ProjectContext.SanitizeIdentifier(Path.GetFileNameWithoutExtension(baseName));
                request["key"] = typeName;
                // A scoped sheet is rewritten with the scope attribute of its component type; a
                // global sheet is sent as written.
                request["css"] = isScoped
                    ? JalleDor.Markup.Compiler.Styles.ScopedCss.Rewrite(css, JalleDor.Markup.Compiler.Styles.ScopedCss.ScopeAttributeFor(typeName))
                    : css;
                request["componentTypeName"] = typeName;
                request["isGlobalComponentStyle"] = isGlobal;
            }
            else
            {
                // Any other stylesheet is keyed by its file name, so files with the same name in
                // different folders share one key.
                request["key"] = "hotreload:" + Path.GetFileName(path);
                request["css"] = css;
            }
            return await SendAsync(request, ct).ConfigureAwait(false);
        }

        (bool DisableProjectCode, string? VariantId) opened;
        byte[]? mounted;
        // Both lookups happen under one lock; an unknown session reads as project code on and no
        // variant.
        lock (_sessions) { _sessions.TryGetValue(sessionId, out opened); _mounted.TryGetValue(sessionId, out mounted); }
        // A patch needs new text and a previous mount to compile against; sessions with project
        // code off are always remounted.
        if (text is not null && mounted is not null && !opened.DisableProjectCode)
        {
            // The mounted assembly bytes are given as a reference, so the patch compiles against
            // the types the worker already holds.
            var patch = HotPatchCompiler.CompileJalledorPatch(text, path, _service.Workspace.GetOrLoadProjectForFile(path),
                new[] { Microsoft.CodeAnalysis.MetadataReference.CreateFromImage(mounted) });
            if (patch.Ok && patch.DllBytes is not null && patch.TargetTypeName is not null)
            {
                // The Tailwind stylesheet goes first, and its reply is ignored.
                if (!string.IsNullOrEmpty(patch.TailwindCss))
                    await SendAsync(new JsonObject { ["cmd"] = "stylePatch", ["sessionId"] = sessionId, ["key"] = patch.TailwindKey, ["css"] = patch.TailwindCss, ["isAppStyleSheet"] = true }, ct).ConfigureAwait(false);
                var patched = await SendAsync(new JsonObject
                {
                    ["cmd"] = "componentPatch",
                    ["sessionId"] = sessionId,
                    ["targetTypeName"] = patch.TargetTypeName,
                    ["patchId"] = patch.PatchId,
                    ["dllBase64"] = Convert.ToBase64String(patch.DllBytes),
                    ["pdbBase64"] = patch.PdbBytes is { Length: > 0 } ? Convert.ToBase64String(patch.PdbBytes) : null,
                    ["scopedCss"] = patch.ScopedCss,
                    ["globalCss"] = patch.GlobalCss,
                    ["overrideStyles"] = patch.OverrideStyles,
                }, ct).ConfigureAwait(false);
                // Only a frame with no error counts as applied; any other reply, like a failed
                // patch compile, falls through to a full remount.
                if (patched is JsonObject f && (string?)f["type"] == "frame" && f["error"] is null) return patched;
            }
        }
        // A null text here makes MountAsync reload the document from the open buffer or from disk.
        return await MountAsync(sessionId, uri, text, opened.DisableProjectCode, opened.VariantId, ct).ConfigureAwait(false);
    }

    /// <summary>Commands (pointer, wheel, key, text, env, stepAnimation, setProp, inspect, highlight, tree) go to the worker as sent.</summary>
    private Task<JsonNode?> CommandAsync(JsonElement p, CancellationToken ct)
    {
        if (p.ValueKind != JsonValueKind.Object) return Task.FromResult<JsonNode?>(Error("Missing command."));
        // The params are copied into a mutable object because SendAsync writes its own "id" over
        // any id the client sent.
        var request = JsonNode.Parse(p.GetRawText())!.AsObject();
        return SendAsync(request, ct);
    }

    private async Task<JsonNode?> CloseAsync(JsonElement p, CancellationToken ct)
    {
        var sessionId = GetString(p, "sessionId") ?? "default";
        // Local session state is dropped even when no worker is running.
        lock (_sessions) { _sessions.Remove(sessionId); _mounted.Remove(sessionId); }
        // Closing never starts a worker just to close a session on it.
        if (_worker is null || _worker.HasExited)
            return new JsonObject { ["type"] = "closed", ["sessionId"] = sessionId, ["activeSessions"] = 0 };
        return await SendAsync(new JsonObject { ["cmd"] = "closeSession", ["sessionId"] = sessionId }, ct).ConfigureAwait(false);
    }

    private async Task<JsonNode?> MountAsync(string sessionId, string uri, string? text, bool disableProjectCode, string? variantId, CancellationToken ct)
    {
        var path = JalleDorLanguageService.TryGetLocalPath(uri) ?? uri;
        // A URI that is not a local path is used as the path itself, so only an empty URI fails
        // here.
        if (string.IsNullOrEmpty(path)) return Error("Invalid document URI.");
        // Editor text first, then the open buffer, then the file on disk.
        text ??= _service.TryGetDocument(uri, out var doc) ? doc.Text
            : File.Exists(path) ? await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)
            : null;
        if (text is null) return Error("Document not found: " + path);

        var project = _service.Workspace.GetOrLoadProjectForFile(path);
        var compiled = HotPatchCompiler.CompileStandalonePreview(text, path, project, disableProjectCode);
        if (!compiled.Ok || compiled.DllBytes is null || compiled.TargetTypeName is null)
        {
            // Code that needs the project's own types can only compile once the project is built.
            var needsBuild = !disableProjectCode && project is not null
                && (string.IsNullOrEmpty(project.TargetPath) || !File.Exists(project.TargetPath));
            return new JsonObject { ["type"] = "compileError", ["error"] = compiled.Error ?? "Preview compile failed.", ["needsBuild"] = needsBuild };
        }

        var mount = new JsonObject
        {
            ["cmd"] = "mountBytes",
            ["sessionId"] = sessionId,
            ["dllBase64"] = Convert.ToBase64String(compiled.DllBytes),
            ["componentType"] = compiled.TargetTypeName,
        };
        // Optional fields are added only when present, so the worker never receives empty values
        // for them.
        if (compiled.PdbBytes is { Length: > 0 }) mount["pdbBase64"] = Convert.ToBase64String(compiled.PdbBytes);
        if (!string.IsNullOrEmpty(variantId)) mount["variantId"] = variantId;
        // The project's output folder lets the worker load the project's dependencies (controls, packages).
        if (!string.IsNullOrEmpty(project?.TargetPath))
            mount["probeDirectory"] = Path.GetDirectoryName(project.TargetPath);
        var reply = await SendAsync(mount, ct).ConfigureAwait(false);
        // Bytes are recorded only after a frame; a failed mount leaves the previous assembly as
        // the base for patches.
        if (reply is JsonObject m && (string?)m["type"] == "frame")
            lock (_sessions) _mounted[sessionId] = compiled.DllBytes;

        // Tailwind utilities the markup uses are sent as an app stylesheet; its frame replaces the mounted one.
        if (!string.IsNullOrEmpty(compiled.TailwindCss) && reply is JsonObject frame && (string?)frame["type"] == "frame")
        {
            var styled = await SendAsync(new JsonObject
            {
                ["cmd"] = "stylePatch",
                ["sessionId"] = sessionId,
                ["key"] = compiled.TailwindKey,
                ["css"] = compiled.TailwindCss,
                ["isAppStyleSheet"] = true,
            }, ct).ConfigureAwait(false);
            if (styled is JsonObject s && (string?)s["type"] == "frame")
                frame["pngBase64"] = (string?)s["pngBase64"];
        }
        return reply;
    }

    /// <summary>Sends one request line to the worker and reads lines until the reply carrying its id.</summary>
    private async Task<JsonNode?> SendAsync(JsonObject request, CancellationToken ct)
    {
        // Waiting can be cancelled; the gate is released in finally whichever way the exchange
        // ends.
        await _workerGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var worker = EnsureWorker();
            // EnsureWorker runs inside the gate, so two requests cannot start two workers.
            if (worker is null) return Error("Preview worker not found (build 003_JalleDorPreviewWorker or set JALLEDOR_PREVIEW_WORKER).");
            var id = Interlocked.Increment(ref _nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
            request["id"] = id;
            // One JSON object per line; the write itself is not cancellable, only the flush and
            // the reads are.
            await worker.StandardInput.WriteLineAsync(request.ToJsonString()).ConfigureAwait(false);
            await worker.StandardInput.FlushAsync(ct).ConfigureAwait(false);
            while (true)
            {
                // Lines with another id, such as the reply to an earlier request that was
                // cancelled while waiting, are read and dropped.
                var line = await worker.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
                // A null line means the worker closed its output; the next request starts a new
                // worker.
                if (line is null) return Error("Preview worker exited.");
                JsonNode? reply;
                try { reply = JsonNode.Parse(line); }
                catch (JsonException) { continue; } // a stray line written by user code
                if (reply is JsonObject o && (string?)o["id"] == id) return reply;
            }
        }
        finally
        {
            _workerGate.Release();
        }
    }

    private Process? EnsureWorker()
    {
        // A live worker is reused; an exited one is disposed and replaced, which is why a crash
        // costs only the request that saw it.
        if (_worker is { HasExited: false }) return _worker;
        _worker?.Dispose();
        _worker = null;
        var path = ResolvePreviewWorkerPath();
        if (path is null) return null;

        var psi = new ProcessStartInfo
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            // A dll is run through the host named by DOTNET_HOST_PATH when it is non-empty, else
            // through "dotnet" found on the PATH.
            psi.FileName = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host ? host : "dotnet";
            psi.ArgumentList.Add(path);
        }
        else
        {
            psi.FileName = path;
        }
        // The server's own process id is passed to the worker as --parent-pid.
        psi.ArgumentList.Add("--parent-pid");
        psi.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Process.Start can return null, which SendAsync then reports as a missing worker.
        _worker = Process.Start(psi);
        return _worker;
    }

    /// <summary>
    /// Errors use the same "type" field as worker replies, so the editor reads both the same way.
    /// </summary>
    private static JsonObject Error(string message) => new() { ["type"] = "error", ["error"] = message };

    /// <summary>
    /// Returns null for params that are not an object, a missing property, or a non-string value.
    /// </summary>
    private static string? GetString(JsonElement p, string name)
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    public void Dispose()
    {
        if (_worker is { HasExited: false } worker)
        {
            try
            {
                // End of input is the worker's normal shutdown.
                worker.StandardInput.Close();
                // The worker gets two seconds to exit after its input closes, and is then killed.
                if (!worker.WaitForExit(2000)) worker.Kill();
            }
            catch
            {
                // Already gone.
            }
        }
        // This also disposes a worker that has already exited; the gate is disposed last.
        _worker?.Dispose();
        _workerGate.Dispose();
    }
}
