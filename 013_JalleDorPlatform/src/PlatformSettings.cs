using System;

namespace JalleDor.Platform
{
    /// <summary>
    /// Base defaults describe a mouse-driven desktop: no accent, no high contrast, a 500 ms
    /// double-click, and a 4-pixel slop that widens to 16 for touch.
    /// </summary>
    public abstract class PlatformSettings
    {
        protected PlatformSettings() { }

        public event Action? Changed;

        public virtual Color? AccentColor => null;
        public virtual bool HighContrast => false;
        public virtual TimeSpan DoubleClickTime => TimeSpan.FromMilliseconds(500);
        public virtual double DoubleClickDistance => 4;
        public virtual double TouchDoubleClickDistance => 16;
        public virtual PointerCapability PrimaryPointerCapability => PointerCapability.Fine;
        public virtual PointerCapability AnyPointerCapability => PointerCapability.Fine;
        /// Multiplier applied on top of <see cref="WindowImpl.RenderScale"/>
        /// for text glyphs only. AOSP exposes a user-controlled "Font size"
        /// preference that should be forwarded through this value so text
        /// rendering respects it even on a framebuffer that ignores the
        /// system font scale. Defaults to 1 on platforms without a dedicated
        /// text-scale setting.
        public virtual double FontScale => 1.0;

        /// <summary>
        /// Changed carries no arguments, so listeners must re-read every setting they depend on.
        /// </summary>
        protected void OnChanged() => Changed?.Invoke();
    }
}
