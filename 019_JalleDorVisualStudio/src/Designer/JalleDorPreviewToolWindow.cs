/*
 * Hosts a JalleDorDesignSurface as the content of a dockable tool window and connects its events
 * to the shell. The constructor creates the surface, shows its pin button, subscribes to its
 * selection, navigation and build events, and registers it with JalleDorBuildSyncService. Dispose
 * reverses each of those steps before disposing the surface. Each event handler queues its work on
 * the JoinableTaskFactory and switches to the main thread before touching shell services.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace JalleDor.VisualStudio.Designer
{
    /// <summary>
    /// The dockable Live Preview window (one shared instance, see
    /// JalleDorPackage.ShowPreviewToolWindowAsync). It hosts its own design surface, which can be
    /// pinned and takes part in build sync and live updates like the editor's preview margin.
    /// </summary>
    [Guid("b4e3c2a1-6f58-4d7a-9c0e-2a7f1d3e5b64")]
    public sealed class JalleDorPreviewToolWindow : ToolWindowPane
    {
        /// <summary>
        /// The pane owns the surface and disposes it in Dispose.
        /// </summary>
        private readonly JalleDorDesignSurface _surface;
        /// <summary>
        /// The selection container is created on the first selection and reused after that.
        /// </summary>
        private SelectionContainer _selectionContainer;

        public JalleDorPreviewToolWindow() : base(null)
        {
            Caption = "JalleDor Live Preview";
            _surface = new JalleDorDesignSurface();
            _surface.ShowPinButton(true);
            _surface.SelectionChanged += OnSelectionChanged;
            _surface.NavigateToSourceRequested += OnNavigateToSource;
            _surface.BuildProjectRequested += OnBuildProjectRequested;
            // Registration lets build sync reach this surface. Dispose unregisters it, so the two
            // calls must stay paired.
            JalleDorBuildSyncService.Register(_surface);
            Content = _surface;
        }

        /// <summary>
        /// Shows the file, starting from the unsaved text of its open editor when there is one.
        /// </summary>
        public void LoadDocument(string filePath)
        {
            // The returned task is discarded, so the caller does not wait for loading, and any
            // failure is not observed here.
            _ = _surface.OpenDocumentAsync(filePath, null, JalleDorBuildSyncService.TryGetOpenBufferText(filePath));
        }

        private void OnSelectionChanged(JalleDorSelectionObject selection)
        {
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The frame's own selection tracker feeds the Properties window.
                if (GetService(typeof(STrackSelection)) is ITrackSelection track)
                {
                    // Setting SelectableObjects to the same array offers the Properties window
                    // only the selected object. If the frame has no selection tracker, the
                    // selection is dropped.
                    _selectionContainer ??= new SelectionContainer();
                    _selectionContainer.SelectedObjects = new object[] { selection };
                    _selectionContainer.SelectableObjects = _selectionContainer.SelectedObjects;
                    track.OnSelectChange(_selectionContainer);
                }
            });
        }

        private void OnNavigateToSource(string sourcePath)
        {
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                try
                {
                    // A relative path is looked for upward from the previewed file's folder.
                    var full = sourcePath;
                    // Example: for "styles/a.css" previewed from a file in dir/x, the loop tries
                    // dir/x/styles/a.css and then dir/styles/a.css, climbing until
                    // GetDirectoryName returns null. If nothing matches, full stays relative, and
                    // a null CurrentFilePath skips the search.
                    if (!Path.IsPathRooted(full))
                    {
                        for (var dir = Path.GetDirectoryName(_surface.CurrentFilePath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                        {
                            if (File.Exists(Path.Combine(dir, sourcePath)))
                            {
                                full = Path.Combine(dir, sourcePath);
                                break;
                            }
                        }
                    }

                    // Nothing opens if the package cannot be loaded or the resolved file does not
                    // exist. Any exception ends the attempt silently.
                    var pkg = await JalleDorPackage.EnsureLoadedAsync();
                    if (pkg != null && File.Exists(full))
                        VsShellUtilities.OpenDocument(pkg, full, VSConstants.LOGVIEWID_Primary, out _, out _, out _);
                }
                catch
                {
                    // ignore navigation errors
                }
            });
        }

        private void OnBuildProjectRequested()
        {
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The DTE object is passed as found, so TriggerBuild receives null when the
                // service is unavailable.
                JalleDorBuildSyncService.TriggerBuild(Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE);
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing before disposing means late events from the surface no longer
                // reach this pane.
                _surface.SelectionChanged -= OnSelectionChanged;
                _surface.NavigateToSourceRequested -= OnNavigateToSource;
                _surface.BuildProjectRequested -= OnBuildProjectRequested;
                JalleDorBuildSyncService.Unregister(_surface);
                _surface.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
