using JalleDor.Graphics;

namespace JalleDor.Platform
{
    /// <summary>
    /// Defaults give an 800×600 resizable window titled "JalleDor", shown in the taskbar and
    /// activated. The enum properties start at their first member: CenterOwner, Normal, Manual
    /// sizing and Border decorations.
    /// </summary>
    public sealed class WindowOptions
    {
        public string Title { get; set; } = "JalleDor";
        public Size Size { get; set; } = new Size(800, 600);
        public bool Resizable { get; set; } = true;
        /// <summary>
        /// When null, StartupLocation decides placement. When set, it is the window's top-left
        /// corner in screen coordinates.
        /// </summary>
        public Point? Position { get; set; }
        public WindowStartupLocation StartupLocation { get; set; }
        public WindowState State { get; set; }
        public bool Topmost { get; set; }
        /// <summary>
        /// Null leaves that side of the size range unconstrained, matching
        /// WindowImpl.SetSizeConstraints.
        /// </summary>
        public double? MinWidth { get; set; }
        public double? MinHeight { get; set; }
        public double? MaxWidth { get; set; }
        public double? MaxHeight { get; set; }
        public bool ShowInTaskbar { get; set; } = true;
        public bool ShowActivated { get; set; } = true;
        public bool CanActivate { get; set; } = true;
        public Bitmap? Icon { get; set; }

        /// Content-driven sizing policy. Backends that honour this (currently
        /// the Win32 backend) measure the widget tree and re-fit the window
        /// after it opens — on the first frame and whenever the window's
        /// widgets invalidate. Default <see cref="JalleDor.Platform.SizeToContent.Manual"/>
        /// keeps the legacy static-size behaviour every other backend uses.
        public SizeToContent SizeToContent { get; set; }

        /// Owning window. Only <see cref="IsModal"/> dialogs may use it, where the
        /// backend keeps this child above the owner and constrains app activation.
        public WindowImpl? Owner { get; set; }

        /// True when this window should suppress activation switching to its
        /// <see cref="Owner"/> until it closes. Backends without a native modal
        /// dialog concept treat this as a no-op.
        public bool IsModal { get; set; }

        /// Requests a transparent window background where the backend supports it.
        public bool TransparentBackground { get; set; }

        /// Stable application/window identity for shells that group separately
        /// launched windows of the same app, such as Linux taskbar tab stacks.
        public string? AppId { get; set; }

        /// Client-side decoration policy. Only the host window requests
        /// <see cref="JalleDor.Platform.WindowDecorations.InAppMultiTab"/>.
        public WindowDecorations Decorations { get; set; }
    }
}
