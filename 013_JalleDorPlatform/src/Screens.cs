using System;
using System.Collections.Generic;

namespace JalleDor.Platform
{
    /// Description of a single physical or logical display.
    /// <see cref="Bounds"/> is in device-independent pixels in the global
    /// desktop coordinate system; <see cref="WorkingArea"/> excludes
    /// taskbars, docks and reserved chrome. <see cref="Scaling"/> is the
    /// device-pixel-per-DIP ratio (1.0 on standard 96 DPI displays).
    public sealed class Screen
    {
        public Screen(string name, Rect bounds, Rect workingArea, double scaling, bool isPrimary = false)
        {
            // A null name is stored as an empty string, so ToString never prints "null".
            Name = name ?? "";
            Bounds = bounds;
            WorkingArea = workingArea;
            // Zero, negative, NaN and infinite scaling all fall back to 1.0. NaN fails the "> 0"
            // test. For example, 0 becomes 1.0 and 1.5 stays 1.5.
            Scaling = scaling > 0 && !double.IsInfinity(scaling) ? scaling : 1.0;
            IsPrimary = isPrimary;
        }

        public string Name { get; }
        public Rect Bounds { get; }
        public Rect WorkingArea { get; }
        public double Scaling { get; }
        public bool IsPrimary { get; }

        public override string ToString() => $"{Name} {Bounds} @{Scaling}x{(IsPrimary ? " (primary)" : "")}";
    }

    /// Backend-owned screen enumeration. Query from the UI thread unless the
    /// concrete backend says otherwise.
    public abstract class Screens
    {
        /// Fires when the connected screen set or work areas change.
        public event Action? Changed;

        public abstract IReadOnlyList<Screen> All { get; }
        public abstract Screen Primary { get; }

        /// Returns the screen whose bounds contain the global coordinate, or
        /// null when the point falls outside every known screen. Backends may
        /// override with a cheaper hit-test; the default linear scan keeps
        /// the implementation usable without additional bookkeeping.
        public virtual Screen? FromPoint(Point point)
        {
            // The first match in All order wins when screen bounds overlap. A point outside every
            // screen yields null.
            foreach (var screen in All)
                if (screen.Bounds.Contains(point)) return screen;
            return null;
        }

        /// Convenience that returns the screen containing <paramref name="window"/>'s
        /// position, or null when no window is given.
        public virtual Screen? FromWindow(WindowImpl window)
        {
            if (window is null) return null;
            // Only the top-left corner is tested. A window spanning two screens maps to the one
            // holding that corner, and backends that leave Position at its default resolve to the
            // screen containing the origin.
            return FromPoint(window.Position);
        }

        protected void OnChanged() => Changed?.Invoke();
    }
}
