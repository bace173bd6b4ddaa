/*
 * Supplies default CSS for a time picker: hour, minute, second and period columns side by side,
 * each a scrolling list of options.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class TimePickerStyles
{
    /// <summary>
    /// Each column is capped at 220px tall and scrolls, and is at least 52px wide. A selected
    /// option, marked by data-selected, gets a 16% currentColor tint.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-time-picker) {
    display: inline-flex;
    flex-direction: row;
    align-items: stretch;
    gap: 2px;
    min-width: 0;
  }
  :where(.aw-time-picker > [part="hour"],
         .aw-time-picker > [part="minute"],
         .aw-time-picker > [part="second"],
         .aw-time-picker > [part="period"]) {
    display: flex;
    flex-direction: column;
    overflow: auto;
    max-height: 220px;
    min-width: 52px;
  }
  :where(.aw-time-picker [part="option"]) {
    display: flex;
    align-items: center;
    justify-content: flex-start;
    min-height: 24px;
    padding: 0 6px;
    border: 0;
    background: transparent;
    font: inherit;
    text-align: start;
  }
  :where(.aw-time-picker [part="option"][data-selected]) {
    background: color-mix(in srgb, currentColor 16%, transparent);
  }
}
""";
}
