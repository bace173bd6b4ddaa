/*
 * Ties the hot reload coordinator, which is started and stopped through JalleDorRpcService, to the
 * debugger state. Debugger run and design mode events update _isDebugging and start or stop the
 * coordinator without awaiting, and any failures are swallowed; an RPC channel reattach restarts
 * it only while debugging. The class also listens to the running document table. While debugging,
 * with HotReloadOnSave enabled, each saved file goes to ApplyFileAsync, which accepts only
 * .jalledor and .css files and reports the RPC result in the status bar. ApplyActiveDocumentAsync
 * sends the active document together with its unsaved text, preferring the buffer registered with
 * JalleDorBuildSyncService over the DTE text model. Dispose removes the subscriptions made in the
 * constructor.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalleDor.VisualStudio.Designer;
using JalleDor.VisualStudio.Lsp;

namespace JalleDor.VisualStudio.HotReload
{
    /// <summary>
    /// Starts the hot reload coordinator while a debug session is in run or break mode and stops it
    /// on return to design mode. While debugging, it also pushes saved .jalledor and .css files.
    /// </summary>
    public sealed class JalleDorHotReloadMonitor : IVsRunningDocTableEvents, IDisposable
    {
        private readonly JalleDorPackage _package;
        private readonly DTE _dte;
        private readonly DebuggerEvents _debuggerEvents;
        private readonly IVsRunningDocumentTable _rdt;
        private readonly uint _rdtCookie;
        /// <summary>
        /// Set true on run mode and false on design mode; no break-mode handler is attached, so a
        /// session paused at a breakpoint stays true.
        /// </summary>
        private bool _isDebugging;

        public JalleDorHotReloadMonitor(JalleDorPackage package, DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _package = package;
            _dte = dte;

            try
            {
                // A monitor created mid-session, whether running or paused, starts as debugging;
                // if reading the debugger mode throws, it assumes not debugging.
                _isDebugging = _dte?.Debugger?.CurrentMode == dbgDebugMode.dbgRunMode ||
                               _dte?.Debugger?.CurrentMode == dbgDebugMode.dbgBreakMode;
            }
            catch
            {
                _isDebugging = false;
            }

            if (_dte?.Events != null)
            {
                _debuggerEvents = _dte.Events.DebuggerEvents;
                _debuggerEvents.OnEnterRunMode += OnEnterRunMode;
                _debuggerEvents.OnEnterDesignMode += OnEnterDesignMode;
            }

            _rdt = Package.GetGlobalService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
            if (_rdt != null)
            {
                // The cookie is needed to unadvise in Dispose; it stays 0 when the table service
                // is unavailable.
                _rdt.AdviseRunningDocTableEvents(this, out _rdtCookie);
            }

            JalleDorRpcService.Instance.RpcChannelReattached += OnRpcChannelReattached;

            // Starts the coordinator at once when constructed mid-session, because no run-mode
            // event will arrive for that session.
            if (_isDebugging)
            {
                _ = EnsureCoordinatorRunningAsync();
            }
        }

        private void OnRpcChannelReattached()
        {
            if (_isDebugging)
            {
                _ = EnsureCoordinatorRunningAsync();
            }
        }

        private void OnEnterRunMode(dbgEventReason reason)
        {
            _isDebugging = true;
            // Fire-and-forget; the helper swallows failures, so none reach the debugger event
            // source.
            _ = EnsureCoordinatorRunningAsync();
        }

        private void OnEnterDesignMode(dbgEventReason reason)
        {
            _isDebugging = false;
            _ = StopCoordinatorSafeAsync();
        }

        private async Task EnsureCoordinatorRunningAsync()
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the UI thread; nothing after
                // the await needs it.
                await JalleDorRpcService.Instance.StartHotReloadAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private async Task StopCoordinatorSafeAsync()
        {
            try
            {
                await JalleDorRpcService.Instance.StopHotReloadAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        public async Task ApplyActiveDocumentAsync()
        {
            // DTE access and TryReadUnsavedDocumentText both require the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var doc = _dte?.ActiveDocument;
            var path = doc?.FullName;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Null when no text could be read, and then passed on as a null override.
            string textOverride = TryReadUnsavedDocumentText(doc, path);
            await ApplyFileAsync(path, textOverride).ConfigureAwait(false);
        }

        private static string TryReadUnsavedDocumentText(Document doc, string filePath)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryReadUnsavedDocumentText));

            // A buffer registered by the designer wins; otherwise the whole document text is read
            // from its start point to its end point.
            string fromBuffer = JalleDorBuildSyncService.TryGetOpenBufferText(filePath);
            if (fromBuffer != null)
            {
                return fromBuffer;
            }

            try
            {
                // Non-text documents and exceptions both fall through to null.
                if (doc?.Object("TextDocument") is TextDocument textDoc)
                {
                    return textDoc.StartPoint.CreateEditPoint().GetText(textDoc.EndPoint);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Copies <c>JALLEDOR_HOTRELOAD_ENDPOINT</c> and <c>DOTNET_STARTUP_HOOKS</c> as an
        /// <c>environmentVariables</c> snippet to the clipboard for pasting into <c>launchSettings.json</c>.
        /// </summary>
        public async Task CopyDebugEnvVarsToClipboardAsync()
        {
            // Starting the coordinator is also how the endpoint and startup hook path are
            // obtained; a missing startupHookPath is resolved locally, and anything still missing
            // becomes an empty string.
            JObject status = await JalleDorRpcService.Instance.StartHotReloadAsync().ConfigureAwait(false);
            string endpoint = status?["endpoint"]?.ToString() ?? string.Empty;
            string startupHook = status?["startupHookPath"]?.ToString() ?? JalleDorRpcService.ResolveStartupHookPath() ?? string.Empty;

            // Backslashes are doubled so Windows paths are valid JSON string content, e.g.
            // C:\h\x.dll becomes C:\\h\\x.dll; the snippet also sets DOTNET_MODIFIABLE_ASSEMBLIES
            // and JalleDor_HOTRELOAD.
            string snippet =
                "\"environmentVariables\": {\n" +
                "  \"JALLEDOR_HOTRELOAD_ENDPOINT\": \"" + endpoint.Replace("\\", "\\\\") + "\",\n" +
                "  \"DOTNET_STARTUP_HOOKS\": \"" + startupHook.Replace("\\", "\\\\") + "\",\n" +
                "  \"DOTNET_MODIFIABLE_ASSEMBLIES\": \"debug\",\n" +
                "  \"JalleDor_HOTRELOAD\": \"1\"\n" +
                "}";

            // The earlier await may resume on a pool thread, but the clipboard and status bar need
            // the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            Clipboard.SetText(snippet);
            SetStatusBar("JalleDor: Copied F5 Hot Reload launchSettings.json snippet to clipboard.");
        }

        /// <summary>
        /// Pushes changes to a single .jalledor or .css file through the hot reload service
        /// and reports the outcome in the status bar.
        /// </summary>
        private async Task ApplyFileAsync(string filePath, string textOverride = null)
        {
            // Case-insensitive extension check; every other file is silently skipped.
            if (!filePath.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase) &&
                !filePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                JObject result = await JalleDorRpcService.Instance.ApplyHotReloadFileAsync(filePath, textOverride).ConfigureAwait(false);
                if (result == null)
                {
                    return;
                }

                // A missing ok counts as failure, and the other fields fall back to "patch", 0 ms
                // and 0 clients; e.g. ok true, elapsedMs 42 and clientsNotified 1 gives "(patch,
                // 42ms, 1 app)".
                bool ok = result["ok"]?.Value<bool>() == true;
                string channel = result["channel"]?.ToString() ?? "patch";
                long ms = result["elapsedMs"]?.Value<long>() ?? 0;
                int clients = result["clientsNotified"]?.Value<int>() ?? 0;
                string err = result["error"]?.ToString();

                // The RPC await used ConfigureAwait(false), so control returns to the UI thread
                // before touching the status bar.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (!ok)
                {
                    SetStatusBar($"JalleDor Hot Reload failed ({System.IO.Path.GetFileName(filePath)}): {err}");
                }
                else if (clients > 0)
                {
                    SetStatusBar($"JalleDor Hot Reload: {System.IO.Path.GetFileName(filePath)} ({channel}, {ms}ms, {clients} app)");
                }
            }
            catch
            {
            }
        }

        private void SetStatusBar(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SetStatusBar));
            // The status bar service is fetched on each call; if it is absent, the message is
            // dropped.
            var statusbar = Package.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar;
            statusbar?.SetText(message);
        }

        #region IVsRunningDocTableEvents

        public int OnAfterSave(uint docCookie)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnAfterSave));
            // Ignores saves unless debugging, the option is on and the table exists; S_OK is
            // returned in every case.
            if (!_isDebugging || !_package.Options.HotReloadOnSave || _rdt == null)
            {
                return VSConstants.S_OK;
            }

            // Only the document moniker, here the file path, is kept from GetDocumentInfo.
            _rdt.GetDocumentInfo(
                docCookie,
                out _,
                out _,
                out _,
                out string filePath,
                out _,
                out _,
                out _);

            if (!string.IsNullOrEmpty(filePath))
            {
                // Not awaited, so the save notification returns immediately.
                _ = ApplyFileAsync(filePath);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// The remaining table events need no handling and just return S_OK.
        /// </summary>
        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) => VSConstants.S_OK;
        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) => VSConstants.S_OK;
        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs) => VSConstants.S_OK;
        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame) => VSConstants.S_OK;
        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame) => VSConstants.S_OK;

        #endregion

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Dispose));
            JalleDorRpcService.Instance.RpcChannelReattached -= OnRpcChannelReattached;
            if (_debuggerEvents != null)
            {
                _debuggerEvents.OnEnterRunMode -= OnEnterRunMode;
                _debuggerEvents.OnEnterDesignMode -= OnEnterDesignMode;
            }

            // Unadvises only when advising produced a nonzero cookie.
            if (_rdt != null && _rdtCookie != 0)
            {
                _rdt.UnadviseRunningDocTableEvents(_rdtCookie);
            }
        }
    }
}
