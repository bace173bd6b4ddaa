/*
 * Flip setting for the cross axis: none, check, or alignment.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum FlipCrossAxis : byte
{
    None,
    Check,
    Alignment
}
