/*
 * Registers a Visual Studio package that loads in the background once a solution exists or
 * debugging starts, and connects menu commands to a preview tool window and a hot-reload monitor.
 * On initialization it publishes itself in the static Current and configures the shared RPC
 * service with the solution folder and the custom server path from options. It then creates the
 * build-sync and hot-reload services around the DTE object and registers four commands when an
 * OleMenuCommandService is available. EnsureLoadedAsync lets callers obtain the instance before
 * auto-load by asking the shell, and Dispose clears Current and releases the services.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using JalleDor.VisualStudio.Designer;
using JalleDor.VisualStudio.HotReload;
using JalleDor.VisualStudio.Lsp;
using JalleDor.VisualStudio.Options;

namespace JalleDor.VisualStudio
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.Debugging_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(JalleDorPreviewToolWindow), Style = VsDockStyle.Tabbed, Window = "3ae79031-e1bc-11d0-8f78-00a0c9110057")]
    [ProvideOptionPage(typeof(JalleDorOptionsPage), "JalleDor", "General", 0, 0, true)]
    public sealed class JalleDorPackage : AsyncPackage
    {
        public const string PackageGuidString = "7d1e4a92-8b34-4f10-a6c2-5e30d8b1f402";
        /// <summary>
        /// Pairs with each command ID below to form the CommandID, so it and the IDs must match the
        /// command set declared in the menu resource.
        /// </summary>
        public static readonly Guid CommandSetGuid = new Guid("4c8f2b15-1d63-4a89-9e77-8a11c3f62d50");

        // Command IDs
        public const int OpenPreviewWindowCommandId = 0x0100;
        public const int OpenPreviewFromEditorCommandId = 0x0101;
        public const int ApplyHotReloadCommandId = 0x0102;
        public const int CopyHotReloadEnvCommandId = 0x0103;

        /// <summary>
        /// Set by InitializeAsync and cleared by Dispose; stays null until the package has
        /// initialized or been found through the shell.
        /// </summary>
        public static JalleDorPackage Current { get; private set; }

        private JalleDorBuildSyncService _buildSync;
        private JalleDorHotReloadMonitor _hotReloadMonitor;

        /// <summary>Loads the package if it has not been auto-loaded yet (e.g. first menu click).</summary>
        public static async Task<JalleDorPackage> EnsureLoadedAsync()
        {
            // Fast path that returns without switching threads once the package is known.
            if (Current != null)
            {
                return Current;
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Checked again because InitializeAsync may have set Current while this method waited
            // for the main thread.
            if (Current != null)
            {
                return Current;
            }

            // If the shell service is missing or both shell calls fail, control falls through and
            // returns Current, which can still be null.
            if (GetGlobalService(typeof(SVsShell)) is IVsShell shell)
            {
                var guid = new Guid(PackageGuidString);
                // Reuses an instance the shell already holds without triggering a load.
                if (ErrorHandler.Succeeded(shell.IsPackageLoaded(ref guid, out var loaded)) && loaded is JalleDorPackage pkg)
                {
                    Current = pkg;
                    return pkg;
                }

                // Otherwise asks the shell to load the package, which runs InitializeAsync and
                // sets Current.
                if (ErrorHandler.Succeeded(shell.LoadPackage(ref guid, out var loadedPkg)) && loadedPkg is JalleDorPackage loadedJalleDor)
                {
                    Current = loadedJalleDor;
                    return loadedJalleDor;
                }
            }

            return Current;
        }

        /// <summary>
        /// Fetched through GetDialogPage on every access; InitializeAsync reads CustomLspPath from
        /// it.
        /// </summary>
        public JalleDorOptionsPage Options => (JalleDorOptionsPage)GetDialogPage(typeof(JalleDorOptionsPage));

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // DTE, the command service and the BeforeQueryStatus handler below all run on the main
            // thread, so the switch comes first.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            Current = this;

#pragma warning disable VSTHRD103 // _ = is intentionally used to launch long-running, non-blocking background services during package startup
            var dte = await GetServiceAsync(typeof(EnvDTE.DTE)) as EnvDTE.DTE;

            // Configure background services
            string rootPath = !string.IsNullOrWhiteSpace(dte?.Solution?.FullName) ? Path.GetDirectoryName(dte.Solution.FullName) : null;
            JalleDorRpcService.Instance.Configure(rootPath, Options.CustomLspPath);

            // Both services receive the possibly null DTE and are kept in fields so Dispose can
            // release them.
            _buildSync = new JalleDorBuildSyncService(this, dte);
            _hotReloadMonitor = new JalleDorHotReloadMonitor(this, dte);

            // If the service is not an OleMenuCommandService, none of the four commands is
            // registered.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // The handler starts ShowPreviewToolWindowAsync and discards the task, so the
                // click returns at once.
                var openPreviewCmd = new MenuCommand(
                    (e, x) => _ = ShowPreviewToolWindowAsync(),
                    new CommandID(CommandSetGuid, OpenPreviewWindowCommandId));
                commandService.AddCommand(openPreviewCmd);

                var openPreviewEditorCmd = new OleMenuCommand(
                    (e, x) => _ = ShowPreviewToolWindowAsync(),
                    new CommandID(CommandSetGuid, OpenPreviewFromEditorCommandId));

                // Shows and enables this command only when the active document ends in ".jalledor",
                // compared case-insensitively. If DTE could not be obtained, the command always
                // stays hidden.
                openPreviewEditorCmd.BeforeQueryStatus += (sender, e) =>
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    if (sender is OleMenuCommand cmd)
                    {
                        var activePath = dte?.ActiveDocument?.FullName;
                        bool isJalledor = !string.IsNullOrEmpty(activePath) && activePath.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase);
                        cmd.Visible = isJalledor;
                        cmd.Enabled = isJalledor;
                    }
                };
                commandService.AddCommand(openPreviewEditorCmd);

                // The two hot-reload commands delegate to the monitor created above, which must
                // exist before the commands can be invoked.
                var applyHotReloadCmd = new MenuCommand(
                    (e, x) => _hotReloadMonitor.ApplyActiveDocumentAsync(),
                    new CommandID(CommandSetGuid, ApplyHotReloadCommandId));
                commandService.AddCommand(applyHotReloadCmd);

                var copyEnvCmd = new MenuCommand(
                    (e, x) => _hotReloadMonitor.CopyDebugEnvVarsToClipboardAsync(),
                    new CommandID(CommandSetGuid, CopyHotReloadEnvCommandId));
                commandService.AddCommand(copyEnvCmd);
            }
#pragma warning restore VSTHRD103
        }

        /// <summary>
        /// Finds or creates tool window instance 0, shows its frame, and then loads the active
        /// document into the preview only when its path ends in ".jalledor"; otherwise no document
        /// is loaded.
        /// </summary>
        public async Task ShowPreviewToolWindowAsync()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            var window = await ShowToolWindowAsync(typeof(JalleDorPreviewToolWindow), 0, true, DisposalToken);
            if (window?.Frame is IVsWindowFrame frame)
            {
                ErrorHandler.ThrowOnFailure(frame.Show());
            }
            if (window is JalleDorPreviewToolWindow previewWin)
            {
                // DTE is fetched again here instead of reusing the one from InitializeAsync.
                var dte = await GetServiceAsync(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                string activePath = dte?.ActiveDocument?.FullName;
                if (!string.IsNullOrEmpty(activePath) && activePath.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase))
                {
                    previewWin.LoadDocument(activePath);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only clears Current if it still points to this instance, so an instance
                // published later is left in place.
                if (Current == this)
                {
                    Current = null;
                }
                _buildSync?.Dispose();
                _hotReloadMonitor?.Dispose();
                // The shared RPC service singleton ends with the package.
                JalleDorRpcService.Instance.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
