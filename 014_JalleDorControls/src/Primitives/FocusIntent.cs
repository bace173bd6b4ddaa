/*
 * Describes a focus move: none, first, last, previous, next, or a page backward or forward.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum FocusIntent : byte
{
    None,
    First,
    Last,
    Previous,
    Next,
    PageBackward,
    PageForward
}
