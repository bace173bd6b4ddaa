/*
 * Places a split view's pane on the left or the right.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

public enum SplitViewPanePlacement : byte
{
    Left,
    Right
}
