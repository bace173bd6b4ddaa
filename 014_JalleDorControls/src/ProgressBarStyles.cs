/*
 * Supplies default CSS for a progress bar: a 4px rounded track holding a filled indicator,
 * followed by a progress label that does not wrap.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class ProgressBarStyles
{
    /// <summary>
    /// The indeterminate indicator is 30% wide and slides its margin-left from -30% to 100% every
    /// 1.2s, so it enters from fully off the left and leaves past the right. The track's overflow
    /// hidden clips it along the way.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-progressbar) {
    display: inline-flex;
    flex-direction: row;
    align-items: center;
    gap: 8px;
    min-width: 80px;
  }
  :where(.aw-progressbar [part="track"]) {
    position: relative;
    flex: 1 1 auto;
    min-width: 0;
    height: 4px;
    overflow: hidden;
    background: color-mix(in srgb, currentColor 18%, transparent);
    border-radius: 2px;
  }
  :where(.aw-progressbar [part="indicator"]) {
    height: 100%;
    background: currentColor;
    border-radius: inherit;
  }
  :where(.aw-progressbar [part="indicator"][data-state="indeterminate"]) {
    width: 30%;
    animation: aw-progressbar-slide 1.2s ease-in-out infinite;
  }
  :where(.aw-progressbar [part="progress-text"]) {
    flex: 0 0 auto;
    white-space: nowrap;
    font-variant-numeric: tabular-nums;
  }
}
@keyframes aw-progressbar-slide {
  from { margin-left: -30%; }
  to { margin-left: 100%; }
}
""";
}
