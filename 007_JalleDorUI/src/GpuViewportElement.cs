/*
 * Backs a GPU viewport element. It binds one active GpuSurface: the external one when supplied,
 * otherwise one created from the root's interop feature, which it owns and disposes. Attaching to
 * a UIRoot registers the element, hooks context loss, binds a surface and listens for layout
 * completion. The first layout fires the ready callback and later ones fire resize callbacks.
 * Detaching undoes all of this. Presents, render requests and context loss may arrive on any
 * thread and are marshaled to the root's dispatcher. TickRender delivers per-frame callbacks while
 * they are due.
 */
using System;
using System.Threading;
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Graphics.Interop;
using JalleDor.Threading;

namespace JalleDor.UI
{
    /// <summary>
    /// Element behind <see cref="GpuViewport" />.
    /// </summary>
    public sealed class GpuViewportElement : ReplacedElement
    {
        /// <summary>
        /// Paint state shared with the outer element. The element swaps Surface and resets the
        /// LastPainted fields and PaintedDrawOp; MarkSurfacePresentedOnUiThread reads them to
        /// decide whether a new frame can be shown without repainting.
        /// </summary>
        private sealed class GpuViewportContent : ReplacedContent
        {
            public GpuViewportElement Owner;
            public GpuSurface Surface;
            public Size Size;
            /// <summary>Identity of the surface a frame was last painted with.</summary>
            public GpuSurface LastPaintedSurface;
            /// <summary>Pixel size of the frame last painted with.</summary>
            public PixelSize LastPaintedSize;
            /// <summary>Whether the last paint emitted a GpuSurface draw op.</summary>
            public bool PaintedDrawOp;

            /// <summary>
            /// Layout uses the size given to SetNaturalSize, not the surface's pixel size.
            /// </summary>
            public override Size NaturalSize => Size;

            public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, float scale)
            {
                GpuSurface surface = Surface;
                // A null from AcquireLatestFrame means no frame exists yet, so this paint emits
                // nothing.
                if (surface == null || surface.IsDisposed || surface.AcquireLatestFrame() == null)
                {
                    PaintedDrawOp = false;
                    // Nothing valid was painted at all, so the surface-switch etc.
                    // conditions must not treat an older frame as the current one.
                    LastPaintedSurface = null;
                    LastPaintedSize = default;
                    return;
                }
                // The negated comparisons also reject NaN sizes. An empty box keeps the
                // LastPainted fields, so only the cleared PaintedDrawOp forces the next present to
                // repaint.
                if (!(contentBox.Width > 0f) || !(contentBox.Height > 0f))
                {
                    PaintedDrawOp = false;
                    return;
                }

                // A zero, negative, NaN or infinite scale falls back to 1, which keeps the
                // division below finite.
                float sanitizedScale = scale > 0f && !float.IsInfinity(scale) && !float.IsNaN(scale) ? scale : 1f;
                PixelSize pixelSize = surface.Size;
                // The pixel size is converted to CSS units for object-fit: 1920×1080 pixels at
                // scale 2 gives 960×540. An empty pixel size falls back to the natural size.
                Size surfaceSize = pixelSize.IsEmpty ? Size : new Size(pixelSize.Width / sanitizedScale, pixelSize.Height / sanitizedScale);
                Rect destination = ObjectFitting.Place(style.ObjectFit, style.ObjectPosition, surfaceSize, null, contentBox);
                if (!(destination.Width > 0f) || !(destination.Height > 0f))
                {
                    PaintedDrawOp = false;
                    return;
                }

                destination = ObjectFitting.SnapToDevice(destination, sanitizedScale);
                // The clip is pushed only when the snapped destination overflows the content box,
                // and it is popped in the finally block below.
                bool clipped = BeginContentClip(dc, contentBox, style, Owner, Overflows(destination, contentBox));

                // The LastPainted fields are recorded only after the draw call returns. If it
                // throws, the earlier values remain and the clip is still restored.
                try
                {
                    dc.DrawGpuSurface(surface, destination, Sampling, 1f);
                    LastPaintedSurface = surface;
                    LastPaintedSize = pixelSize;
                    PaintedDrawOp = true;
                }
                finally
                {
                    if (clipped)
                    {
                        dc.Restore();
                    }
                }
            }

            /// <summary>
            /// Only Linear or Nearest reach this field, because SetSampling maps every other value
            /// to Linear.
            /// </summary>
            public ImageSampling Sampling = ImageSampling.Linear;
        }

