/*
 * Internal enum naming the two axes, X and Y, as bytes.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

internal enum Axis : byte
{
    X,
    Y
}
