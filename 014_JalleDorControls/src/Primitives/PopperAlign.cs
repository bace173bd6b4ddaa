/*
 * Alignment of a popper along its side: center, start or end.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum PopperAlign : byte
{
    Center,
    Start,
    End
}
