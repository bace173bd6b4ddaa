/*
 * Starts the JalleDor language server as a child process and hands its stdout and stdin streams to
 * Visual Studio's LSP client for the "jalledor" content type. The command line and working
 * directory come from the shared JalleDorRpcService, which is also told when a start begins or
 * fails and when the JSON-RPC connection attaches or disconnects. The last twelve non-empty stderr
 * lines are kept so an initialization failure message can include them. The running process lives
 * in _process and is swapped atomically, so restart, disconnect, stop and dispose never stop the
 * same process twice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using StreamJsonRpc;

namespace JalleDor.VisualStudio.Lsp
{
    [ContentType("jalledor")]
    [Export(typeof(ILanguageClient))]
    public sealed class JalleDorLanguageClient : ILanguageClient, ILanguageClientCustomMessage2, IDisposable
    {
        public string Name => "JalleDor Language Server";

        public IEnumerable<string> ConfigurationSections => null;

        public object InitializationOptions => null;

        /// <summary>
        /// The client host reports changes to files matching these globs to the server.
        /// </summary>
        public IEnumerable<string> FilesToWatch => new[] { "**/*.jalledor", "**/*.jalledor.cs", "**/*.jalledor.css", "**/*.jalledor.global.css", "**/*.css", "**/*.csproj" };

        public bool ShowNotificationOnInitializeFailed => true;

        public object MiddleLayer => null;

        public object CustomMessageTarget => null;

        /// <summary>
        /// Raising StartAsync in OnLoadedAsync prompts the client host to start the server through
        /// ActivateAsync.
        /// </summary>
        public event AsyncEventHandler<EventArgs> StartAsync;
        public event AsyncEventHandler<EventArgs> StopAsync;

        private Process _process;
        private JsonRpc _rpc;
        /// <summary>
        /// Locked on every use because the stderr event thread writes it while
        /// OnServerInitializeFailedAsync reads it.
        /// </summary>
        private readonly Queue<string> _recentStderr = new Queue<string>();
        private bool _disposed;

        public Task<Connection> ActivateAsync(CancellationToken token)
        {
            // Stops any earlier server first so a restart never leaves two processes running.
            TerminateProcess();
            JalleDorRpcService.Instance.NotifyLspStarting();

            var (fileName, arguments) = JalleDorRpcService.Instance.ResolveLspCommand();
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            string root = JalleDorRpcService.Instance.WorkspaceRoot;
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
            {
                psi.WorkingDirectory = root;
            }

            Process process;
            // A failed start is reported to the RPC service and returns a null connection instead
            // of throwing.
            try
            {
                process = Process.Start(psi);
            }
            catch
            {
                JalleDorRpcService.Instance.NotifyLspStartFailed();
                return Task.FromResult<Connection>(null);
            }

            if (process == null)
            {
                JalleDorRpcService.Instance.NotifyLspStartFailed();
                return Task.FromResult<Connection>(null);
            }

            // Blank lines are skipped and the queue is capped at 12: the 13th line pushes out the
            // oldest.
            process.ErrorDataReceived += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.Data))
                {
                    return;
                }

                lock (_recentStderr)
                {
                    _recentStderr.Enqueue(e.Data);
                    while (_recentStderr.Count > 12)
                    {
                        _recentStderr.Dequeue();
                    }
                }
            };
            // Without this call ErrorDataReceived never fires.
            process.BeginErrorReadLine();

            _process = process;
            // The server's stdout becomes the stream the client reads and its stdin the stream it
            // writes.
            return Task.FromResult(new Connection(process.StandardOutput.BaseStream, process.StandardInput.BaseStream));
        }

        public async Task OnLoadedAsync()
        {
            if (StartAsync != null)
            {
                await StartAsync.InvokeAsync(this, EventArgs.Empty).ConfigureAwait(false);
            }
        }

        public Task OnServerInitializedAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the failure text from the status message plus the kept stderr lines; with lines
        /// "a" and "b" the hint is " | a ; b", and with none it is empty.
        /// </summary>
        public Task<InitializationFailureContext> OnServerInitializeFailedAsync(ILanguageClientInitializationInfo initializationState)
        {
            JalleDorRpcService.Instance.NotifyLspStartFailed();
            TerminateProcess();

            string stderrHint;
            lock (_recentStderr)
            {
                stderrHint = _recentStderr.Count > 0
                    ? " | " + string.Join(" ; ", _recentStderr)
                    : string.Empty;
            }

            return Task.FromResult(new InitializationFailureContext
            {
                FailureMessage =
                    "JalleDor Language Server failed to initialize: " + initializationState.StatusMessage + stderrHint +
                    ". Ensure .NET 10 runtime is installed."
            });
        }

        public Task AttachForCustomMessageAsync(JsonRpc rpc)
        {
            _rpc = rpc;
            JalleDorRpcService.Instance.AttachLspRpc(rpc);
            // Captured now so a later disconnect stops only the process belonging to this
            // connection, not one started by a restart.
            Process process = _process;
            rpc.Disconnected += (_, _) =>
            {
                JalleDorRpcService.Instance.DetachLspRpc(rpc);
                // Run on the thread pool because StopProcess may block for up to 300 ms.
                _ = Task.Run(() => TerminateProcess(process));
            };
            return Task.CompletedTask;
        }

        /// <summary>
        /// Exceptions from StopAsync handlers are swallowed so the process is still terminated
        /// afterwards.
        /// </summary>
        public async Task RequestStopAsync()
        {
            if (StopAsync != null)
            {
                try
                {
                    await StopAsync.InvokeAsync(this, EventArgs.Empty).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore stop errors while terminating.
                }
            }

            TerminateProcess();
        }

        private void TerminateProcess()
        {
            // Exchange hands the process to exactly one caller and leaves the field null for the
            // next start.
            StopProcess(Interlocked.Exchange(ref _process, null));
        }

        private void TerminateProcess(Process expected)
        {
            // Only the given process is taken out; a newer one stays in place.
            StopProcess(Interlocked.CompareExchange(ref _process, null, expected) == expected ? expected : null);
        }

        /// <summary>
        /// Gives the process 300 ms to exit on its own before killing it, ignores any error, and
        /// always disposes it.
        /// </summary>
        private static void StopProcess(Process process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                if (!process.HasExited)
                {
                    if (!process.WaitForExit(300))
                    {
                        process.Kill();
                    }
                }
            }
            catch
            {
                // Already stopped or access denied.
            }
            finally
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A second call does nothing; the connection is detached from the RPC service before the
        /// process is stopped.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            JsonRpc rpc = Interlocked.Exchange(ref _rpc, null);
            if (rpc != null)
            {
                JalleDorRpcService.Instance.DetachLspRpc(rpc);
            }
            TerminateProcess();
        }
    }
}
