/*
 * Adds a resizable live-preview pane to the right of each jalledor document editor. The provider
 * looks up the file path and shares one preview controller per text view through the view's
 * property bag, so this margin and the top mode bar work on the same state. The margin feeds
 * buffer text to the design surface and the build-sync service, turns caret moves into highlight
 * requests, pushes surface selections to the selection-tracking service, and opens source files
 * the surface asks for. Dispose detaches every handler the constructor wires and unregisters the
 * surface and buffer.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Task = System.Threading.Tasks.Task;
using Debug = System.Diagnostics.Debug;

namespace JalleDor.VisualStudio.Designer
{
 [Export(typeof(IWpfTextViewMarginProvider))]
 [Name(JalleDorRightPreviewMargin.MarginName)]
 [Order(After = PredefinedMarginNames.RightControl)]
 [MarginContainer(PredefinedMarginNames.Right)]
 [ContentType("jalledor")]
 [TextViewRole(PredefinedTextViewRoles.Document)]
 internal sealed class JalleDorRightPreviewMarginProvider : IWpfTextViewMarginProvider
 {
 [Import] internal ITextDocumentFactoryService? TextDocumentFactoryService { get; set; }
 [Import(AllowDefault = true)] internal SVsServiceProvider? ServiceProvider { get; set; }

 public IWpfTextViewMargin? CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
 {
 string? filePath = null;
 if (TextDocumentFactoryService != null &&
 TextDocumentFactoryService.TryGetTextDocument(wpfTextViewHost.TextView.TextDataModel.DocumentBuffer, out var document))
 {
 filePath = document.FilePath;
 }
 // A buffer with no text document, or a blank path, gets no preview margin.
 if (string.IsNullOrWhiteSpace(filePath)) return null;

 var startWithPreview = JalleDorEditorPreviewController.GetInitialPreviewVisible();
 // Whichever margin provider runs first creates the controller; the other reuses that instance and
 // its factory is not called.
 var controller = wpfTextViewHost.TextView.Properties.GetOrCreateSingletonProperty(
 JalleDorEditorPreviewController.PropertyKey,
 () => new JalleDorEditorPreviewController(startWithPreview));
 return new JalleDorRightPreviewMargin(wpfTextViewHost, filePath!, controller, ServiceProvider);
 }

 }

 internal sealed class JalleDorRightPreviewMargin : Grid, IWpfTextViewMargin
 {
 public const string MarginName = "JalleDorRightPreviewMargin";
 /// <summary>
 /// Captures the first opening tag on a line and everything up to the next angle bracket as raw
 /// attributes; e.g. &lt;div id="a" class="b"&gt; gives tag div and attrs id="a" class="b".
 /// </summary>
 private static readonly Regex OpenTagRegex = new Regex(@"<(?<tag>[A-Za-z_][A-Za-z0-9_.-]*)(?<attrs>[^<>]*)", RegexOptions.Compiled);
 /// <summary>
 /// Only double-quoted, non-empty id and class values are recognized.
 /// </summary>
 private static readonly Regex IdAttrRegex = new Regex(@"\bid\s*=\s*""(?<v>[^""]+)""", RegexOptions.Compiled);
 private static readonly Regex ClassAttrRegex = new Regex(@"\bclass\s*=\s*""(?<v>[^""]+)""", RegexOptions.Compiled);

 private readonly IWpfTextViewHost _host;
 private readonly ITextBuffer _buffer;
 private readonly string _filePath;
 private readonly JalleDorEditorPreviewController _controller;
 private readonly IServiceProvider _serviceProvider;
 private readonly JalleDorDesignSurface _surface;
 private readonly Thumb _resizeThumb;
 private SelectionContainer? _selectionContainer;
 /// <summary>
 /// Starting at MinValue lets the first caret move pass the 90 ms throttle.
 /// </summary>
 private DateTime _lastCaretSyncUtc = DateTime.MinValue;
 /// <summary>
 /// Keeps the Loaded handler from opening the document again after any earlier open.
 /// </summary>
 private bool _openedOnce;
 private bool _disposed;
 /// <summary>
 /// Remembered width, kept while collapsed so showing the pane again restores it.
 /// </summary>
 private double _paneWidth = 520;

 public JalleDorRightPreviewMargin(IWpfTextViewHost host, string filePath, JalleDorEditorPreviewController controller, IServiceProvider serviceProvider)
 {
 _host = host;
 _buffer = host.TextView.TextDataModel.DocumentBuffer;
 _filePath = filePath;
 _controller = controller;
 _serviceProvider = serviceProvider;

 // Column 0 holds the 6-pixel resize thumb; the design surface fills column 1.
 ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
 ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

 _resizeThumb = new Thumb
 {
 Width = 6,
 Cursor = Cursors.SizeWE,
 HorizontalAlignment = HorizontalAlignment.Stretch,
 VerticalAlignment = VerticalAlignment.Stretch
 };
 _resizeThumb.SetResourceReference(BackgroundProperty, VsBrushes.ToolWindowBorderKey);
 _resizeThumb.DragDelta += (_, e) =>
 {
 // The thumb is on the pane's left edge, so dragging left widens it; e.g. width 520 and a change
 // of -40 gives 560, then clamped to 260..1400.
 _paneWidth = Math.Max(260, Math.Min(1400, _paneWidth - e.HorizontalChange));
 Width = _paneWidth;
 };

 _surface = new JalleDorDesignSurface();
 _surface.SelectionChanged += OnSelectionChanged;
 _surface.NavigateToSourceRequested += OnNavigateToSource;
 _surface.BuildProjectRequested += OnBuildProjectRequested;
 // Dispose undoes both registrations.
 JalleDorBuildSyncService.Register(_surface);
 JalleDorBuildSyncService.RegisterBuffer(_filePath, _buffer);

 VerticalAlignment = VerticalAlignment.Stretch;
 HorizontalAlignment = HorizontalAlignment.Stretch;
 SetColumn(_resizeThumb, 0);
 SetColumn(_surface, 1);
 Children.Add(_resizeThumb);
 Children.Add(_surface);

 _buffer.Changed += OnTextBufferChanged;
 _host.TextView.Caret.PositionChanged += OnCaretPositionChanged;
 _controller.SplitVisibilityChanged += OnSplitVisibilityChanged;
 // Applied before loading so a code-only view starts collapsed with width 0.
 ApplyVisibility(_controller.IsPreviewVisible);

 // The first load waits until the element is in the visual tree and runs only if the preview
 // starts visible; otherwise it happens on the first switch to visible.
 Loaded += (_, __) =>
 {
 if (_controller.IsPreviewVisible && !_openedOnce)
 {
 _openedOnce = true;
 _surface.OpenDocumentAsync(_filePath, null, _buffer.CurrentSnapshot.GetText());
 }
 };
 }

 private void OnSplitVisibilityChanged(bool visible)
 {
 ApplyVisibility(visible);
 // Every switch to visible reloads from the current buffer text, so edits made while hidden show
 // up.
 if (visible)
 {
 _openedOnce = true;
 _surface.OpenDocumentAsync(_filePath, null, _buffer.CurrentSnapshot.GetText());
 }
 }

 private void ApplyVisibility(bool visible)
 {
 // Preserve last width between toggles (roll-up / down).
 if (visible)
 {
 Visibility = Visibility.Visible;
 Width = _paneWidth;
 }
 else
 {
 Visibility = Visibility.Collapsed;
 Width = 0;
 }
 }

 private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
 {
 // Comparing to false lets live updates run when no package is loaded.
 if (JalleDorPackage.Current?.Options.LiveUpdateWhileTyping == false)
 return;

 var text = e.After.GetText();
 // Rendering is skipped while hidden, but the build-sync service is told about every change.
 if (_controller.IsPreviewVisible)
 _surface.ScheduleLiveUpdate(_filePath, text, 150);
 JalleDorBuildSyncService.NotifyBufferChanged(_filePath, text, _surface);
 }

 private void OnSelectionChanged(JalleDorSelectionObject selection)
 {
 ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
 {
 await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
 // The margin may have been disposed while waiting for the main thread.
 if (_disposed) return;

 // Prefers the provider passed in at construction, then falls back to the global service.
 var trackSelection = (_serviceProvider?.GetService(typeof(STrackSelection)) ?? Package.GetGlobalService(typeof(STrackSelection))) as ITrackSelection;
 if (trackSelection != null)
 {
 _selectionContainer ??= new SelectionContainer();
 _selectionContainer.SelectedObjects = new object[] { selection };
 // The selected object is also the only selectable one, so the selection list holds just this
 // element.
 _selectionContainer.SelectableObjects = _selectionContainer.SelectedObjects;
 trackSelection.OnSelectChange(_selectionContainer);
 }
 });
 }

 private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
 {
 if (!_controller.IsPreviewVisible)
 return;
 if (JalleDorPackage.Current?.Options.SyncSelectionWithCode == false)
 return;

 var now = DateTime.UtcNow;
 // Moves within 90 ms of the last handled one are dropped; e.g. moves at 0, 50 and 100 ms are
 // handled at 0 and 100.
 if ((now - _lastCaretSyncUtc).TotalMilliseconds < 90)
 return;
 _lastCaretSyncUtc = now;

 try
 {
 var point = e.NewPosition.BufferPosition;
 var line = point.GetContainingLine().GetText();
 // Only the caret's line is scanned, and only its first opening tag, whatever the caret column.
 var open = OpenTagRegex.Match(line);
 if (!open.Success)
 return;

 var tag = open.Groups["tag"].Value;
 var attrs = open.Groups["attrs"].Value;
 var idMatch = IdAttrRegex.Match(attrs);
 var classMatch = ClassAttrRegex.Match(attrs);
 var id = idMatch.Success ? idMatch.Groups["v"].Value : null;
 var cls = classMatch.Success ? classMatch.Groups["v"].Value : null;

 _surface.HighlightFromCodeCaret(tag, id, cls);
 }
 catch
 {
 // optional sync only
 }
 }

 private void OnNavigateToSource(string sourcePath)
 {
 // Do NOT reopen the file being edited in this margin.
 ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
 {
 await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
 try
 {
 // Relative paths are searched for upward from the edited file's folder.
 var full = Path.IsPathRooted(sourcePath)
 ? sourcePath
 : ResolveRelative(sourcePath);

 var full2 = JalleDorBuildSyncService.NormalizePath(full);
 var cur = JalleDorBuildSyncService.NormalizePath(_filePath);
 // A case-insensitive match on normalized paths only focuses this code pane rather than opening
 // another window.
 if (!string.IsNullOrEmpty(full2) &&
 string.Equals(full2, cur, StringComparison.OrdinalIgnoreCase))
 {
 // Same document — focus code pane only.
 _host.TextView.VisualElement.Focus();
 return;
 }

 // Paths that still don't resolve to an existing file are dropped without a message.
 if (File.Exists(full))
 {
 var pkg = await JalleDorPackage.EnsureLoadedAsync();
 if (pkg != null)
 VsShellUtilities.OpenDocument(pkg, full, VSConstants.LOGVIEWID_Primary, out _, out _, out _);
 }
 }
 catch
 {
 // ignore navigation errors
 }
 });
 }

 private string ResolveRelative(string rel)
 {
 // Try walking up from current file dir for typical project layout
 var dir = Path.GetDirectoryName(_filePath);
 // Ends when GetDirectoryName gives null or empty at the root; then the input comes back
 // unchanged.
 while (!string.IsNullOrEmpty(dir))
 {
 var candidate = Path.Combine(dir, rel);
 if (File.Exists(candidate)) return candidate;
 dir = Path.GetDirectoryName(dir);
 }
 return rel;
 }

 private void OnBuildProjectRequested()
 {
 ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
 {
 await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
 // The DTE is fetched on the main thread; a null result goes to TriggerBuild as is.
 var dte = Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
 JalleDorBuildSyncService.TriggerBuild(dte);
 });
 }

 public FrameworkElement VisualElement => this;
 /// <summary>
 /// Reports 0 while collapsed so the editor reserves no space.
 /// </summary>
 public double MarginSize => Visibility == Visibility.Collapsed ? 0 : ActualWidth;
 public bool Enabled => !_disposed;

 /// <summary>
 /// Answers only to its own name, ignoring case, and null otherwise.
 /// </summary>
 public ITextViewMargin GetTextViewMargin(string marginName) =>
 string.Equals(marginName, MarginName, StringComparison.OrdinalIgnoreCase) ? this : null;

 public void Dispose()
 {
 // A second call returns at once.
 if (_disposed) return;
 _disposed = true;
 _buffer.Changed -= OnTextBufferChanged;
 _host.TextView.Caret.PositionChanged -= OnCaretPositionChanged;
 _controller.SplitVisibilityChanged -= OnSplitVisibilityChanged;
 _surface.SelectionChanged -= OnSelectionChanged;
 _surface.NavigateToSourceRequested -= OnNavigateToSource;
 _surface.BuildProjectRequested -= OnBuildProjectRequested;
 JalleDorBuildSyncService.UnregisterBuffer(_filePath, _buffer);
 JalleDorBuildSyncService.Unregister(_surface);
 _surface.Dispose();
 }
 }
}
