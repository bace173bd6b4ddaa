/*
 * Selects whether a check applies to the floating or the reference element.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum PopperElementContext : byte
{
    Floating,
    Reference
}
