/*
 * Hosts a preview of one document that a separate preview process renders, showing each returned
 * PNG frame, drawing hover and selection boxes, and forwarding mouse, wheel and keyboard input
 * back to that process. OpenDocumentAsync, ReloadAsync and ScheduleLiveUpdate ask the shared RPC
 * service for a frame, and every reply, including those from queued input commands, goes through
 * ApplyReply on the UI thread. ApplyReply updates the image, artboard size, zoom, status, variant
 * list and live props panel from that reply. Input and property edits go through one FIFO queue
 * drained by a single background pump, so the preview sees them in the order they were raised.
 * Click-to-select and caret highlights call the RPC service directly and skip that queue. Nothing
 * is queued until a first frame has arrived, and Dispose stops the pump and closes the remote
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalleDor.VisualStudio.Lsp;
using Microsoft;
using Newtonsoft.Json.Linq;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using UserControl = System.Windows.Controls.UserControl;

namespace JalleDor.VisualStudio.Designer
{
    /// <summary>
    /// Live WYSIWYG design surface. Shows the preview bitmap rendered by the preview
    /// process, draws inspection adorners and forwards pointer and keyboard input.
    /// </summary>
    public partial class JalleDorDesignSurface : UserControl, IDisposable
    {
        /// <summary>
        /// Artboard size in CSS px until the first frame replaces it with the size of the decoded
        /// PNG.
        /// </summary>
        private const double ArtboardDefaultWidth = 640;
        private const double ArtboardDefaultHeight = 420;

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens; this id goes with every RPC call from
        /// this surface.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Parallel to VariantCombo.Items: the id at index i belongs to the combo entry at index i,
        /// so a selected index maps straight to a variant id.
        /// </summary>
        private readonly List<string> _variantIds = new List<string>();
        /// <summary>
        /// Latest property values from the preview, replaced in place on each frame that carries
        /// props and handed to selection listeners.
        /// </summary>
        private readonly List<JalleDorLivePropItem> _liveProps = new List<JalleDorLivePropItem>();
        // Persistent input controls for the live props panel. They are kept across
        // steady-state frames and matched per property name so focus and caret
        // survive typing.
        private readonly List<PropControlEntry> _propControls = new List<PropControlEntry>();
        /// <summary>
        /// Current artboard size in CSS px; it bounds pointer coordinates, drives fit zoom, and is
        /// changed both by new frames and by the resize thumbs.
        /// </summary>
        private double _artboardWidth = ArtboardDefaultWidth;
        private double _artboardHeight = ArtboardDefaultHeight;
        // Render scale maps CSS px -> PNG actual px. Mouse coordinates
        // sent to the preview MUST be in CSS px so that hit testing matches the
        // visible artboard. The image element stays sized in CSS px and the PNG
        // is rendered SuperSampled to scale for crisp output.
        private double _renderScale = 1;
        /// <summary>
        /// Scale factor applied to ArtboardZoomTransform; it is kept separate from _renderScale,
        /// which only converts PNG pixels to CSS px.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// True until the user picks an explicit zoom or Ctrl+wheels; while true, each new frame
        /// and each viewer resize refits the artboard.
        /// </summary>
        private bool _autoFitZoom = true;
        /// <summary>
        /// Set while controls are written from a frame, so CommitLiveProp ignores the
        /// Checked/Unchecked events those writes raise.
        /// </summary>
        private bool _updatingPropsUi;
        private bool _sessionOpened;     // first frame received -> bridge attached
        /// <summary>
        /// Allows at most one reload at a time in response to "noop" replies; the next frame clears
        /// it.
        /// </summary>
        private bool _reattachReloadInFlight;
        /// <summary>
        /// Owned by the most recent ScheduleLiveUpdate call; replacing it cancels the pending
        /// debounce of the call before.
        /// </summary>
        private CancellationTokenSource _liveEditCts;
        private string _currentFilePath;
        /// <summary>
        /// Variant the preview should render; kept across reloads of the same file and reset when a
        /// different file is opened.
        /// </summary>
        private string _activeVariantId;
        /// <summary>
        /// Last inspect result from hovering in design mode; a click reuses it to select without
        /// another round-trip.
        /// </summary>
        private JalleDorInspectSnapshot _lastHover;
        /// <summary>
        /// Element shown with margin/padding boxes and published to selection listeners; may be
        /// null.
        /// </summary>
        private JalleDorInspectSnapshot _selectedElement;
        /// <summary>
        /// Cycles 0, 1, 2 over checker, light and dark artboard backgrounds.
        /// </summary>
        private int _backdropIndex;
        private bool _isDesignMode;
        /// <summary>
        /// While true, the combo selection handlers return early, so combo changes made by code do
        /// not send commands or reopen the document.
        /// </summary>
        private bool _suppressEvents;
        private bool _disposed;
        // Ordered input delivery to the preview sibling process.
        //
        // A single pump task drains an in-memory queue FIFO, awaiting one round-trip
        // at a time, so pointer / key / text commands arrive in the order they were
        // raised.
        private readonly object _cmdQueueLock = new object();
        /// <summary>
        /// Each entry carries whether it may be replaced by a newer pointer move while it is still
        /// the last item waiting.
        /// </summary>
        private readonly Queue<(JObject Cmd, bool Coalesceable)> _cmdQueue = new Queue<(JObject, bool)>();
        /// <summary>
        /// Guarded by _cmdQueueLock; true while a pump task is draining the queue, so at most one
        /// pump runs at once.
        /// </summary>
        private bool _cmdPumpRunning;

        /// <summary>
        /// Key handlers use the Preview (tunnelling) key events so keys are seen before child
        /// controls of the surface can consume them.
        /// </summary>
        public JalleDorDesignSurface()
        {
            // InitializeComponent can set initial combo selections from XAML, which would fire the
            // selection handlers; suppressing them avoids sending env or reopen commands before
            // any document exists.
            _suppressEvents = true;
            InitializeComponent();
            _suppressEvents = false;

            PreviewKeyDown += OnSurfaceKeyDown;
            PreviewKeyUp += OnSurfaceKeyUp;
            TextInput += OnSurfaceTextInput;

            // When the RPC channel is reattached, reload the file once so the next RPC
            // uses the reconnected channel.
            JalleDorRpcService.Instance.RpcChannelReattached += OnRpcChannelReattached;
        }

        /// <summary>
        /// Reloads only when a preview has already been shown and a file is known; before the first
        /// frame there is no live session to reconnect.
        /// </summary>
        private void OnRpcChannelReattached()
        {
            if (_disposed || !_sessionOpened || string.IsNullOrWhiteSpace(_currentFilePath))
                return;

            // The reload is started and not awaited; its result arrives through ApplyReply like
            // any other open.
            _ = ReloadAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Session-unique identifier that addresses this designer's preview session,
        /// keeping multiple open designers isolated.
        /// </summary>
        public string SessionId => _sessionId;

        public string CurrentFilePath => _currentFilePath;
        /// <summary>
        /// Reports the pin toggle state to the host; the toggle is only visible after
        /// ShowPinButton(true).
        /// </summary>
        public bool IsPinned => PinToggle.IsChecked == true;

        /// <summary>
        /// Raised with an element's source path when the user selects an element in design mode.
        /// </summary>
        public event Action<string> NavigateToSourceRequested;
        public event Action<JalleDorSelectionObject> SelectionChanged;

        /// <summary>
        /// Fires when the user clicks "Build Project" in the error banner. The host
        /// wires this to trigger a build.
        /// </summary>
        public event Action BuildProjectRequested;

        /// <summary>
        /// Collapsed rather than hidden, so the toolbar does not reserve space for the pin toggle
        /// when it is off.
        /// </summary>
        public void ShowPinButton(bool visible)
        {
            PinToggle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens or refreshes the preview of filePath; textOverride, when given, is sent instead of
        /// what is on disk, and safe mode follows the "disable project code" checkbox.
        /// </summary>
        public async Task OpenDocumentAsync(string filePath, string variantId = null, string textOverride = null)
        {
            if (_disposed || string.IsNullOrWhiteSpace(filePath)) return;

            // Paths are compared case-insensitively, so reopening the same file with different
            // casing keeps the variant and selection.
            var newFile = !string.Equals(_currentFilePath, filePath, StringComparison.OrdinalIgnoreCase);
            _currentFilePath = filePath;
            // A different file clears hover and selection and takes variantId as given (possibly
            // null); the same file keeps the current variant unless a new one is passed.
            if (newFile)
            {
                _activeVariantId = variantId;
                _lastHover = null;
                _selectedElement = null;
            }
            else if (variantId != null)
            {
                _activeVariantId = variantId;
            }

            var safeMode = false;
            // Runs on the UI thread because it touches controls; the checkbox is read here and
            // then used off the UI thread for the request.
            await Dispatcher.InvokeAsync(
                delegate {
                    if (_disposed)
                        return;
                    SetStatus("Loading preview...");
                    ClearAdorners();
                    safeMode = DisableProjectCodeToggle.IsChecked == true;
                });

            JObject reply;
            try
            {
                // An explicit variantId wins; otherwise the last active variant is requested
                // again.
                reply = await JalleDorRpcService.Instance.OpenPreviewAsync(
                    _sessionId, filePath, variantId ?? _activeVariantId, textOverride, safeMode, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(
                    delegate {
                        if (_disposed)
                            return;
                        SetStatus("Preview failed.");
                        ShowError(ex.Message, false);
                    });
                // The error is shown in the banner and also rethrown, so an awaiting caller still
                // sees the failure.
                throw;
            }

            // Replies are always applied on the UI thread, because ApplyReply updates controls and
            // the bitmap.
            await Dispatcher.InvokeAsync(
                delegate {
                    ApplyReply(reply);
                });
        }

        /// <summary>
        /// Debounced live update from an unsaved editor buffer. Does not touch disk.
        /// </summary>
        public void ScheduleLiveUpdate(string filePath, string unsavedText, int debounceMs = 150)
        {
            // Does nothing until a document has been opened, since there is no session to update
            // yet.
            if (_disposed || string.IsNullOrWhiteSpace(_currentFilePath)) return;

            // Each call cancels the previous pending update, so only the last call in a burst is
            // sent; with 150 ms debounce, calls at 0, 100 and 200 ms send once, at about 350 ms.
            _liveEditCts?.Cancel();
            _liveEditCts?.Dispose();
            var cts = new CancellationTokenSource();
            _liveEditCts = cts;

            // Runs on the thread pool so waiting and the RPC call do not block the editor thread
            // that calls this.
            _ = Task.Run(
                async delegate {
                    try
                    {
                        await Task.Delay(debounceMs, cts.Token).ConfigureAwait(false);
                        // Checked after the delay in case a newer call cancelled this one just as
                        // the delay finished.
                        if (cts.IsCancellationRequested)
                            return;

                        JObject reply = await JalleDorRpcService.Instance.UpdatePreviewAsync(
                            _sessionId, filePath, unsavedText, cts.Token).ConfigureAwait(false);

                        // A reply that arrives after a newer edit has cancelled this one is
                        // dropped, so an older frame cannot replace a newer one.
                        if (!cts.IsCancellationRequested)
                        {
                            await Dispatcher.InvokeAsync(
                                delegate {
                                    ApplyReply(reply);
                                });
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Failures show the error banner without the build button; cancellations
                        // are swallowed above.
                        await Dispatcher.InvokeAsync(
                            delegate {
                                ShowError(ex.Message, false);
                            });
                    }
                });
        }

        /// <summary>
        /// Asks the preview to locate the element matching the caret's tag, id or class and draws
        /// it as the selection; empty fields are left out of the command.
        /// </summary>
        public void HighlightFromCodeCaret(string tag, string elementId, string className)
        {
            if (_disposed || !_isDesignMode || string.IsNullOrWhiteSpace(_currentFilePath))
                return;

            var cmd = new JObject
            {
                ["cmd"] = "highlight",
            };
            if (!string.IsNullOrEmpty(tag))
                cmd["tag"] = tag;
            if (!string.IsNullOrEmpty(elementId))
                cmd["elementId"] = elementId;
            if (!string.IsNullOrEmpty(className))
                cmd["className"] = className;

            // Sent directly over the RPC service, not through the ordered queue, and any failure
            // is ignored.
            _ = Task.Run(
                async delegate {
                    try
                    {
                        JObject reply = await JalleDorRpcService.Instance.SendPreviewCommandAsync(
                            _sessionId, cmd).ConfigureAwait(false);

                        JObject info = reply?["info"] as JObject;
                        if (info != null)
                        {
                            var snap = ParseInspect(info);
                            await Dispatcher.InvokeAsync(
                                delegate {
                                    // A not-found result leaves the current selection untouched;
                                    // this path does not raise NavigateToSourceRequested.
                                    if (snap.Found)
                                    {
                                        _selectedElement = snap;
                                        RenderSelectionAdorner(snap);
                                        RaiseSelectionChanged();
                                    }
                                });
                        }
                    }
                    catch
                    {
                    }
                });
        }

        /// <summary>
        /// Reopens the current file, preferring the variant selected in the combo over the stored
        /// one; unsavedText, if any, is sent as the text override.
        /// </summary>
        public async Task ReloadAsync(string unsavedText = null)
        {
            // The path is captured before any await, so a file opened in the meantime does not
            // change what this call reloads.
            var path = _currentFilePath;
            if (_disposed || string.IsNullOrWhiteSpace(path)) return;

            var variant = _activeVariantId;
            await Dispatcher.InvokeAsync(
                delegate {
                    if (_disposed)
                        return;
                    // The index check keeps a combo selection with no matching id from throwing.
                    if (VariantCombo.SelectedIndex >= 0 && VariantCombo.SelectedIndex < _variantIds.Count)
                        variant = _variantIds[VariantCombo.SelectedIndex];
                });

            await OpenDocumentAsync(path, variant, unsavedText).ConfigureAwait(false);
        }

        /// <summary>
        /// Central handler for every preview reply, run on the UI thread; it dispatches on the
        /// "type" field and ignores types it does not know.
        /// </summary>
        private void ApplyReply(JObject reply)
        {
            if (_disposed || reply == null) return;

            var type = reply["type"]?.ToString() ?? string.Empty;
            // "noop" carries no frame; after a preview has already been shown it triggers one
            // reload, and _reattachReloadInFlight prevents a storm of reloads while several noops
            // arrive.
            if (type == "noop")
            {
                // If the user already had a visible preview, treat noop as
                // "channel is gone" and reload once so the live pipe connects again.
                if (_sessionOpened && !_reattachReloadInFlight && !string.IsNullOrWhiteSpace(_currentFilePath))
                {
                    _reattachReloadInFlight = true;
                    _ = ReloadAsync();
                }
                return;
            }
            // Error replies keep the last good frame on screen and only show the banner;
            // needsBuild adds the build button.
            if (type == "error" || type == "compileError")
            {
                var needsBuild = reply["needsBuild"] is JToken nb && nb.Value<bool>();
                ShowError(reply["error"]?.ToString() ?? "Preview error.", needsBuild);
                return;
            }
            // Results of hover inspect commands sent by the queue pump; they move the hover box
            // only.
            if (type == "inspectResult")
            {
                // Only update the hover overlay when the payload carries an info object.
                JObject info = reply["info"] as JObject;
                if (info != null)
                {
                    var snap = ParseInspect(info);
                    _lastHover = snap;
                    RenderHoverAdorner(snap);
                }
                return;
            }
            // Any other type stops here, so everything below runs only for frames.
            if (type != "frame") return;

            // A frame proves the session is live: queued input may now be sent and a later noop
            // may trigger a reload.
            _sessionOpened = true;
            _reattachReloadInFlight = false;
            // An error field on a frame is shown only when it is a JSON string; a frame without
            // one hides the banner.
            var errMsg = (reply["error"] != null && reply["error"].Type == Newtonsoft.Json.Linq.JTokenType.String)
                ? reply["error"].ToString()
                : null;
            if (!string.IsNullOrEmpty(errMsg))
            {
                ShowError(errMsg);
            }
            else
            {
                HideError();
            }

            // Scale is parsed with the invariant culture and must be positive; otherwise the
            // previous render scale is kept, so the division below never divides by zero.
            if (reply["scale"] is JToken scaleToken &&
                double.TryParse(scaleToken.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) &&
                scale > 0)
            {
                _renderScale = scale;
            }

            var pngBase64 = reply["pngBase64"]?.ToString();
            if (!string.IsNullOrEmpty(pngBase64))
            {
                // Decoded fully into memory before the stream is disposed; OnLoad caching is what
                // makes disposing the stream here valid.
                var bytes = Convert.FromBase64String(pngBase64);
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }

                // Freezing makes the bitmap immutable and usable across threads, and avoids change
                // tracking on an image that never changes.
                bmp.Freeze();
                PreviewImage.Source = bmp;

                // PNG is rendered at `width × renderScale` (SuperSampled). Divide back
                // to CSS px so FrameworkElement size stays in CSS px and mouse hit
                // testing, artboard bounds, and adorners all agree on coordinate
                // space.
                var cssX = bmp.PixelWidth / _renderScale;
                // For a 1280×840 PNG at scale 2, the image, adorner canvas and artboard all become
                // 640×420 CSS px.
                var cssY = bmp.PixelHeight / _renderScale;
                PreviewImage.Width = cssX;
                PreviewImage.Height = cssY;
                AdornerCanvas.Width = cssX;
                AdornerCanvas.Height = cssY;
                _artboardWidth = cssX;
                _artboardHeight = cssY;

                // Refit only when a frame carried an image, since only then can the artboard size
                // have changed.
                if (_autoFitZoom)
                    ApplyFitZoom();
            }

            var cursor = reply["cursor"]?.ToString();
            // Design mode always shows the arrow; interactive mode mirrors the CSS cursor the
            // preview reports.
            PreviewImage.Cursor = _isDesignMode ? Cursors.Arrow : MapWpfCursor(cursor);

            // The status line prefers the size reported by the preview and falls back to the
            // artboard size truncated to whole pixels.
            var w = reply["width"] != null ? reply["width"].Value<int>() : (int)_artboardWidth;
            var h = reply["height"] != null ? reply["height"].Value<int>() : (int)_artboardHeight;
            var frameMs = reply["frameMs"] != null ? reply["frameMs"].Value<long>() : 0;
            SetStatus($"{w}×{h} · {frameMs}ms · {(_isDesignMode ? "Design" : "Interactive")}");

            // An absent or empty variants array leaves the combo as it was.
            var variants = reply["variants"] as JArray;
            if (variants != null && variants.Count > 0)
            {
                // Filling the combo by code would otherwise call VariantCombo_SelectionChanged and
                // reopen the document in a loop.
                _suppressEvents = true;
                try
                {
                    _variantIds.Clear();
                    VariantCombo.Items.Clear();
                    foreach (var v in variants)
                    {
                        var id = v["Id"]?.ToString() ?? string.Empty;
                        var name = v["Name"]?.ToString() ?? id;
                        var vw = v["Width"] != null ? v["Width"].Value<int>() : 640;
                        var vh = v["Height"] != null ? v["Height"].Value<int>() : 420;
                        _variantIds.Add(id);
                        VariantCombo.Items.Add($"{name} ({vw}×{vh})");
                    }

                    var idx = -1;
                    // The active variant is kept if it is still in the new list; otherwise the
                    // first variant becomes active, and an empty list leaves no selection.
                    if (!string.IsNullOrEmpty(_activeVariantId))
                    {
                        idx = _variantIds.FindIndex(id => string.Equals(id, _activeVariantId, StringComparison.Ordinal));
                    }
                    if (idx < 0 && VariantCombo.Items.Count > 0)
                    {
                        idx = 0;
                        _activeVariantId = _variantIds[0];
                    }
                    if (idx >= 0)
                        VariantCombo.SelectedIndex = idx;
                }
                finally
                {
                    _suppressEvents = false;
                }
            }

            // A frame with no props array leaves the panel and selection listeners untouched.
            var props = reply["props"] as JArray;
            if (props != null)
            {
                RebuildPropsPanel(props);
                RaiseSelectionChanged();
            }
        }

        /// <summary>
        /// Syncs the props panel with the incoming list, reusing existing controls when the set of
        /// names and types is unchanged and rebuilding them otherwise.
        /// </summary>
        private void RebuildPropsPanel(JArray propsArr)
        {
            var incoming = new List<JalleDorLivePropItem>(propsArr.Count);
            foreach (var p in propsArr)
            {
                incoming.Add(new JalleDorLivePropItem
                {
                    Name = p["Name"]?.ToString() ?? string.Empty,
                    TypeName = p["TypeName"]?.ToString() ?? "String",
                    CurrentValue = p["CurrentValue"]?.ToString() ?? string.Empty,
                });
            }

            // The shared list is refilled in place, so code holding a reference to it sees the new
            // values.
            _liveProps.Clear();
            _liveProps.AddRange(incoming);

            // Steady-state fast path: same property set (typing) →
            // refresh controls in place without orphaning the keyboard focus owner.
            var sameSchema = incoming.Count == _propControls.Count;
            if (sameSchema)
            {
                for (var i = 0; i < incoming.Count; i++)
                {
                    if (!string.Equals(incoming[i].Name, _propControls[i].Name, StringComparison.Ordinal) ||
                        !string.Equals(incoming[i].TypeName, _propControls[i].TypeName, StringComparison.OrdinalIgnoreCase))
                    {
                        sameSchema = false;
                        break;
                    }
                }
            }

            if (sameSchema)
            {
                _updatingPropsUi = true;
                try
                {
                    for (var i = 0; i < incoming.Count; i++)
                    {
                        var p = incoming[i];
                        var entry = _propControls[i];
                        // Checkbox values are compared case-insensitively against "true"; any
                        // other text shows as unchecked.
                        if (entry.Control is CheckBox cb)
                        {
                            var wantChecked = string.Equals(p.CurrentValue, "true", StringComparison.OrdinalIgnoreCase);
                            // A focused checkbox is not overwritten, but its committed value still
                            // follows the preview so the next toggle is compared against the
                            // preview's state.
                            if (!cb.IsKeyboardFocused && cb.IsChecked != wantChecked)
                            {
                                cb.IsChecked = wantChecked;
                            }
                            // Stored as normalized "true"/"false" so it compares equal to what the
                            // Checked/Unchecked handlers commit.
                            entry.LastCommittedValue = wantChecked ? "true" : "false";
                        }
                        else if (entry.Control is TextBox tb)
                        {
                            // Only overwrite the textbox when the user is not actively
                            // typing — otherwise the refresh would clobber their input.
                            if (!tb.IsKeyboardFocused)
                            {
                                if (!string.Equals(tb.Text, p.CurrentValue, StringComparison.Ordinal))
                                {
                                    tb.Text = p.CurrentValue;
                                }
                                // Inside the focus check on purpose: while the user types, the
                                // committed value stays old, so a later LostFocus or Enter still
                                // sees a change and commits it.
                                entry.LastCommittedValue = p.CurrentValue;
                            }
                        }
                    }
                }
                finally
                {
                    _updatingPropsUi = false;
                }
                return;
            }

            // Schema changed (selection moved): rebuild from scratch.
            _propControls.Clear();
            // Removing the old rows discards their controls, so the handlers attached to them stop
            // firing.
            PropsPanel.Children.Clear();

            _updatingPropsUi = true;
            try
            {
                foreach (var p in incoming)
                {
                    var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                    row.Children.Add(new TextBlock
                    {
                        Text = $"{p.Name} ({p.TypeName})",
                        FontSize = 11,
                        Opacity = 0.8,
                        Margin = new Thickness(0, 0, 0, 2),
                    });

                    // "Boolean" (any case) gets a checkbox; every other type, numbers included, is
                    // edited as free text.
                    if (string.Equals(p.TypeName, "Boolean", StringComparison.OrdinalIgnoreCase))
                    {
                        var isChecked = string.Equals(p.CurrentValue, "true", StringComparison.OrdinalIgnoreCase);
                        var cb = new CheckBox { IsChecked = isChecked };
                        var entry = new PropControlEntry(p.Name, p.TypeName, cb, isChecked ? "true" : "false");
                        // Handlers capture their own entry, so commits go to the right property
                        // whatever the row order is.
                        cb.Checked += (_, _) => CommitLiveProp(entry, "true");
                        cb.Unchecked += (_, _) => CommitLiveProp(entry, "false");
                        _propControls.Add(entry);
                        row.Children.Add(cb);
                    }
                    else
                    {
                        var tb = new TextBox
                        {
                            Text = p.CurrentValue,
                            Padding = new Thickness(4, 2, 4, 2),
                        };
                        var entry = new PropControlEntry(p.Name, p.TypeName, tb, p.CurrentValue);
                        // Text is committed when focus leaves or on Enter, not on each keystroke.
                        tb.LostFocus += (_, _) => CommitLiveProp(entry, tb.Text);
                        // Enter is marked handled so it is not also forwarded to the preview as a
                        // key press.
                        tb.KeyDown += (_, e) =>
                        {
                            if (e.Key == Key.Return)
                            {
                                CommitLiveProp(entry, tb.Text);
                                e.Handled = true;
                            }
                        };
                        _propControls.Add(entry);
                        row.Children.Add(tb);
                    }

                    PropsPanel.Children.Add(row);
                }
            }
            finally
            {
                _updatingPropsUi = false;
            }
        }

        /// <summary>
        /// Single source of truth for inspector commits. Called on TextBox.LostFocus,
        /// Enter, *and* CheckBox.Checked/Unchecked.
        /// </summary>
        private void CommitLiveProp(PropControlEntry entry, string value)
        {
            // Ignores events raised while the panel is being filled from a frame, so the preview's
            // own values are not sent back to it.
            if (_updatingPropsUi) return;
            // Commits only real changes: tabbing out of an unedited box sends nothing, while "10"
            // to "12" sends one setProp.
            if (string.Equals(entry.LastCommittedValue, value, StringComparison.Ordinal)) return;
            entry.LastCommittedValue = value;
            SetLiveProp(entry.Name, value);
        }

        /// <summary>
        /// Persistent input column with its committed-value cache. The same entry
        /// is reused across every preview frame as long as the schema (property
        /// name + type) does not change, because that is what keeps focus and
        /// caret state alive on the WPF side.
        /// </summary>
        private sealed class PropControlEntry
        {
            /// <summary>
            /// Holds one property's control plus the last value known to match the preview, which
            /// CommitLiveProp uses to drop commits that change nothing.
            /// </summary>
            public PropControlEntry(string name, string typeName, FrameworkElement control, string initialValue)
            {
                Name = name;
                TypeName = typeName;
                Control = control;
                LastCommittedValue = initialValue;
            }

            public string Name { get; }
            public string TypeName { get; }
            public FrameworkElement Control { get; }
            public string LastCommittedValue { get; set; }
        }

        /// <summary>
        /// Property edits use the ordered queue and are never coalesced, so each committed value
        /// reaches the preview in order; it is also handed to selection listeners as a setter.
        /// </summary>
        private void SetLiveProp(string name, string value)
        {
            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "setProp",
                ["name"] = name,
                ["value"] = value,
            });
        }

        /// <summary>Queue a pipe command for ordered delivery on the background pump.</summary>
        private void SendCommandOrdered(JObject cmd, bool coalesceable = false)
        {
            // Commands raised before the first frame, or after disposal, are dropped rather than
            // kept for later.
            if (_disposed || !_sessionOpened) return;

            lock (_cmdQueueLock)
            {
                // A new coalesceable move replaces the last queued item only if that item is also
                // a move: [down, move1] + move2 becomes [down, move2], while [move1, down] + move2
                // becomes [move1, down, move2].
                if (coalesceable && _cmdQueue.Count > 0)
                {
                    // Replace the most recent queued move with the latest pointer position
                    // (fewer round-trips while keeping ordering and final position correct).
                    var snapshot = _cmdQueue.ToArray();
                    // Queue<T> cannot change its tail in place, so the queue is copied, the last
                    // slot swapped, and the queue refilled in the same order.
                    var last = snapshot[snapshot.Length - 1];
                    if (last.Coalesceable)
                    {
                        snapshot[snapshot.Length - 1] = (cmd, true);
                        _cmdQueue.Clear();
                        foreach (var item in snapshot)
                            _cmdQueue.Enqueue(item);
                    }
                    else
                    {
                        _cmdQueue.Enqueue((cmd, coalesceable));
                    }
                }
                else
                {
                    _cmdQueue.Enqueue((cmd, coalesceable));
                }

                // Starting the pump inside the same lock where the pump clears this flag ensures a
                // command is never left in the queue with no pump running.
                if (!_cmdPumpRunning)
                {
                    _cmdPumpRunning = true;
                    _ = Task.Run(PumpCommandQueueAsync);
                }
            }
        }

        /// <summary>
        /// Drains the queue one command at a time, waiting for each reply before sending the next,
        /// so the preview handles commands in the order they were queued.
        /// </summary>
        private async Task PumpCommandQueueAsync()
        {
            try
            {
                while (!_disposed)
                {
                    JObject cmd = null;
                    lock (_cmdQueueLock)
                    {
                        // The flag is cleared under the lock while the queue is seen empty, so a
                        // concurrent enqueue either gets picked up here or starts a new pump.
                        if (_cmdQueue.Count == 0)
                        {
                            _cmdPumpRunning = false;
                            return;
                        }

                        cmd = _cmdQueue.Dequeue().Cmd;
                    }

                    if (cmd == null)
                        continue;

                    try
                    {
                        // Each command gets 8 seconds; a timeout cancels only that command and the
                        // loop moves on to the next.
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                        {
                            var reply = await JalleDorRpcService.Instance
                                .SendPreviewCommandAsync(_sessionId, cmd, cts.Token)
                                .ConfigureAwait(false);

                            // Replies, such as inspect results or new frames, are applied on the
                            // UI thread through the same path as every other reply.
                            if (reply != null && !_disposed)
                            {
                                await Dispatcher.InvokeAsync(
                                    () => ApplyReply(reply));
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Transport timeout / preview shutdown. Continue draining so UI
                        // does not wedge forever behind a dead command.
                    }
                    catch
                    {
                        // Swallow; preview may have been closed. Do not surface noise
                        // while the tool window is tearing down.
                    }
                }
            }
            finally
            {
                // Also runs when the loop exits because of disposal, so the flag does not stay set
                // with no pump alive.
                lock (_cmdQueueLock)
                {
                    _cmdPumpRunning = false;
                }
            }
        }

        /// <summary>
        /// Plain ordered send: never merged with other commands.
        /// </summary>
        private void SendCommandFireAndForget(JObject cmd)
        {
            SendCommandOrdered(cmd, coalesceable: false);
        }

        /// <summary>
        /// Ordered send that may replace a still-waiting move, so a fast mouse produces fewer
        /// round-trips while the final position is still delivered.
        /// </summary>
        private void SendCoalescedMove(JObject cmd)
        {
            SendCommandOrdered(cmd, coalesceable: true);
        }

        /// <summary>
        /// Shows the hover box at the element bounds in CSS px, the same space as the adorner
        /// canvas.
        /// </summary>
        private void RenderHoverAdorner(JalleDorInspectSnapshot snap)
        {
            if (!_isDesignMode || !snap.Found)
            {
                HoverRect.Visibility = Visibility.Collapsed;
                return;
            }

            Canvas.SetLeft(HoverRect, snap.X);
            Canvas.SetTop(HoverRect, snap.Y);
            // At least 1 px, so a zero-size element still shows a visible outline.
            HoverRect.Width = Math.Max(1, snap.Width);
            HoverRect.Height = Math.Max(1, snap.Height);
            HoverRect.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Draws margin box, padding box, selection outline and a label for the element; outside
        /// design mode or for a not-found result it clears all adorners instead.
        /// </summary>
        private void RenderSelectionAdorner(JalleDorInspectSnapshot snap)
        {
            if (!_isDesignMode || !snap.Found)
            {
                ClearAdorners();
                return;
            }

            var w = Math.Max(1, snap.Width);
            var h = Math.Max(1, snap.Height);

            // Element bounds, margins and paddings are all in CSS px, the same space
            // as the Canvas. Use them directly.
            var ml = Math.Max(0, snap.MarginLeft);
            var mt = Math.Max(0, snap.MarginTop);
            var mr = Math.Max(0, snap.MarginRight);
            var mb = Math.Max(0, snap.MarginBottom);
            // The margin box extends outward from the element by each margin, with the border
            // thickness drawing the margin bands; negative margins count as 0.
            if (ml > 0 || mt > 0 || mr > 0 || mb > 0)
            {
                Canvas.SetLeft(MarginRect, snap.X - ml);
                Canvas.SetTop(MarginRect, snap.Y - mt);
                MarginRect.Width = w + ml + mr;
                MarginRect.Height = h + mt + mb;
                MarginRect.BorderThickness = new Thickness(ml, mt, mr, mb);
                MarginRect.Visibility = Visibility.Visible;
            }
            else
            {
                MarginRect.Visibility = Visibility.Collapsed;
            }

            var pl = Math.Max(0, snap.PaddingLeft);
            var pt = Math.Max(0, snap.PaddingTop);
            var pr = Math.Max(0, snap.PaddingRight);
            var pb = Math.Max(0, snap.PaddingBottom);
            if (pl > 0 || pt > 0 || pr > 0 || pb > 0)
            {
                // Padding is scaled down when it is wider than the element: w=100, pl=80, pr=40
                // gives k=100/120, so pl≈66.7 and pr≈33.3 and the bands fill the box exactly.
                if (pl + pr > w)
                {
                    var k = w / (pl + pr);
                    pl *= k;
                    pr *= k;
                }
                if (pt + pb > h)
                {
                    var k = h / (pt + pb);
                    pt *= k;
                    pb *= k;
                }

                Canvas.SetLeft(PaddingRect, snap.X);
                Canvas.SetTop(PaddingRect, snap.Y);
                PaddingRect.Width = w;
                PaddingRect.Height = h;
                PaddingRect.BorderThickness = new Thickness(pl, pt, pr, pb);
                PaddingRect.Visibility = Visibility.Visible;
            }
            else
            {
                PaddingRect.Visibility = Visibility.Collapsed;
            }

            Canvas.SetLeft(SelectionRect, snap.X);
            Canvas.SetTop(SelectionRect, snap.Y);
            SelectionRect.Width = w;
            SelectionRect.Height = h;
            SelectionRect.Visibility = Visibility.Visible;

            // Space-separated classes become a CSS-style chain: "a b" gives ".a.b", so the badge
            // reads like "<div#main.a.b> 120×40".
            var classLine = string.IsNullOrWhiteSpace(snap.Classes) ? string.Empty : "." + snap.Classes.Replace(" ", ".");
            var idLine = string.IsNullOrWhiteSpace(snap.Id) ? string.Empty : "#" + snap.Id;
            AdornerBadgeText.Text = $"<{snap.Tag}{idLine}{classLine}> {snap.Width:0}×{snap.Height:0}";
            Canvas.SetLeft(AdornerBadge, Math.Max(0, snap.X));
            // The badge sits 22 px above the element and is clamped to 0, so elements at the top
            // edge keep it on the canvas.
            Canvas.SetTop(AdornerBadge, Math.Max(0, snap.Y - 22));
            AdornerBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides every adorner but keeps _selectedElement, so switching back to design mode can
        /// redraw the selection.
        /// </summary>
        private void ClearAdorners()
        {
            HoverRect.Visibility = Visibility.Collapsed;
            MarginRect.Visibility = Visibility.Collapsed;
            PaddingRect.Visibility = Visibility.Collapsed;
            SelectionRect.Visibility = Visibility.Collapsed;
            AdornerBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Each call builds a new selection object from the current selection (possibly null), the
        /// live props list and the property setter.
        /// </summary>
        private void RaiseSelectionChanged()
        {
            SelectionChanged?.Invoke(new JalleDorSelectionObject(_selectedElement, _liveProps, SetLiveProp));
        }

        /// <summary>
        /// Returns the pointer position relative to PreviewImage, clamped to the artboard, so
        /// positions outside it (for example during a captured drag) become edge positions in CSS
        /// px.
        /// </summary>
        private System.Windows.Point GetLogicalPreviewPoint(MouseEventArgs e)
        {
            var p = e.GetPosition(PreviewImage);
            var x = Math.Max(0, Math.Min(_artboardWidth, p.X));
            var y = Math.Max(0, Math.Min(_artboardHeight, p.Y));
            return new System.Windows.Point(x, y);
        }

        private void PreviewImage_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = GetLogicalPreviewPoint(e);
            // In design mode, moves become inspect requests instead of pointer events, and their
            // results drive the hover box.
            if (_isDesignMode)
            {
                SendCoalescedMove(new JObject
                {
                    ["cmd"] = "inspect",
                    ["x"] = pos.X,
                    ["y"] = pos.Y,
                });
                return;
            }

            // Moves carry button -1 and the mask of held buttons, so a drag reports which buttons
            // are pressed.
            var btn = GetMouseButtonsMask(e);
            SendCoalescedMove(new JObject
            {
                ["cmd"] = "pointer",
                ["kind"] = "move",
                ["x"] = pos.X,
                ["y"] = pos.Y,
                ["button"] = -1,
                ["buttons"] = btn,
            });
        }

        /// <summary>
        /// Design mode selects an element; interactive mode forwards a press to the preview.
        /// </summary>
        private void PreviewImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Preview is a read-only bitmap surface — handle the click here and move
            // keyboard focus to the artboard so key input is forwarded.
            e.Handled = true;
            // Focus moves to the artboard host because the key handlers only forward input while
            // focus is within it.
            ArtboardContentHost.Focus();
            Keyboard.Focus(ArtboardContentHost);

            var pos = GetLogicalPreviewPoint(e);
            if (_isDesignMode)
            {
                // Fast path reuses the last hover result; when there is none, the element is
                // inspected at the click point first.
                var hovered = _lastHover;
                if (hovered != null && hovered.Found)
                    SelectInspectedElement(_lastHover);
                else
                    _ = InspectAndSelectAtAsync(pos.X, pos.Y);
                return;
            }

            // Capturing keeps MouseUp coming to the image when the button is released outside it,
            // so the preview always gets the matching up.
            PreviewImage.CaptureMouse();
            var button = MapMouseButton(e.ChangedButton);
            var buttons = GetMouseButtonsMask(e);

            // A move with no buttons is sent before the press so the preview's pointer is at the
            // click point before it sees the down.
            SendCommandOrdered(new JObject
            {
                ["cmd"] = "pointer",
                ["kind"] = "move",
                ["x"] = pos.X,
                ["y"] = pos.Y,
                ["button"] = -1,
                ["buttons"] = 0,
            });

            SendCommandOrdered(new JObject
            {
                ["cmd"] = "pointer",
                ["kind"] = "down",
                ["x"] = pos.X,
                ["y"] = pos.Y,
                ["button"] = button,
                ["buttons"] = buttons,
            });
        }

        /// <summary>
        /// Capture is released in both modes; design mode sends nothing else because presses there
        /// were never forwarded.
        /// </summary>
        private void PreviewImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (PreviewImage.IsMouseCaptured)
                PreviewImage.ReleaseMouseCapture();

            if (_isDesignMode)
                return;

            e.Handled = true;
            var pos = GetLogicalPreviewPoint(e);
            SendCommandOrdered(new JObject
            {
                ["cmd"] = "pointer",
                ["kind"] = "up",
                ["x"] = pos.X,
                ["y"] = pos.Y,
                ["button"] = MapMouseButton(e.ChangedButton),
                ["buttons"] = GetMouseButtonsMask(e),
            });
        }

        /// <summary>
        /// Publish a selection change + navigate to the element's source tag.
        /// Shared by both the hover-derived fast path (hit on the image) and the
        /// authoritative <see cref="InspectAndSelectAtAsync"/> path (miss).
        /// </summary>
        private void SelectInspectedElement(JalleDorInspectSnapshot snap)
        {
            _selectedElement = snap;
            RenderSelectionAdorner(snap);
            RaiseSelectionChanged();
            if (!string.IsNullOrEmpty(snap.SourcePath))
                NavigateToSourceRequested?.Invoke(snap.SourcePath);
        }

        /// <summary>
        /// Round-trip the preview process for properties-accurate inspect data.
        /// Uses LSP transport directly, not the ordered input queue, so selection
        /// never waits behind a frame-heavy move stream.
        /// </summary>
        private async Task InspectAndSelectAtAsync(double x, double y)
        {
            // Requires a live session; the 8-second timeout and the catch below end the attempt
            // quietly if the preview goes away.
            if (_disposed || !_sessionOpened) return;

            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    var reply = await JalleDorRpcService.Instance.SendPreviewCommandAsync(
                        _sessionId,
                        new JObject { ["cmd"] = "inspect", ["x"] = x, ["y"] = y },
                        cts.Token).ConfigureAwait(false);

                    // Checks are repeated after the await because the surface may have been
                    // disposed, or switched to interactive mode, while waiting.
                    if (_disposed) return;
                    var info = reply?["info"] as JObject;
                    if (info == null) return;

                    // A miss leaves the current selection unchanged.
                    var snap = ParseInspect(info);
                    if (!snap.Found) return;

                    // All UI / adorner / bindable writes must hop onto the UI thread.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_disposed || !_isDesignMode) return;
                        _lastHover = snap;
                        SelectInspectedElement(snap);
                    });
                }
            }
            catch
            {
                // Preview torn down between click and reply — ignore.
            }
        }

        /// <summary>
        /// Design mode only drops the hover state; interactive mode tells the preview the pointer
        /// left, with zero coordinates.
        /// </summary>
        private void PreviewImage_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isDesignMode)
            {
                _lastHover = null;
                HoverRect.Visibility = Visibility.Collapsed;
                return;
            }

            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "pointer",
                ["kind"] = "leave",
                ["x"] = 0,
                ["y"] = 0,
                ["button"] = -1,
                ["buttons"] = 0,
            });
        }

        /// <summary>
        /// Ctrl+wheel is left to the zoom handler and design mode does not scroll the preview.
        /// </summary>
        private void PreviewImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The zoom handler marks Ctrl+wheel handled in the tunnelling phase; this check covers
            // the modifier case regardless.
            if (Keyboard.Modifiers == ModifierKeys.Control || _isDesignMode)
                return;

            e.Handled = true;
            // Unlike clicks, this position is not clamped to the artboard; WPF's Delta is negated,
            // so one notch up (120) sends deltaY -120.
            var pos = e.GetPosition(PreviewImage);
            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "wheel",
                ["x"] = pos.X,
                ["y"] = pos.Y,
                ["deltaY"] = -e.Delta,
                ["deltaX"] = 0,
            });
        }

        /// <summary>
        /// Forwards key presses only in interactive mode and only while the artboard holds focus,
        /// so typing elsewhere in the tool window is unaffected.
        /// </summary>
        private void OnSurfaceKeyDown(object sender, KeyEventArgs e)
        {
            if (_isDesignMode || !ArtboardContentHost.IsKeyboardFocusWithin)
                return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            var meta = (Keyboard.Modifiers & ModifierKeys.Windows) != 0;

            // Letters map to lowercase whatever Shift says; the shift flag travels separately in
            // the command.
            var domKey = MapWpfKeyToDom(key);
            // Marking these handled stops WPF from using them for focus movement or scrolling the
            // viewer.
            if (IsNavigationKey(key))
                e.Handled = true;

            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "key",
                ["kind"] = "down",
                ["key"] = domKey,
                ["shift"] = shift,
                ["ctrl"] = ctrl,
                ["alt"] = alt,
                ["meta"] = meta,
            });

            // TextInput does not fire for navigation / Space; forward those explicitly.
            if (key == Key.Space && !ctrl && !alt && !meta)
            {
                SendCommandFireAndForget(new JObject
                {
                    ["cmd"] = "text",
                    ["text"] = " ",
                });
            }
        }

        private void OnSurfaceKeyUp(object sender, KeyEventArgs e)
        {
            if (_isDesignMode || !ArtboardContentHost.IsKeyboardFocusWithin)
                return;

            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var domKey = MapWpfKeyToDom(key);
            if (IsNavigationKey(key))
                e.Handled = true;

            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "key",
                ["kind"] = "up",
                ["key"] = domKey,
                ["shift"] = (Keyboard.Modifiers & ModifierKeys.Shift) != 0,
                ["ctrl"] = (Keyboard.Modifiers & ModifierKeys.Control) != 0,
                ["alt"] = (Keyboard.Modifiers & ModifierKeys.Alt) != 0,
                ["meta"] = (Keyboard.Modifiers & ModifierKeys.Windows) != 0,
            });
        }

        private void OnSurfaceTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_isDesignMode || !ArtboardContentHost.IsKeyboardFocusWithin || string.IsNullOrEmpty(e.Text))
                return;

            // Single control characters such as "\r" or "\b" are skipped here because they already
            // reach the preview as key events.
            if (e.Text.Length == 1 && char.IsControl(e.Text[0]))
                return;

            e.Handled = true;
            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "text",
                ["text"] = e.Text,
            });
        }

        /// <summary>
        /// The 14 keys whose presses this surface keeps from WPF; Space is among them, which is why
        /// it is sent as text separately.
        /// </summary>
        private static bool IsNavigationKey(Key key)
        {
            return key == Key.Back || key == Key.Tab || key == Key.Return || key == Key.Escape ||
                key == Key.Space || key == Key.PageUp || key == Key.PageDown || key == Key.End ||
                key == Key.Home || key == Key.Left || key == Key.Up || key == Key.Right || key == Key.Down ||
                key == Key.Delete;
        }

        /// <summary>
        /// Converts a WPF key to a DOM-style key string: A gives "a", D5 and NumPad5 both give "5",
        /// Return gives "Enter", and unlisted keys give their enum name, such as "F5".
        /// </summary>
        private static string MapWpfKeyToDom(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
                return ((char)('a' + (key - Key.A))).ToString();
            if (key >= Key.D0 && key <= Key.D9)
                return ((char)('0' + (key - Key.D0))).ToString();
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return ((char)('0' + (key - Key.NumPad0))).ToString();

            switch (key)
            {
                case Key.Return:
                    return "Enter";
                case Key.Back:
                    return "Backspace";
                case Key.Left:
                    return "ArrowLeft";
                case Key.Right:
                    return "ArrowRight";
                case Key.Up:
                    return "ArrowUp";
                case Key.Down:
                    return "ArrowDown";
                case Key.Escape:
                    return "Escape";
                case Key.Tab:
                    return "Tab";
                case Key.Delete:
                    return "Delete";
                case Key.Home:
                    return "Home";
                case Key.End:
                    return "End";
                case Key.PageUp:
                    return "PageUp";
                case Key.PageDown:
                    return "PageDown";
                case Key.Space:
                    return " ";
                default:
                    return key.ToString();
            }
        }

        private void ArtboardScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_autoFitZoom)
                ApplyFitZoom();
        }

        /// <summary>
        /// Fits the artboard inside the scroll viewer, never zooming above 100%.
        /// </summary>
        private void ApplyFitZoom()
        {
            // A viewer 40 px or smaller is taken as not laid out yet and leaves the zoom
            // unchanged.
            if (ArtboardScroll.ActualWidth <= 40 || ArtboardScroll.ActualHeight <= 40)
                return;

            // 36 px is reserved around the artboard; a 500×400 viewer with a 640×420 artboard
            // gives min(464/640, 364/420) ≈ 0.725.
            var availW = Math.Max(100, ArtboardScroll.ActualWidth - 36);
            var availH = Math.Max(100, ArtboardScroll.ActualHeight - 36);
            var fit = Math.Min(availW / Math.Max(1, _artboardWidth), availH / Math.Max(1, _artboardHeight));
            // Fit is capped at 1.0, so a small artboard in a large viewer stays at 100% instead of
            // being enlarged; the lower bound is 0.15.
            fit = Math.Min(1.0, fit);
            SetZoom(Math.Max(0.15, Math.Min(2.0, fit)));
        }

        /// <summary>
        /// Ctrl+wheel zooms by a factor of 1.15 per notch between 15% and 400%, and stops auto fit.
        /// </summary>
        private void ArtboardScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
                return;

            e.Handled = true;
            _autoFitZoom = false;
            // Only the sign of Delta is used, so one step from 100% gives 115% up or about 87%
            // down.
            var step = e.Delta > 0 ? 1.15 : (1 / 1.15);
            SetZoom(Math.Max(0.15, Math.Min(4.0, _zoom * step)));
        }

        /// <summary>
        /// Sets zoom without clamping; callers clamp where needed.
        /// </summary>
        private void SetZoom(double zoom)
        {
            _zoom = zoom;
            ArtboardZoomTransform.ScaleX = _zoom;
            ArtboardZoomTransform.ScaleY = _zoom;
            // Near whole-number zoom (within 0.01 of 1×, 2× and so on) pixels are copied without
            // smoothing; other zooms use high-quality filtering.
            RenderOptions.SetBitmapScalingMode(
                PreviewImage,
                Math.Abs(_zoom - Math.Round(_zoom)) < 0.01 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        }

        /// <summary>
        /// "Fit All" turns auto fit back on; an entry like "150%" sets 1.5 and turns it off; text
        /// that does not parse is ignored.
        /// </summary>
        private void ZoomCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || !(ZoomCombo.SelectedItem is ComboBoxItem item))
                return;

            // An item with no content is treated as "Fit All".
            var text = item.Content?.ToString() ?? "Fit All";
            if (text == "Fit All")
            {
                _autoFitZoom = true;
                ApplyFitZoom();
                return;
            }

            if (double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
            {
                _autoFitZoom = false;
                SetZoom(pct / 100.0);
            }
        }

        /// <summary>
        /// Each click moves to the next backdrop, so the first click from the initial state shows
        /// Light.
        /// </summary>
        private void BackdropButton_Click(object sender, RoutedEventArgs e)
        {
            _backdropIndex = (_backdropIndex + 1) % 3;
            switch (_backdropIndex)
            {
                case 0:
                    ArtboardBorder.Background = (Brush)FindResource("CheckerboardBrush");
                    BackdropButton.Content = "Checker";
                    break;
                case 1:
                    ArtboardBorder.Background = Brushes.White;
                    BackdropButton.Content = "Light";
                    break;
                case 2:
                    ArtboardBorder.Background = new SolidColorBrush(Color.FromRgb(0x12, 0x14, 0x18));
                    BackdropButton.Content = "Dark Bg";
                    break;
            }
        }

        /// <summary>
        /// The three resize thumbs share ApplyArtboardDragResize, each passing only the axes it
        /// moves.
        /// </summary>
        private void ResizeRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ApplyArtboardDragResize(e.HorizontalChange, 0);
        }

        private void ResizeBottomThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ApplyArtboardDragResize(0, e.VerticalChange);
        }

        private void ResizeCornerThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            ApplyArtboardDragResize(e.HorizontalChange, e.VerticalChange);
        }

        /// <summary>
        /// Resizes the artboard locally while dragging, clamped to 160–2560 by 120–1600 CSS px; the
        /// preview is only told when the drag ends.
        /// </summary>
        private void ApplyArtboardDragResize(double dx, double dy)
        {
            _artboardWidth = Math.Max(160, Math.Min(2560, _artboardWidth + dx));
            _artboardHeight = Math.Max(120, Math.Min(1600, _artboardHeight + dy));
            PreviewImage.Width = _artboardWidth;
            PreviewImage.Height = _artboardHeight;
            AdornerCanvas.Width = _artboardWidth;
            AdornerCanvas.Height = _artboardHeight;
            ResizeHintText.Text = $"{(int)_artboardWidth} × {(int)_artboardHeight}";
            ResizeHintBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sends the final size truncated to whole pixels; the frame that follows sets the artboard
        /// from its PNG.
        /// </summary>
        private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ResizeHintBadge.Visibility = Visibility.Collapsed;
            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "env",
                ["width"] = (int)_artboardWidth,
                ["height"] = (int)_artboardHeight,
            });
        }

        /// <summary>
        /// Redraws the kept selection, since switching to interactive mode only hid it.
        /// </summary>
        private void DesignModeToggle_Click(object sender, RoutedEventArgs e)
        {
            _isDesignMode = true;
            DesignModeToggle.IsChecked = true;
            InteractiveModeToggle.IsChecked = false;
            PreviewImage.Cursor = Cursors.Arrow;

            if (_selectedElement != null && _selectedElement.Found)
                RenderSelectionAdorner(_selectedElement);
        }

        /// <summary>
        /// Clears adorners but keeps the selected element for when design mode comes back.
        /// </summary>
        private void InteractiveModeToggle_Click(object sender, RoutedEventArgs e)
        {
            _isDesignMode = false;
            DesignModeToggle.IsChecked = false;
            InteractiveModeToggle.IsChecked = true;
            ClearAdorners();
        }

        /// <summary>
        /// Only user changes reach here; filling by code is suppressed, so a variant pick reopens
        /// the current file once.
        /// </summary>
        private void VariantCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || string.IsNullOrWhiteSpace(_currentFilePath))
                return;

            var idx = VariantCombo.SelectedIndex;
            if (idx >= 0 && idx < _variantIds.Count)
            {
                _activeVariantId = _variantIds[idx];
                _ = OpenDocumentAsync(_currentFilePath, _activeVariantId);
            }
        }

        /// <summary>
        /// Entries of the form "800x600" send an env resize; content that does not split into two
        /// integers sends nothing.
        /// </summary>
        private void SizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || !(SizeCombo.SelectedItem is ComboBoxItem item))
                return;

            var parts = (item.Content?.ToString() ?? "640x420").Split('x');
            if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h))
            {
                SendCommandFireAndForget(new JObject
                {
                    ["cmd"] = "env",
                    ["width"] = w,
                    ["height"] = h,
                });
            }
        }

        /// <summary>
        /// Entries like "2x" send a device scale of 2 to the preview; frames then report that scale
        /// back for CSS px conversion.
        /// </summary>
        private void ScaleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents || !(ScaleCombo.SelectedItem is ComboBoxItem item))
                return;

            var raw = (item.Content?.ToString() ?? "1x").TrimEnd('x');
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale))
            {
                SendCommandFireAndForget(new JObject
                {
                    ["cmd"] = "env",
                    ["scale"] = scale,
                });
            }
        }

        /// <summary>
        /// All three environment flags are sent together on every toggle, so the preview always
        /// receives the full set.
        /// </summary>
        private void EnvToggle_Click(object sender, RoutedEventArgs e)
        {
            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "env",
                ["dark"] = DarkToggle.IsChecked == true,
                ["highContrast"] = HighContrastToggle.IsChecked == true,
                ["rtl"] = RtlToggle.IsChecked == true,
            });
        }

        private void StepAnimButton_Click(object sender, RoutedEventArgs e)
        {
            // Advance animations by one 16ms frame.
            SendCommandFireAndForget(new JObject
            {
                ["cmd"] = "stepAnimation",
                ["deltaMs"] = 16,
            });
        }

        /// <summary>
        /// The props column is 220 px wide when shown and collapses to zero width when hidden.
        /// </summary>
        private void PropsToggle_Click(object sender, RoutedEventArgs e)
        {
            PropsColumn.Width = PropsToggle.IsChecked == true
                ? new GridLength(220)
                : new GridLength(0);
        }

        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            _ = ReloadAsync();
        }

        /// <summary>
        /// Reloading is enough here because OpenDocumentAsync reads this checkbox for safe mode.
        /// </summary>
        private void DisableProjectCodeToggle_Click(object sender, RoutedEventArgs e)
        {
            _ = ReloadAsync();
        }

        private void BuildProjectButton_Click(object sender, RoutedEventArgs e)
        {
            BuildProjectRequested?.Invoke();
        }

        /// <summary>
        /// Callers that do not pass needsBuild hide the build button.
        /// </summary>
        private void ShowError(string msg, bool needsBuild = false)
        {
            ErrorText.Text = msg;
            BuildProjectButton.Visibility = needsBuild ? Visibility.Visible : Visibility.Collapsed;
            ErrorBanner.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBanner.Visibility = Visibility.Collapsed;
        }

        private void SetStatus(string text)
        {
            StatusText.Text = text;
        }

        /// <summary>
        /// Turns an inspect info object into a snapshot; missing fields become 0 or empty, and a
        /// missing Found reads as not found.
        /// </summary>
        private static JalleDorInspectSnapshot ParseInspect(JObject info)
        {
            return new JalleDorInspectSnapshot
            {
                Found = info["Found"] != null && info["Found"].Value<bool>(),
                Tag = info["Tag"]?.ToString() ?? string.Empty,
                Id = info["Id"]?.ToString() ?? string.Empty,
                Classes = info["Classes"]?.ToString() ?? string.Empty,
                ComponentName = info["ComponentName"]?.ToString() ?? string.Empty,
                SourcePath = info["SourcePath"]?.ToString() ?? string.Empty,
                X = info["X"] != null ? info["X"].Value<double>() : 0,
                Y = info["Y"] != null ? info["Y"].Value<double>() : 0,
                Width = info["Width"] != null ? info["Width"].Value<double>() : 0,
                Height = info["Height"] != null ? info["Height"].Value<double>() : 0,
                Display = info["Display"]?.ToString() ?? string.Empty,
                Background = info["Background"]?.ToString() ?? string.Empty,
                MarginTop = info["MarginTop"] != null ? info["MarginTop"].Value<double>() : 0,
                MarginRight = info["MarginRight"] != null ? info["MarginRight"].Value<double>() : 0,
                MarginBottom = info["MarginBottom"] != null ? info["MarginBottom"].Value<double>() : 0,
                MarginLeft = info["MarginLeft"] != null ? info["MarginLeft"].Value<double>() : 0,
                PaddingTop = info["PaddingTop"] != null ? info["PaddingTop"].Value<double>() : 0,
                PaddingRight = info["PaddingRight"] != null ? info["PaddingRight"].Value<double>() : 0,
                PaddingBottom = info["PaddingBottom"] != null ? info["PaddingBottom"].Value<double>() : 0,
                PaddingLeft = info["PaddingLeft"] != null ? info["PaddingLeft"].Value<double>() : 0,
                TextPreview = info["TextPreview"]?.ToString() ?? string.Empty,
            };
        }

        /// <summary>
        /// Left, middle and right give 0, 1 and 2 as in DOM MouseEvent.button; other buttons give
        /// -1.
        /// </summary>
        private static int MapMouseButton(MouseButton btn)
        {
            switch (btn)
            {
                case MouseButton.Left:
                    return 0;
                case MouseButton.Middle:
                    return 1;
                case MouseButton.Right:
                    return 2;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Bit mask of held buttons: left 1, right 2, middle 4, so left plus right gives 3.
        /// </summary>
        private static int GetMouseButtonsMask(MouseEventArgs e)
        {
            var mask = 0;
            if (e.LeftButton == MouseButtonState.Pressed) mask |= 1;
            if (e.RightButton == MouseButtonState.Pressed) mask |= 2;
            if (e.MiddleButton == MouseButtonState.Pressed) mask |= 4;
            return mask;
        }

        /// <summary>
        /// Maps the preview's CSS cursor name to a WPF cursor; unknown names and null fall back to
        /// the arrow.
        /// </summary>
        private static Cursor MapWpfCursor(string cssCursor)
        {
            switch (cssCursor)
            {
                case "pointer":
                    return Cursors.Hand;
                case "text":
                    return Cursors.IBeam;
                case "ew-resize":
                    return Cursors.SizeWE;
                case "ns-resize":
                    return Cursors.SizeNS;
                case "nwse-resize":
                    return Cursors.SizeNWSE;
                case "nesw-resize":
                    return Cursors.SizeNESW;
                case "move":
                    return Cursors.SizeAll;
                case "not-allowed":
                    return Cursors.No;
                case "wait":
                    return Cursors.Wait;
                case "crosshair":
                    return Cursors.Cross;
                default:
                    return Cursors.Arrow;
            }
        }

        /// <summary>
        /// Second and later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Unsubscribing from the singleton service stops it from calling back into this
            // surface after disposal.
            JalleDorRpcService.Instance.RpcChannelReattached -= OnRpcChannelReattached;
            PreviewKeyDown -= OnSurfaceKeyDown;
            PreviewKeyUp -= OnSurfaceKeyUp;
            TextInput -= OnSurfaceTextInput;

            // Cancels any pending debounced live update; a running queue pump sees _disposed and
            // exits.
            _liveEditCts?.Cancel();
            _liveEditCts?.Dispose();

            // Close the remote preview session without waiting for it.
            _ = JalleDorRpcService.Instance.ClosePreviewSessionAsync(_sessionId, CancellationToken.None);
        }
    }
}
