/*
 * Supplies default CSS for a progress ring: an SVG and a text label placed side by side in a row.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class ProgressRingStyles
{
    /// <summary>
    /// When data-indeterminate is present, the SVG spins one full turn per second, linearly and
    /// without end. Tabular numerals keep the label's width steady as its digits change.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-progress-ring) {
    display: inline-flex;
    flex-direction: row;
    align-items: center;
    gap: 8px;
  }
  :where(.aw-progress-ring [part="svg"]) {
    flex: 0 0 auto;
    color: currentColor;
  }
  :where(.aw-progress-ring[data-indeterminate] [part="svg"]) {
    animation: aw-progress-ring-spin 1s linear infinite;
  }
  :where(.aw-progress-ring [part="progress-text"]) {
    flex: 0 0 auto;
    white-space: nowrap;
    font-variant-numeric: tabular-nums;
  }
}
@keyframes aw-progress-ring-spin {
  to { transform: rotate(360deg); }
}
""";
}
