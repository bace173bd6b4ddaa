using System;
using JalleDor.Graphics;
using JalleDor.Platform;

namespace JalleDor.UI
{
    /// <summary>
    /// An inline element that hosts a single platform native view inside a UI tree, embedded
    /// at its layout slot.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The node carries the native view <see cref="Handle" />, an optional <see cref="Snapshot" />,
    /// the natural size and the lifecycle callbacks, and passes each changed value to its
    /// <see cref="NativeViewHostElement" /> during diffing.
    /// </para>
    /// </remarks>
    public sealed class NativeViewHost : ElementNode
    {
        /// <summary>Constructs an empty host.</summary>
        public NativeViewHost()
        {
        }

        /// <summary>
        /// Initializes a host with the native view handle.
        /// </summary>
        public NativeViewHost(NativeViewHandle handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// The platform-native view handle. The abstraction does not validate the contents.
        /// </summary>
        public NativeViewHandle Handle { get; set; }

        /// <summary>CSS pixel natural width; omitted leaves it zero.</summary>
        public float? Width { get; set; }

        /// <summary>CSS pixel natural height; omitted leaves it zero.</summary>
        public float? Height { get; set; }

        /// <summary>
        /// An image intended as the fallback rendering of the native view.
        /// </summary>
        public Bitmap Snapshot { get; set; }

        /// <summary>
        /// When <c>true</c>, the platform native view is suppressed without releasing the handle.
        /// </summary>
        public bool SuppressNativeView { get; set; }

        /// <summary>
        /// Invoked when the element's host changes.
        /// </summary>
        public Action<NativeViewHostElement, UIHost> OnHostChanged { get; set; }

        /// <summary>
        /// Invoked when overlay occlusion of this native-host element changes.
        /// </summary>
        public Action<NativeViewHostElement, bool> OnOverlayOcclusionChanged { get; set; }

        /// <inheritdoc />
        protected internal override Element CreateElement()
        {
            return new NativeViewHostElement();
        }

        /// <inheritdoc />
        protected internal override void Diff(ElementNode oldNode, Element element)
        {
            base.Diff(oldNode, element);
            // On the first diff oldNode is null, so every setter runs once. Both casts assume the
            // same node type.
            NativeViewHost previous = (NativeViewHost)oldNode;
            NativeViewHostElement target = (NativeViewHostElement)element;
            // Null and zero both become 0f, and the element receives the cleaned pair.
            if (previous == null || previous.Width != Width || previous.Height != Height)
            {
                target.SetNaturalSize(Width ?? 0f, Height ?? 0f);
            }
            // Callbacks are compared by reference. A lambda created anew on each render is pushed
            // again.
            if (previous == null || !ReferenceEquals(previous.OnHostChanged, OnHostChanged))
            {
                target.SetHostChangedCallback(OnHostChanged);
            }
            if (previous == null || !ReferenceEquals(previous.OnOverlayOcclusionChanged, OnOverlayOcclusionChanged))
            {
                target.SetOverlayOcclusionCallback(OnOverlayOcclusionChanged);
            }
            // Handle is compared with its != operator, while the snapshot and callbacks use
            // reference identity.
            if (previous == null || previous.Handle != Handle)
            {
                target.SetHandle(Handle);
            }
            // A different Bitmap with the same pixels counts as a change. Changing pixels inside
            // the same Bitmap is not seen here.
            if (previous == null || !ReferenceEquals(previous.Snapshot, Snapshot))
            {
                target.SetSnapshot(Snapshot);
            }
            if (previous == null || previous.SuppressNativeView != SuppressNativeView)
            {
                target.SetSuppressNativeView(SuppressNativeView);
            }
        }
    }
}
