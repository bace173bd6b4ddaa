using System;

namespace JalleDor.Css {
    /// <summary>
    /// Pre-computed flags for a computed style, describing how it can be used
    /// and whether it needs re-resolution on state changes.
    /// </summary>
    [Flags]
    public enum ComputedStyleFlags
    {
        /// <summary>
        /// Each member is a separate bit, so one style can carry several dependencies at once. None
        /// (0) means no listed dependency triggers re-resolution.
        /// </summary>
        None = 0,

        /// <summary>Depends on the viewport (vw, vh, vmin, vmax).</summary>
        DependsOnViewport = 1 << 0,

        /// <summary>Depends on environment (env(safe-area-*), browser).</summary>
        DependsOnEnvironment = 1 << 1,

        /// <summary>Contains an inherit() that escaped to non-inherited context.</summary>
        InheritsNonInherited = 1 << 2,

        /// <summary>Depends on a container's size/style for container queries.</summary>
        DependsOnContainer = 1 << 3,

        /// <summary>Depends on a :has() selector being satisfied.</summary>
        DependsOnHas = 1 << 4,

        /// <summary>Depends on font metrics of ancestors (font-relative lengths).</summary>
        DependsOnFontMetrics = 1 << 5,
    }
}
