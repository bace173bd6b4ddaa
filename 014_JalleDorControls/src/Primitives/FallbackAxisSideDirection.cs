/*
 * Three-way fallback axis side setting for popper placement: none, start or end.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public enum FallbackAxisSideDirection : byte
{
    None,
    Start,
    End
}