        private readonly GpuViewportContent _content = new GpuViewportContent();
        /// <summary>
        /// These three delegates are created once in the constructor, so each post to the
        /// dispatcher reuses them instead of allocating.
        /// </summary>
        private readonly Action _crossThreadPaintAction;
        private readonly Action _crossThreadContextLostAction;
        private readonly Action _crossThreadRequestRenderAction;

        /// <summary>
        /// Accessed through Volatile because surface and interop callbacks read it on producer
        /// threads. UI-thread code uses Root instead.
        /// </summary>
        private UIRoot _attachedRoot;

        private GpuInteropFeature _interop;
        private GpuSurface _externalSurface;
        private GpuSurface _ownedSurface;
        private GpuSurface _activeSurface;
        private bool _continuousRendering;
        private bool _renderRequested;
        private bool _interopReadyNotified;
        private PixelSize _lastPixelSize;
        /// <summary>
        /// Holds 0 or 1. It is flipped with Interlocked.Exchange so that only one cross-thread
        /// present is posted until the UI thread handles it.
        /// </summary>
        private int _crossThreadPaintQueued;

        private Action<GpuViewportReadyEventArgs> _onInteropReady;
        private Action<PixelSize> _onViewportResize;
        private Action<GpuViewportFrameEventArgs> _onRenderTick;
        private Action _onContextLost;

        /// <summary>Initializes a viewport.</summary>
        public GpuViewportElement() : base("gpu-viewport")
        {
            _content.Owner = this;
            _crossThreadPaintAction = ApplyCrossThreadFramePresented;
            _crossThreadContextLostAction = DispatchContextLostOnUiThread;
            _crossThreadRequestRenderAction = ApplyRequestRenderOnUiThread;
        }

        /// <summary>Active surface: the external one when set, otherwise the interop-owned one; null when no surface is in effect.</summary>
        public GpuSurface Surface => _activeSurface;

        /// <summary>Interop feature bound to the root, or null before attachment.</summary>
        public GpuInteropFeature Interop => _interop;

        /// <summary>Sampling used at paint time.</summary>
        public ImageSampling Sampling => _content.Sampling;

        /// <summary>Whether a new display frame is requested every cycle.</summary>
        public bool ContinuousRendering => _continuousRendering;

        /// <summary>Pixel size of the layout slot as of the most recent layout.</summary>
        public PixelSize PixelSize => _lastPixelSize;

        /// <summary>
        /// True while a tick is due. TickRender clears the request half of it.
        /// </summary>
        internal bool NeedsTick => _continuousRendering || _renderRequested;

        /// <summary>
        /// Requests one new display frame; the render-tick callback becomes eligible on the
        /// next display cycle. Usable without <see cref="GpuViewport.ContinuousRendering" />
        /// for engines that only produce when their own state changes.
        /// </summary>
        /// <remarks>
        /// Callable from any thread: the request is marshaled to the page's dispatcher when
        /// called off it.
        /// </remarks>
        public void RequestRender()
        {
            // A request made while the element is detached is dropped.
            UIRoot root = Volatile.Read(ref _attachedRoot);
            if (root == null)
            {
                return;
            }

            IDispatcher dispatcher = root.Dispatcher;
            // A missing dispatcher is treated as being on the UI thread.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ApplyRequestRenderOnUiThread();
                return;
            }

