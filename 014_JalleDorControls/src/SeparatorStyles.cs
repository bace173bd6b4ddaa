/*
 * Supplies default CSS for a 1px separator drawn in currentColor at 20% opacity, horizontal or
 * vertical according to data-orientation.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class SeparatorStyles
{
    /// <summary>
    /// Vertical separators get a min-height of 1em so they stay visible in short rows.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-separator) {
    flex: 0 0 auto;
    align-self: stretch;
    background: currentColor;
    opacity: 0.2;
  }
  :where(.aw-separator[data-orientation="horizontal"]) {
    width: 100%;
    height: 1px;
  }
  :where(.aw-separator[data-orientation="vertical"]) {
    width: 1px;
    min-height: 1em;
  }
}
""";
}
