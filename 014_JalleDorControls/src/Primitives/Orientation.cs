/*
 * Horizontal or vertical layout direction, stored as a byte.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum Orientation : byte
{
    Horizontal,
    Vertical
}
