/*
 * Four split view display modes: inline or overlay, each with a compact variant.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

public enum SplitViewDisplayMode : byte
{
    Inline,
    Overlay,
    CompactInline,
    CompactOverlay
}
