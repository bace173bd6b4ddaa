using System;
using JalleDor.Graphics;
using JalleDor.Graphics.Interop;

namespace JalleDor.UI
{
    /// <summary>
    /// An inline element that embeds a <see cref="GpuSurface" /> in the UI page and draws the
    /// surface's latest frame at paint time.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When no surface is supplied the element uses a surface created by the page's interop
    /// feature, or a plain <see cref="GpuSurface" /> when none is available.
    /// <see cref="GpuViewportElement.Surface" /> reports <c>null</c> when no surface is in
    /// effect. An interop-owned surface is disposed when the supplied surface changes or the
    /// element is released.
    /// </para>
    /// <para>
    /// Lifecycle callbacks (<see cref="OnInteropReady" />, <see cref="OnViewportResize" />,
    /// <see cref="OnRenderTick" />, <see cref="OnContextLost" />) are delivered on the page's UI
    /// thread from <see cref="GpuViewportElement" />. A presented frame only marks the surface
    /// for re-presentation when the last paint already drew it at the same size; otherwise the
    /// element is repainted.
    /// </para>
    /// </remarks>
    public sealed class GpuViewport : ElementNode
    {
        /// <summary>
        /// Sampling used when a frame's pixel size differs from the laid-out content size;
        /// defaults to <see cref="ImageSampling.Linear" />.
        /// </summary>
        public ImageSampling Sampling { get; set; } = ImageSampling.Linear;

        /// <summary>
        /// Sets the surface presented by this element. When <c>null</c> (the default) the
        /// element uses the page's interop-owned surface; setting the same reference twice has
        /// no visible effect (prop-diff suppresses the change).
        /// </summary>
        public GpuSurface Surface { get; set; }

        /// <summary>CSS-pixel natural content width; omitted leaves it zero.</summary>
        public float? Width { get; set; }

        /// <summary>CSS-pixel natural content height; omitted leaves it zero.</summary>
        public float? Height { get; set; }

        /// <summary>When <c>true</c>, the element requests a new UI frame every display cycle while attached.</summary>
        public bool ContinuousRendering { get; set; }

        /// <summary>Invoked once after the first layout following attachment to a page.</summary>
        public Action<GpuViewportReadyEventArgs> OnInteropReady { get; set; }

        /// <summary>Invoked when the viewport pixel size changes.</summary>
        public Action<PixelSize> OnViewportResize { get; set; }

        /// <summary>Invoked when the viewport should produce a frame.</summary>
        public Action<GpuViewportFrameEventArgs> OnRenderTick { get; set; }

        /// <summary>Invoked when the page's interop context is lost.</summary>
        public Action OnContextLost { get; set; }

        /// <inheritdoc />
        protected internal override Element CreateElement()
        {
            return new GpuViewportElement();
        }

        /// <inheritdoc />
        protected internal override void Diff(ElementNode oldNode, Element element)
        {
            base.Diff(oldNode, element);

            // On the first diff oldNode is null, so every setter below runs once to seed a fresh
            // element. After that, only changed values are pushed. Both casts assume the old node
            // and the element came from this node type.
            GpuViewport previous = (GpuViewport)oldNode;
            GpuViewportElement target = (GpuViewportElement)element;
            // Null and zero both become 0f here. Going from null to 0 still calls SetNaturalSize,
            // which ignores a size equal to the current one.
            if (previous == null || previous.Width != Width || previous.Height != Height)
            {
                target.SetNaturalSize(Width ?? 0f, Height ?? 0f);
            }
            if (previous == null || previous.Sampling != Sampling)
            {
                target.SetSampling(Sampling);
            }
            // Callbacks are compared by reference. A lambda created anew on each render counts as
            // a change and is pushed again, even if its body is the same.
            if (previous == null || !ReferenceEquals(previous.OnInteropReady, OnInteropReady))
            {
                // Swapping one non-null ready handler for another never re-fires it. Only a
                // null-to-non-null change after readiness delivers the event late.
                target.SetInteropReadyCallback(OnInteropReady);
            }
            if (previous == null || !ReferenceEquals(previous.OnViewportResize, OnViewportResize))
            {
                target.SetViewportResizeCallback(OnViewportResize);
            }
            if (previous == null || !ReferenceEquals(previous.OnRenderTick, OnRenderTick))
            {
                target.SetRenderTickCallback(OnRenderTick);
            }
            if (previous == null || !ReferenceEquals(previous.OnContextLost, OnContextLost))
            {
                target.SetContextLostCallback(OnContextLost);
            }
            // The surface is compared by reference. The element also ignores a repeated reference,
            // so an equal but distinct surface still rebinds.
            if (previous == null || !ReferenceEquals(previous.Surface, Surface))
            {
                target.SetExternalSurface(Surface);
            }
            // Only turning this on requests a frame right away. Turning it off takes effect at the
            // next TickRender.
            if (previous == null || previous.ContinuousRendering != ContinuousRendering)
            {
                target.SetContinuousRendering(ContinuousRendering);
            }
        }
    }
}
