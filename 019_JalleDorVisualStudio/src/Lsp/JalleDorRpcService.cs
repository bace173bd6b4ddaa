using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.LanguageServer.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace JalleDor.VisualStudio.Lsp
{
    /// <summary>
    /// Singleton service that manages the jalledor-lsp process lifecycle and
    /// provides typed async methods for calling jalledor/* custom LSP endpoints.
    ///
    /// PRIMARY PATH: uses the JsonRpc instance handed over through
    /// AttachLspRpc.
    ///
    /// FALLBACK: if no usable LSP JsonRpc is attached, the service lazily
    /// starts and owns its own jalledor-lsp process and routes requests over its
    /// own framed stdio.
    /// </summary>
    public sealed class JalleDorRpcService : IDisposable
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps every caller on this one object,
        /// so the attached channel, the fallback process and the pending-request table are
        /// process-wide.
        /// </summary>
        public static JalleDorRpcService Instance { get; } = new JalleDorRpcService();

        /// <summary>
        /// Read without locks by request paths on any thread; volatile makes a new attach or detach
        /// visible to them at once.
        /// </summary>
        private volatile JsonRpc _attachedLspRpc;
        /// <summary>
        /// Completed with true by AttachLspRpc or false by NotifyLspStartFailed; while it is
        /// incomplete, InvokeObjectAsync holds requests up to 8 seconds instead of starting a
        /// fallback daemon.
        /// </summary>
        private volatile TaskCompletionSource<bool> _lspAttachWaiter;

        private Process _fallbackProc;
        private Stream _fallbackStdin;
        /// <summary>
        /// Allows one fallback start at a time, so concurrent first requests do not spawn several
        /// daemons.
        /// </summary>
        private readonly SemaphoreSlim _fallbackGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes whole frames on the fallback stdin, so a header and body from two concurrent
        /// requests never interleave.
        /// </summary>
        private readonly SemaphoreSlim _writeGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Fallback requests awaiting a reply, keyed by JSON-RPC id. Entries are removed by the
        /// stdout reader on a reply, by cancellation, by a failed write, or in bulk when the daemon
        /// stops. All daemons share this one table.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JToken>> _pending =
            new ConcurrentDictionary<int, TaskCompletionSource<JToken>>();
        /// <summary>
        /// Incremented with Interlocked before use, so the first fallback request id is 1 and ids
        /// are unique across daemons.
        /// </summary>
        private int _nextId;

        private string _workspaceRoot;
        private string _customLspPath;

        private JalleDorRpcService() { }

        public event Action RpcChannelReattached;

        public string WorkspaceRoot => _workspaceRoot;

        /// <summary>
        /// A null, empty or whitespace workspaceRoot keeps the previous root. A null customLspPath
        /// keeps the previous path, while an empty string clears it. Only an actual change of path
        /// stops the running fallback daemon, so the next request restarts it with the new command.
        /// </summary>
        public void Configure(string workspaceRoot, string customLspPath)
        {
            if (!string.IsNullOrWhiteSpace(workspaceRoot))
            {
                _workspaceRoot = workspaceRoot;
            }

            if (customLspPath != null)
            {
                var changed = !string.Equals(_customLspPath, customLspPath, StringComparison.Ordinal);
                _customLspPath = customLspPath;
                if (changed)
                {
                    StopFallbackDaemon();
                }
            }
        }

        /// <summary>
        /// Opens a window in which requests wait for an LSP JsonRpc to be
        /// attached.
        /// </summary>
        public void NotifyLspStarting()
        {
            // Replaces any earlier waiter, so each start attempt opens a new wait window.
            // RunContinuationsAsynchronously keeps the awaiting requests off the thread that later
            // completes it.
            _lspAttachWaiter = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Ends the wait window early, so waiting requests move straight on to the fallback daemon.
        /// </summary>
        public void NotifyLspStartFailed()
        {
            _lspAttachWaiter?.TrySetResult(false);
        }

        /// <summary>
        /// Receives the LSP JsonRpc instance and stops any lazily started
        /// fallback daemon.
        /// </summary>
        public void AttachLspRpc(JsonRpc rpc)
        {
            // The channel is published before the waiter completes, so woken requests already see
            // it.
            _attachedLspRpc = rpc;
            _lspAttachWaiter?.TrySetResult(true);
            // The event fires only when a fallback daemon was actually running, and it runs on the
            // thread pool so subscribers neither block nor throw into the attaching caller.
            if (StopFallbackDaemon())
            {
                var handler = RpcChannelReattached;
                if (handler != null)
                {
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            handler();
                        }
                        catch
                        {
                            // reattach logic must never crash the host
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The reference check makes a late detach of an old channel leave a newer attached channel
        /// in place.
        /// </summary>
        public void DetachLspRpc(JsonRpc rpc)
        {
            if (ReferenceEquals(_attachedLspRpc, rpc))
            {
                _attachedLspRpc = null;
            }
        }

        /// <summary>
        /// Reports whether a request could go out without starting a new daemon. HasExited can
        /// throw for a process that is no longer usable, and that case counts as no channel.
        /// </summary>
        private bool HasActiveChannel()
        {
            var attached = _attachedLspRpc;
            if (attached != null && !attached.IsDisposed)
            {
                return true;
            }

            var fallback = _fallbackProc;
            try
            {
                return fallback != null && !fallback.HasExited && _fallbackStdin != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a "server" folder beside this assembly, or null when the assembly location has
        /// no directory or the folder does not exist.
        /// </summary>
        public static string ResolveBundledServerDirectory()
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var installDir = Path.GetDirectoryName(assemblyLocation);
            if (string.IsNullOrEmpty(installDir))
            {
                return null;
            }

            var serverDir = Path.Combine(installDir, "server");
            return Directory.Exists(serverDir) ? serverDir : null;
        }

        /// <summary>
        /// Returns the agent dll from the bundled server folder only when that file exists; null
        /// otherwise.
        /// </summary>
        public static string ResolveStartupHookPath()
        {
            var serverDir = ResolveBundledServerDirectory();
            if (!string.IsNullOrEmpty(serverDir))
            {
                var hook = Path.Combine(serverDir, "JalleDor.HotReload.Agent.dll");
                if (File.Exists(hook))
                {
                    return hook;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolution order: an existing custom path, then the bundled dll, then the bundled exe,
        /// then the Debug and then Release build under the workspace root, and finally the bare
        /// command name. A dll is run through dotnet with its path quoted, so a custom path ending
        /// in x.dll gives ("dotnet", "\"x.dll\""). An exe path gives (path, "").
        /// </summary>
        public (string FileName, string Arguments) ResolveLspCommand()
        {
            // A custom path that does not exist is skipped silently and the search continues.
            if (!string.IsNullOrWhiteSpace(_customLspPath) && File.Exists(_customLspPath))
            {
                if (!_customLspPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    return (_customLspPath, string.Empty);
                }

                return ("dotnet", $"\"{_customLspPath}\"");
            }

            var bundledDir = ResolveBundledServerDirectory();
            if (!string.IsNullOrEmpty(bundledDir))
            {
                // Prefer the bundled dll, then the bundled exe.
                var dll = Path.Combine(bundledDir, "jalledor-lsp.dll");
                if (File.Exists(dll))
                {
                    return ("dotnet", $"\"{dll}\"");
                }

                var exePath = Path.Combine(bundledDir, "jalledor-lsp.exe");
                if (File.Exists(exePath))
                {
                    return (exePath, string.Empty);
                }
            }

            // These two candidates are checked only when a workspace root is configured.
            if (!string.IsNullOrWhiteSpace(_workspaceRoot))
            {
                // The 012 language server built inside the open solution (this repository's layout).
                var devDll = Path.Combine(
                    _workspaceRoot,
                    "012_JalleDorLanguageServer",
                    "bin",
                    "Debug",
                    "net10.0",
                    "jalledor-lsp.dll");
                if (File.Exists(devDll))
                {
                    return ("dotnet", $"\"{devDll}\"");
                }

                var releaseDll = Path.Combine(
                    _workspaceRoot,
                    "012_JalleDorLanguageServer",
                    "bin",
                    "Release",
                    "net10.0",
                    "jalledor-lsp.dll");
                if (File.Exists(releaseDll))
                {
                    return ("dotnet", $"\"{releaseDll}\"");
                }
            }

            // As a last resort, relies on jalledor-lsp being found on PATH.
            return ("jalledor-lsp", string.Empty);
        }

        /// <summary>
        /// An existing file URI is normalized through Uri. Any other path is made absolute first,
        /// so a relative path resolves against the current directory, and the result is an
        /// AbsoluteUri with characters such as spaces percent-escaped. Blank input yields an empty
        /// string.
        /// </summary>
        public static string ToFileUri(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return string.Empty;
            }

            if (filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase) &&
                Uri.TryCreate(filePath, UriKind.Absolute, out var existing) &&
                existing.IsFile)
            {
                return existing.AbsoluteUri;
            }

            return new Uri(Path.GetFullPath(filePath)).AbsoluteUri;
        }

        /// <summary>
        /// variantId is sent only when it is non-empty and text only when it is non-null, so an
        /// empty string still overrides the file contents while an empty variant is dropped.
        /// </summary>
        public Task<JObject> OpenPreviewAsync(
            string sessionId,
            string filePath,
            string variantId = null,
            string textOverride = null,
            bool disableProjectCode = false,
            CancellationToken ct = default)
        {
            var parameters = new JObject
            {
                ["sessionId"] = sessionId,
                ["uri"] = ToFileUri(filePath),
                ["disableProjectCode"] = disableProjectCode,
            };

            if (!string.IsNullOrEmpty(variantId))
            {
                parameters["variantId"] = variantId;
            }

            if (textOverride != null)
            {
                parameters["text"] = textOverride;
            }

            return InvokeObjectAsync("jalledor/preview/open", parameters, ct);
        }

        public Task<JObject> UpdatePreviewAsync(
            string sessionId,
            string filePath,
            string text,
            CancellationToken ct = default)
        {
            var parameters = new JObject
            {
                ["sessionId"] = sessionId,
                ["uri"] = ToFileUri(filePath),
                ["text"] = text,
            };

            return InvokeObjectAsync("jalledor/preview/update", parameters, ct);
        }

        /// <summary>
        /// Writes sessionId into the caller's own command object before sending it, so the object
        /// passed in is changed.
        /// </summary>
        public Task<JObject> SendPreviewCommandAsync(
            string sessionId,
            JObject command,
            CancellationToken ct = default)
        {
            command["sessionId"] = sessionId;
            return InvokeObjectAsync("jalledor/preview/command", command, ct);
        }

        /// <summary>
        /// Without a live channel this returns null instead of going through InvokeObjectAsync,
        /// which would start a fallback daemon just to close a session.
        /// </summary>
        public Task<JObject> ClosePreviewSessionAsync(string sessionId, CancellationToken ct = default)
        {
            if (!HasActiveChannel())
            {
                return Task.FromResult<JObject>(null);
            }

            return InvokeObjectAsync(
                "jalledor/preview/close",
                new JObject { ["sessionId"] = sessionId },
                ct);
        }

        public Task<JObject> StartHotReloadAsync(CancellationToken ct = default)
        {
            return InvokeObjectAsync("jalledor/hotReload/start", new JObject(), ct);
        }

        /// <summary>
        /// Like closing a session, stopping needs no daemon; with no live channel the result is
        /// null.
        /// </summary>
        public Task<JObject> StopHotReloadAsync(CancellationToken ct = default)
        {
            if (!HasActiveChannel())
            {
                return Task.FromResult<JObject>(null);
            }

            return InvokeObjectAsync("jalledor/hotReload/stop", new JObject(), ct);
        }

        public Task<JObject> GetHotReloadStatusAsync(CancellationToken ct = default)
        {
            return InvokeObjectAsync("jalledor/hotReload/status", new JObject(), ct);
        }

        /// <summary>
        /// The text is added only when given, so a null textOverride leaves the server to use the
        /// file at that URI.
        /// </summary>
        public Task<JObject> ApplyHotReloadFileAsync(
            string filePath,
            string textOverride = null,
            CancellationToken ct = default)
        {
            var parameters = new JObject
            {
                ["uri"] = ToFileUri(filePath),
            };

            if (textOverride != null)
            {
                parameters["text"] = textOverride;
            }

            return InvokeObjectAsync("jalledor/hotReload/applyFile", parameters, ct);
        }

        /// <summary>
        /// Returns either a JObject result or an "error" envelope object.
        ///
        /// If no LSP JsonRpc is attached yet but one is expected, waits a
        /// bounded time for it. A usable attached channel is tried first;
        /// otherwise the request goes to a dedicated jalledor-lsp fallback server.
        /// </summary>
        public async Task<JObject> InvokeObjectAsync(string method, JObject @params, CancellationToken ct = default)
        {
            // Waits only when nothing is attached and a start is in progress. The wait ends on
            // attach, on start failure, after 8000 ms, or when ct is cancelled; Task.WhenAny does
            // not throw for the delay's cancellation.
            if (_attachedLspRpc == null)
            {
                var waiter = _lspAttachWaiter;
                if (waiter != null && !waiter.Task.IsCompleted)
                {
                    await Task.WhenAny(waiter.Task, Task.Delay(8000, ct)).ConfigureAwait(false);
                }
            }

            // The field is re-read after the wait, since an attach may have landed during it.
            var attached = _attachedLspRpc;
            if (attached != null && !attached.IsDisposed)
            {
                var (delivered, result) = await InvokeOnAttachedAsync(attached, method, @params, ct)
                    .ConfigureAwait(false);
                if (delivered)
                {
                    return result;
                }
            }

            // A false result here covers both a failed daemon start and an attach that appeared
            // meanwhile, so the attached channel is checked once more before reporting failure.
            if (!await EnsureFallbackStartedAsync(ct).ConfigureAwait(false))
            {
                // An LSP JsonRpc may have been attached in the meantime.
                attached = _attachedLspRpc;
                if (attached != null && !attached.IsDisposed)
                {
                    var (delivered2, result2) = await InvokeOnAttachedAsync(attached, method, @params, ct)
                        .ConfigureAwait(false);
                    if (delivered2)
                    {
                        return result2;
                    }
                }

                return new JObject
                {
                    ["type"] = "error",
                    ["error"] = "Failed to start jalledor-lsp server. Ensure .NET 10 runtime is installed.",
                };
            }

            // A fallback result that is not a JObject, such as null or an array, comes back as
            // null.
            return await SendFallbackRequestAsync(method, @params, ct).ConfigureAwait(false) as JObject;
        }

        /// <summary>
        /// delivered == false means the attached channel was lost and has been
        /// detached; true means the call reached the remote side and either
        /// succeeded or returned an error envelope.
        /// </summary>
        private async Task<(bool delivered, JObject result)> InvokeOnAttachedAsync(
            JsonRpc attached,
            string method,
            JObject @params,
            CancellationToken ct)
        {
            try
            {
                // Any result that is not a JObject is returned as null while still counting as
                // delivered.
                var token = await attached
                    .InvokeWithParameterObjectAsync<JToken>(method, @params, ct)
                    .ConfigureAwait(false);
                return (true, token as JObject);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into an error envelope or a fallback
                // attempt.
                throw;
            }
            catch (RemoteInvocationException remoteErr)
            {
                // The remote side received the request and reported an error.
                return (true, new JObject
                {
                    ["type"] = "error",
                    ["error"] = remoteErr.Message,
                });
            }
            catch (ConnectionLostException)
            {
                // These three exceptions mean the channel itself is gone; detaching it sends this
                // and later requests to the fallback path.
                DetachLspRpc(attached);
                return (false, null);
            }
            catch (ObjectDisposedException)
            {
                DetachLspRpc(attached);
                return (false, null);
            }
            catch (IOException)
            {
                DetachLspRpc(attached);
                return (false, null);
            }
        }

        /// <summary>
        /// Returns true only when a fallback daemon is alive and initialized. Returns false when an
        /// attached channel is usable, so the caller uses that channel instead, or when the start
        /// failed.
        /// </summary>
        private async Task<bool> EnsureFallbackStartedAsync(CancellationToken ct)
        {
            var attached = _attachedLspRpc;
            if (attached != null && !attached.IsDisposed)
            {
                return false;
            }

            if (IsFallbackAlive())
            {
                return true;
            }

            // Both checks are repeated under the gate, because another caller may have attached a
            // channel or started the daemon while this one waited.
            await _fallbackGate.WaitAsync(ct).ConfigureAwait(false);
            Process proc = null;
            try
            {
                attached = _attachedLspRpc;
                if (attached != null && !attached.IsDisposed)
                {
                    return false;
                }

                if (IsFallbackAlive())
                {
                    return true;
                }

                var (fileName, arguments) = ResolveLspCommand();
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };

                if (!string.IsNullOrWhiteSpace(_workspaceRoot) && Directory.Exists(_workspaceRoot))
                {
                    psi.WorkingDirectory = _workspaceRoot;
                }

                proc = Process.Start(psi);
                if (proc == null)
                {
                    return false;
                }

                // Stderr is redirected and read continuously but discarded, which keeps the
                // child's stderr pipe drained.
                proc.ErrorDataReceived += (_, _) => { };
                proc.BeginErrorReadLine();

                // The process and stdin are published before initialize, because
                // SendFallbackRequestAsync writes through _fallbackStdin.
                _fallbackProc = proc;
                _fallbackStdin = proc.StandardInput.BaseStream;
                // The reader must be running before initialize is sent, or the reply could never
                // complete its pending entry.
                _ = Task.Run(() => ReadFallbackStdoutLoopAsync(proc.StandardOutput.BaseStream, proc));

                var initParams = new JObject
                {
                    ["processId"] = Process.GetCurrentProcess().Id,
                    ["rootUri"] = string.IsNullOrWhiteSpace(_workspaceRoot)
                        ? null
                        : ToFileUri(_workspaceRoot),
                };

                // The 15-second limit is linked to the caller's token and covers both initialize
                // and initialized. A timeout cancels the pending request, which throws into the
                // catch below and kills the process.
                using var initTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                initTimeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
                var initResult = await SendFallbackRequestAsync(
                    "initialize",
                    initParams,
                    initTimeoutCts.Token).ConfigureAwait(false) as JObject;

                // A null or non-error result counts as success; only an explicit error envelope
                // aborts the start.
                if (initResult != null &&
                    string.Equals(initResult["type"]?.ToString(), "error", StringComparison.Ordinal))
                {
                    CleanupFallbackProcess(proc);
                    return false;
                }

                await SendFallbackNotificationAsync(
                    "initialized",
                    new JObject(),
                    initTimeoutCts.Token).ConfigureAwait(false);

                // An LSP JsonRpc may have been attached while we were waiting:
                // drop the daemon we just started.
                attached = _attachedLspRpc;
                if (attached != null && !attached.IsDisposed)
                {
                    CleanupFallbackProcess(proc);
                    return false;
                }

                return true;
            }
            catch
            {
                // When Process.Start threw, there is no process of this call to clean up, and the
                // shared fallback state is torn down through StopFallbackDaemon, which also fails
                // pending requests.
                if (proc != null)
                {
                    CleanupFallbackProcess(proc);
                }
                else
                {
                    StopFallbackDaemon();
                }

                return false;
            }
            finally
            {
                _fallbackGate.Release();
            }
        }

        /// <summary>
        /// Mirrors the fallback half of HasActiveChannel: alive means a current process that has
        /// not exited and an open stdin handle.
        /// </summary>
        private bool IsFallbackAlive()
        {
            var proc = _fallbackProc;
            try
            {
                return proc != null && !proc.HasExited && _fallbackStdin != null;
            }
            catch
            {
                return false;
            }
        }

        private void CleanupFallbackProcess(Process proc)
        {
            // Clears the shared state only if this process is still the current daemon, so cleanup
            // of a stale process cannot drop a newer one. The process is killed and disposed
            // either way.
            if (Interlocked.CompareExchange(ref _fallbackProc, null, proc) == proc)
            {
                _fallbackStdin = null;
                // Requests sent to this daemon get an error envelope, since its reader no longer
                // sees it as current and will not complete them.
                foreach (var kvp in _pending)
                {
                    if (_pending.TryRemove(kvp.Key, out var tcs))
                    {
                        tcs.TrySetResult(new JObject
                        {
                            ["type"] = "error",
                            ["error"] = "Fallback jalledor-lsp stopped.",
                        });
                    }
                }
            }

            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill();
                }
            }
            catch
            {
                // Daemon already gone.
            }
            finally
            {
                try
                {
                    proc.Dispose();
                }
                catch
                {
                    // already disposed
                }
            }
        }

        /// <summary>
        /// Returns true if a fallback daemon was running and is now stopped.
        /// </summary>
        private bool StopFallbackDaemon()
        {
            // Exchange hands the process to exactly one caller, so concurrent stops kill it once
            // and only one of them returns true.
            var proc = Interlocked.Exchange(ref _fallbackProc, null);
            // Cleared even when no process was set, so later writes fail fast with an IOException.
            _fallbackStdin = null;
            if (proc == null)
            {
                return false;
            }

            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill();
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                try
                {
                    proc.Dispose();
                }
                catch
                {
                    // ignore
                }
            }

            // Runs only when a process was actually stopped. Every waiting request, whichever
            // daemon it went to, completes with an error envelope instead of hanging.
            foreach (var kvp in _pending)
            {
                if (_pending.TryRemove(kvp.Key, out var tcs))
                {
                    tcs.TrySetResult(new JObject
                    {
                        ["type"] = "error",
                        ["error"] = "Fallback jalledor-lsp stopped.",
                    });
                }
            }

            return true;
        }

        private async Task<JToken> SendFallbackRequestAsync(string method, JObject @params, CancellationToken ct)
        {
            // The entry is registered before the frame is written, so even an immediate reply
            // finds its waiter.
            var id = Interlocked.Increment(ref _nextId);
            var tcs = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = tcs;

            var request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = method,
                ["params"] = @params,
            };

            // On cancellation the entry is removed and the task is cancelled, so awaiting it
            // throws. A reply that arrives later finds no entry and is ignored by the reader.
            using var registration = ct.Register(() =>
            {
                if (_pending.TryRemove(id, out var pendingTcs))
                {
                    pendingTcs.TrySetCanceled(ct);
                }
            });

            try
            {
                await WriteFrameAsync(request.ToString(Formatting.None), ct).ConfigureAwait(false);
            }
            catch
            {
                // On a failed write, including the IOException when no daemon runs, the entry is
                // dropped and the exception goes to the caller.
                _pending.TryRemove(id, out _);
                throw;
            }

            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Notifications carry no id, so nothing is registered and no reply is awaited.
        /// </summary>
        private Task SendFallbackNotificationAsync(string method, JObject @params, CancellationToken ct)
        {
            var notification = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["params"] = @params,
            };

            return WriteFrameAsync(notification.ToString(Formatting.None), ct);
        }

        private async Task WriteFrameAsync(string json, CancellationToken ct)
        {
            var stdin = _fallbackStdin;
            if (stdin == null)
            {
                throw new IOException("Fallback jalledor-lsp process is not running.");
            }

            // The header counts UTF-8 bytes, not characters: "{}" gives Content-Length: 2, and one
            // "é" in the body adds 2 bytes.
            var body = Encoding.UTF8.GetBytes(json);
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");

            // Cancellation can stop the wait for the gate or the header write, but once the header
            // is written the body always follows.
            await _writeGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await stdin.WriteAsync(header, 0, header.Length, ct).ConfigureAwait(false);
                // Once the header is out, the body is always written so the frame stays whole.
                await stdin.WriteAsync(body, 0, body.Length, CancellationToken.None).ConfigureAwait(false);
                await stdin.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
        }

        /// <summary>
        /// Owns one daemon's stdout for that daemon's whole life. It returns on EOF, a truncated
        /// body, an unparsable message or a missing header length, and any of these runs the
        /// finally block.
        /// </summary>
        private async Task ReadFallbackStdoutLoopAsync(Stream stdout, Process ownerProc)
        {
            try
            {
                while (true)
                {
                    var contentLength = await ReadContentLengthAsync(stdout).ConfigureAwait(false);
                    // A missing or zero Content-Length is treated as the end of the stream.
                    if (contentLength <= 0)
                    {
                        break;
                    }

                    var payload = new byte[contentLength];
                    var offset = 0;
                    // ReadAsync may return fewer bytes than asked, so this loops until the body is
                    // complete; a zero read inside a body ends the reader.
                    while (offset < contentLength)
                    {
                        var read = await stdout.ReadAsync(payload, offset, contentLength - offset).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            return;
                        }

                        offset += read;
                    }

                    var message = JObject.Parse(Encoding.UTF8.GetString(payload));
                    // Only replies whose id parses as an int and is still pending are used.
                    // Notifications and requests from the server, and replies to cancelled
                    // requests, are skipped.
                    if (message["id"] is JValue idValue &&
                        int.TryParse(idValue.ToString(), out var responseId) &&
                        _pending.TryRemove(responseId, out var tcs))
                    {
                        // A JSON-RPC error reply becomes an error envelope holding its message, or
                        // the whole error object's text when it has no message.
                        if (message["error"] is JObject err)
                        {
                            tcs.TrySetResult(new JObject
                            {
                                ["type"] = "error",
                                ["error"] = (err["message"]?.ToString() ?? err.ToString()),
                            });
                        }
                        else
                        {
                            tcs.TrySetResult(message["result"]);
                        }
                    }
                }
            }
            catch
            {
                // process exited or stream closed
            }
            finally
            {
                // Pending requests are failed only if this reader's process is still current.
                // After a replacement or a stop, the new owner handles the shared table.
                if (ReferenceEquals(_fallbackProc, ownerProc))
                {
                    foreach (var kvp in _pending)
                    {
                        if (_pending.TryRemove(kvp.Key, out var tcs))
                        {
                            tcs.TrySetResult(new JObject
                            {
                                ["type"] = "error",
                                ["error"] = "jalledor-lsp exited.",
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads single bytes so it never consumes body bytes past the blank line. "Content-Length:
        /// 42\r\n\r\n" gives 42. Other header lines are ignored, and a later valid Content-Length
        /// replaces an earlier one.
        /// </summary>
        private static async Task<int> ReadContentLengthAsync(Stream stream)
        {
            var contentLength = -1;
            var lineBuf = new MemoryStream(64);
            var b = new byte[1];
            while (true)
            {
                lineBuf.SetLength(0);
                var any = false;
                while (true)
                {
                    var r = await stream.ReadAsync(b, 0, 1).ConfigureAwait(false);
                    if (r == 0)
                    {
                        // EOF before any byte of the current line returns -1, which stops the
                        // reader. EOF partway through a line returns the length read so far.
                        return any ? contentLength : -1; // EOF
                    }

                    any = true;
                    if (b[0] == (byte)'\n')
                    {
                        break;
                    }

                    // CR bytes are dropped and LF ends a line, so both CRLF and bare LF endings
                    // parse.
                    if (b[0] != (byte)'\r')
                    {
                        lineBuf.WriteByte(b[0]);
                    }
                }

                // GetBuffer with the current length reads the bytes in place without copying them.
                var line = Encoding.ASCII.GetString(lineBuf.GetBuffer(), 0, (int)lineBuf.Length);
                if (line.Length == 0)
                {
                    break; // blank line → end of headers
                }

                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(line.Substring("Content-Length:".Length).Trim(), out var l))
                    {
                        contentLength = l;
                    }
                }
            }

            return contentLength;
        }

        /// <summary>
        /// Stops only the fallback daemon this class started. The attached JsonRpc was handed in
        /// from outside and is left untouched.
        /// </summary>
        public void Dispose()
        {
            StopFallbackDaemon();
        }
    }
}
