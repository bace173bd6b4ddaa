/*
 * Names the four edges an element can dock to.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

public enum Dock : byte
{
    Left,
    Top,
    Right,
    Bottom
}