            dispatcher.Post(_crossThreadRequestRenderAction);
        }

        private void ApplyRequestRenderOnUiThread()
        {
            // Attachment is rechecked here because the element may have been detached between the
            // post and this run.
            UIRoot root = Root;
            if (root == null)
            {
                return;
            }

            _renderRequested = true;
            MarkDirty(ElementDirtyFlags.Paint);
            root.RequestFrame();
        }

        internal void SetNaturalSize(float width, float height)
        {
            // Clean maps non-positive, NaN and infinite values to 0 and caps the rest at
            // 10,000,000, so (-5, 300) becomes (0, 300).
            Size size = new Size(Clean(width), Clean(height));
            if (_content.Size.Equals(size))
            {
                return;
            }
            _content.Size = size;
            // An equal size returns early above, so a dirty flag is raised only on a real change.
            PropertyChanged("size", ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
        }

        internal void SetSampling(ImageSampling sampling)
        {
            if (sampling != ImageSampling.Nearest)
            {
                sampling = ImageSampling.Linear;
            }
            if (_content.Sampling == sampling)
            {
                return;
            }
            _content.Sampling = sampling;
            // Clearing PaintedDrawOp sends the next present through a full repaint, so the new
            // sampling takes effect.
            _content.PaintedDrawOp = false;
            PropertyChanged("sampling", ElementDirtyFlags.Paint);
        }

        internal void SetContinuousRendering(bool continuous)
        {
            if (_continuousRendering == continuous)
            {
                return;
            }
            _continuousRendering = continuous;
            // Turning continuous rendering off needs no call, because ticks simply stop being due.
            if (continuous)
            {
                Root?.RequestFrame();
            }
        }

        internal void SetExternalSurface(GpuSurface surface)
        {
            if (ReferenceEquals(_externalSurface, surface))
            {
                return;
            }
            _externalSurface = surface;
            // While detached, only the field is stored; OnRootChanged binds it on attach.
            if (Root != null)
            {
                // Rebinding disposes any owned surface before switching to the external one.
                // Clearing the external surface creates a fresh owned one.
                RebindActiveSurface();
                PropertyChanged("surface", ElementDirtyFlags.Paint);
            }
        }

        internal void SetInteropReadyCallback(Action<GpuViewportReadyEventArgs> callback)
        {
            if (ReferenceEquals(_onInteropReady, callback))
            {
                return;
            }
            bool wasNull = _onInteropReady == null;
            _onInteropReady = callback;
            // A callback set after the ready notification has already fired is invoked at once,
            // but only when it replaces null, so swapping one callback for another does not replay
            // it.
            if (wasNull && callback != null && _interopReadyNotified && Root != null && _activeSurface != null)
            {
                callback(new GpuViewportReadyEventArgs(this, _activeSurface, _interop, _lastPixelSize));
            }
        }

        internal void SetViewportResizeCallback(Action<PixelSize> callback)
        {
            // The resize, tick and context-lost callbacks are simply stored and read when their
            // event fires.
            _onViewportResize = callback;
        }

        internal void SetRenderTickCallback(Action<GpuViewportFrameEventArgs> callback)
        {
            _onRenderTick = callback;
        }

        internal void SetContextLostCallback(Action callback)
        {
            _onContextLost = callback;
        }

        internal override void OnRootChanged(UIRoot oldRoot, UIRoot newRoot)
        {
            if (oldRoot != null)
            {
                // Detaching comes before attaching, so a move between roots unhooks everything
                // from the old root first.
                DetachFromRoot(oldRoot);
            }
            if (newRoot != null)
            {
                // Per-root state is reset, so the new root gets its own ready notification after
                // its first layout.
                Volatile.Write(ref _attachedRoot, newRoot);
                _interopReadyNotified = false;
                _lastPixelSize = default;
                _renderRequested = false;
                Volatile.Write(ref _crossThreadPaintQueued, 0);
                newRoot.RegisterGpuViewport(this);
                AttachInterop(newRoot.GpuInterop);
                // This must follow AttachInterop: with no external surface, the owned surface is
                // created from the interop just stored.
                RebindActiveSurface();
                newRoot.LayoutCompleted += OnRootLayoutCompleted;
                if (_continuousRendering)
                {
                    newRoot.RequestFrame();
                }
            }
        }

        internal override void ReleaseContent()
        {
            // When attached, DetachFromRoot does the full teardown; otherwise only the interop and
            // the surface are released.
            UIRoot root = Volatile.Read(ref _attachedRoot);
            if (root != null)
            {
                DetachFromRoot(root);
            }
            else
            {
                DetachInterop();
                DetachActiveSurface();
            }
        }

        private void DetachFromRoot(UIRoot root)
        {
            // Cleared first so that callbacks arriving on other threads during teardown see a
            // detached element and return.
            Volatile.Write(ref _attachedRoot, null);
            root.LayoutCompleted -= OnRootLayoutCompleted;
            root.UnregisterGpuViewport(this);
            DetachInterop();
            DetachActiveSurface();
            _interopReadyNotified = false;
            _lastPixelSize = default;
            _renderRequested = false;
            Volatile.Write(ref _crossThreadPaintQueued, 0);
        }

        private void AttachInterop(GpuInteropFeature interop)
        {
            // Any previous feature is unhooked first, so ContextLost is never subscribed twice.
            DetachInterop();
            _interop = interop;
            if (interop != null)
            {
                interop.ContextLost += OnInteropContextLost;
            }
        }

        private void DetachInterop()
        {
            GpuInteropFeature interop = _interop;
            if (interop == null)
            {
                return;
            }
            _interop = null;
            interop.ContextLost -= OnInteropContextLost;
        }

        private void RebindActiveSurface()
        {
            DetachActiveSurface();
            GpuSurface surface = _externalSurface;
            if (surface == null)
            {
                // Without interop a plain GpuSurface is created. Either way the element owns it
                // and disposes it on detach.
                _ownedSurface = _interop?.CreateSurface() ?? new GpuSurface();
                surface = _ownedSurface;
            }
            _activeSurface = surface;
            _content.Surface = surface;
            surface.FramePresented += OnSurfaceFramePresented;
        }

        private void DetachActiveSurface()
        {
            GpuSurface surface = _activeSurface;
            _activeSurface = null;
            _content.Surface = null;
            // No surface in effect: whatever the last paint recorded refers to nothing.
            _content.PaintedDrawOp = false;
            _content.LastPaintedSurface = null;
            _content.LastPaintedSize = default;
            if (surface != null)
            {
                surface.FramePresented -= OnSurfaceFramePresented;
            }
            // An external surface is only unsubscribed above; only the owned surface is disposed
            // here.
            GpuSurface owned = _ownedSurface;
            _ownedSurface = null;
            owned?.Dispose();
        }

        /// <summary>
        /// Surface callback, on the producing thread. On the UI thread the present is handled
        /// directly; from another thread it is coalesced into one post to the page's dispatcher.
        /// </summary>
        private void OnSurfaceFramePresented()
        {
            UIRoot root = Volatile.Read(ref _attachedRoot);
            if (root == null)
            {
                return;
            }

            IDispatcher dispatcher = root.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                // On the UI thread, a present from a root the element has since left is ignored.
                if (!ReferenceEquals(Root, root))
                {
                    return;
                }
                MarkSurfacePresentedOnUiThread(root);
                return;
            }
            // Producer is off the page thread: never dirty (or paint) from here; coalesce
            // to one post whose handler re-forces on the UI thread.
            if (Interlocked.Exchange(ref _crossThreadPaintQueued, 1) == 0)
            {
                // Only the caller that flipped the flag from 0 to 1 posts. Further presents before
                // the UI thread runs are absorbed into that one post.
                dispatcher.Post(_crossThreadPaintAction);
            }
        }

        /// <summary>
        /// UI-thread handling of a coalesced cross-thread frame.
        /// </summary>
        private void ApplyCrossThreadFramePresented()
        {
            // The flag is cleared before the work, so a frame presented during this handler queues
            // a new post instead of being lost.
            Interlocked.Exchange(ref _crossThreadPaintQueued, 0);
            UIRoot root = Root;
            if (root == null)
            {
                return;
            }
            MarkSurfacePresentedOnUiThread(root);
        }

        /// <summary>Decides, on the UI thread, between a present-only update and a repaint.</summary>
        private void MarkSurfacePresentedOnUiThread(UIRoot root)
        {
            GpuSurface activeSurface = _activeSurface;
            // A present-only update is used only when a host exists and the last paint actually
            // drew this same live surface at its current pixel size. The recorded draw op can then
            // show the new frame without a repaint.
            if (root.Host != null
                && _content.PaintedDrawOp
                && ReferenceEquals(_content.LastPaintedSurface, activeSurface)
                && activeSurface != null
                && !activeSurface.IsDisposed
                && activeSurface.AcquireLatestFrame() != null
                // A pixel-size change means the last paint no longer matches the surface.
                && activeSurface.Size == _content.LastPaintedSize)
            {
                root.MarkGpuSurfacePresentDirty(this);
                root.RequestFrame();
                return;
            }

            // Otherwise repaint the element.
            _content.PaintedDrawOp = false;
            // With PaintedDrawOp cleared, later presents keep taking this repaint path until Paint
            // succeeds again.
            MarkDirty(ElementDirtyFlags.Paint);
            root.RequestFrame();
        }

        private void OnInteropContextLost()
        {
            // Context loss follows the same marshaling as RequestRender: handle it directly on the
            // UI thread, otherwise post it.
            UIRoot root = Volatile.Read(ref _attachedRoot);
            if (root == null)
            {
                return;
            }
            IDispatcher dispatcher = root.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                DispatchContextLostOnUiThread();
                return;
            }
            dispatcher.Post(_crossThreadContextLostAction);
        }

        private void DispatchContextLostOnUiThread()
        {
            UIRoot root = Root;
            if (root == null)
            {
                return;
            }
            MarkDirty(ElementDirtyFlags.Paint);
            root.RequestFrame();
            // The context-lost callback runs after the repaint has been scheduled.
            _onContextLost?.Invoke();
        }

        private void OnRootLayoutCompleted(UIRoot root)
        {
            if (!ReferenceEquals(Root, root))
            {
                return;
            }
            // This runs after every layout of the root. The first run after attach fires the ready
            // callback; later runs report only size changes.
            PixelSize pixelSize = ComputeCurrentPixelSize(out _);
            if (!_interopReadyNotified)
            {
                _interopReadyNotified = true;
                _lastPixelSize = pixelSize;
                GpuSurface surface = _activeSurface;
                if (surface != null)
                {
                    // With no surface bound, the ready flag is still set, so no later layout fires
                    // this callback again.
                    _onInteropReady?.Invoke(new GpuViewportReadyEventArgs(this, surface, _interop, pixelSize));
                }
                return;
            }
            if (pixelSize != _lastPixelSize)
            {
                _lastPixelSize = pixelSize;
                _onViewportResize?.Invoke(pixelSize);
            }
        }

        /// <summary>Delivers one display frame to <see cref="GpuViewport.OnRenderTick" /> while continuous rendering or a coalesced <see cref="RequestRender" /> is in effect.</summary>
        internal void TickRender(TimeSpan timestamp)
        {
            // A request is consumed even when the callback cannot run, so a tick missed while the
            // callback is unset or the surface is disposed is not retried.
            bool due = _continuousRendering || _renderRequested;
            _renderRequested = false;
            if (!due)
            {
                return;
            }
            UIRoot root = Root;
            GpuSurface surface = _activeSurface;
            Action<GpuViewportFrameEventArgs> callback = _onRenderTick;
            if (root == null || surface == null || surface.IsDisposed || callback == null)
            {
                return;
            }
            PixelSize pixelSize = ComputeCurrentPixelSize(out double scale);
            callback(new GpuViewportFrameEventArgs(surface, pixelSize, scale, timestamp));
        }

        internal PixelSize ComputeCurrentPixelSize(out double scale)
        {
            UIRoot root = Root;
            UIHost host = root?.Host;
            // Without a host, fall back to the pipeline's scale, or 1 when there is none.
            double candidate = host?.Window.RenderScale
                ?? (root?.Pipeline is RenderPipeline pipeline ? pipeline.Scale : 1d);
            // The host window's scale wins; a root without a host falls back to its pipeline's
            // scale.
            scale = candidate;
            // Zero, negative, NaN and infinite scales fall back to 1.
            if (!(scale > 0d) || double.IsNaN(scale) || double.IsInfinity(scale))
            {
                scale = 1d;
            }
            RenderBox box = Render;
            // Before layout, or without a valid box, the result is 0×0, while scale is still
            // reported.
            if (box == null || !box.HasBox || !box.Geometry.Valid)
            {
                return default;
            }
            double cssWidth = box.Geometry.ContentWidth;
            double cssHeight = box.Geometry.ContentHeight;
            if (!(cssWidth > 0d) || !(cssHeight > 0d) || double.IsNaN(cssWidth) || double.IsNaN(cssHeight) || double.IsInfinity(cssWidth) || double.IsInfinity(cssHeight))
            {
                return default;
            }
            // Example: a CSS width of 101 at scale 1.5 gives 151.5, which rounds away from zero to
            // 152 pixels.
            int widthPixels = Math.Max(0, (int)Math.Round(cssWidth * scale, MidpointRounding.AwayFromZero));
            int heightPixels = Math.Max(0, (int)Math.Round(cssHeight * scale, MidpointRounding.AwayFromZero));
            return new PixelSize(widthPixels, heightPixels);
        }

        private static float Clean(float value)
        {
            if (!(value > 0f) || float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }
            return Math.Min(value, 10000000f);
        }

        internal override ReplacedContent GetContent(RenderPipeline pipeline)
        {
            // The same content instance is returned for every pipeline, so its paint state is
            // shared across them.
            return _content;
        }
    }
}
