/*
 * Three presence states: unmounted, mounted, and mounted with unmounting suspended.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum PresenceState : byte
{
    Unmounted,
    Mounted,
    UnmountSuspended
}
