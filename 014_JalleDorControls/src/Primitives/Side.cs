/*
 * Six placement sides: the four physical edges plus inline start and inline end.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum Side : byte
{
    Top,
    Right,
    Bottom,
    Left,
    InlineStart,
    InlineEnd
}
