/*
 * Names what triggered a dismissal: the Escape key, a pointer press outside, or focus moving
 * outside.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum DismissReason : byte
{
    EscapeKey,
    PointerDownOutside,
    FocusOutside
}
