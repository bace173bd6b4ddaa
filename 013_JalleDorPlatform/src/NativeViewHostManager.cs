namespace JalleDor.Platform
{
    /// Creates native view slots for a window implementation.
    public abstract class NativeViewHostManager
    {
        /// Creates a native view slot for <paramref name="handle"/>.
        public abstract NativeViewSlot Attach(NativeViewHandle handle);

        /// Marks the start of a layout/draw transaction.
        public virtual void BeginLayoutTransaction()
        {
        }

        /// Marks the end of a layout/draw transaction.
        public virtual void EndLayoutTransaction()
        {
        }
    }
}
