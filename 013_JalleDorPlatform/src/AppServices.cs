using System;

namespace JalleDor.Platform
{
    public enum AccessibilityActionKind
    {
        Invoke,
        Focus,
        Toggle,
        SetValue,
        Increment,
        Decrement,
        ScrollIntoView,
        Expand,
        Collapse
    }

    /// <summary>
    /// Announcement priority for accessibility updates. Off stays silent, while Assertive outranks
    /// Polite.
    /// </summary>
    public enum AccessibilityPoliteness
    {
        Off,
        Polite,
        Assertive
    }

    /// <summary>
    /// Flags can be combined. For example, Copy | Move = 3, and None (0) means no effect is
    /// allowed.
    /// </summary>
    [Flags]
    public enum DragDropEffects
    {
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4
    }

    public enum CursorShape
    {
        Arrow,          // CSS: default
        IBeam,          // CSS: text
        Hand,           // CSS: pointer
        Crosshair,      // CSS: crosshair
        ResizeHorizontal, // CSS: ew-resize
        ResizeVertical,   // CSS: ns-resize
        Wait,           // CSS: wait
        NotAllowed,     // CSS: not-allowed
        None            // CSS: none
    }
}
