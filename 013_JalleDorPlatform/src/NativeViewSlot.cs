using System;

namespace JalleDor.Platform
{
    /// Geometry of a native view within the window surface, in logical pixels.
    public readonly struct NativeViewLayout : IEquatable<NativeViewLayout>
    {
        /// <summary>
        /// Values are stored exactly as given. Nothing checks that ClipRect lies inside Bounds or
        /// that RenderScale is positive.
        /// </summary>
        public NativeViewLayout(
            Rect bounds,
            Rect clipRect,
            NativeViewCornerRadius clipRadius,
            int zOrder,
            bool isVisible,
            double renderScale)
        {
            Bounds = bounds;
            ClipRect = clipRect;
            ClipRadius = clipRadius;
            ZOrder = zOrder;
            IsVisible = isVisible;
            RenderScale = renderScale;
        }

        public Rect Bounds { get; }
        public Rect ClipRect { get; }
        public NativeViewCornerRadius ClipRadius { get; }
        public int ZOrder { get; }
        public bool IsVisible { get; }
        public double RenderScale { get; }

        /// <summary>
        /// Every field takes part in the comparison. RenderScale uses double.Equals, so two NaN
        /// scales compare equal here, although they would not under ==.
        /// </summary>
        public bool Equals(NativeViewLayout other) =>
              Bounds.Equals(other.Bounds)
           && ClipRect.Equals(other.ClipRect)
           && ClipRadius.Equals(other.ClipRadius)
           && ZOrder == other.ZOrder
           && IsVisible == other.IsVisible
           && RenderScale.Equals(other.RenderScale);

        public override bool Equals(object? obj) =>
            obj is NativeViewLayout l && Equals(l);

        public override int GetHashCode()
        {
            unchecked
            {
                // Runs unchecked so the multiply-and-xor wraps on overflow instead of throwing. It
                // must fold the same six fields that Equals compares.
                int hash = Bounds.GetHashCode();
                hash = (hash * 397) ^ ClipRect.GetHashCode();
                hash = (hash * 397) ^ ClipRadius.GetHashCode();
                hash = (hash * 397) ^ ZOrder;
                hash = (hash * 397) ^ (IsVisible ? 1 : 0);
                hash = (hash * 397) ^ RenderScale.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(NativeViewLayout left, NativeViewLayout right) => left.Equals(right);
        public static bool operator !=(NativeViewLayout left, NativeViewLayout right) => !left.Equals(right);
    }

    /// Backend-owned view slot created by <see cref="NativeViewHostManager.Attach"/>.
    public abstract class NativeViewSlot : IDisposable
    {
        /// Backend-specific native view handle.
        public abstract NativeViewHandle Handle { get; }

        /// Updates the native view's geometry, z-order and visibility.
        public abstract void UpdateLayout(in NativeViewLayout layout);

        /// Transfers input focus to the native view.
        public abstract void Focus();

        /// Releases input focus from the native view.
        public abstract void Blur();

        /// The platform backend uses this to forward keyboard and focus events back
        /// to the owning window.
        public INativeViewSlotEvents? Events { get; set; }

        /// Releases the native view.
        public abstract void Dispose();
    }
}
