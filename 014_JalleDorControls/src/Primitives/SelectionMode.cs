/*
 * A flag set where Multiple, Toggle and AlwaysSelected combine, and Single is zero, meaning no
 * flags are set.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls.Primitives;

[Flags]
public enum SelectionMode
{
    Single = 0,
    Multiple = 1,
    Toggle = 2,
    AlwaysSelected = 4
}
