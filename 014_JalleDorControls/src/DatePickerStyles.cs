/*
 * Supplies default CSS for a date picker: year, month and day columns in a row, each scrolling
 * past 220px and at least 64px wide, with the data-selected option tinted 16% currentColor.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class DatePickerStyles
{
    /// <summary>
    /// Every rule sits in the aw-controls-defaults layer and inside :where(), which has zero
    /// specificity, so any author rule overrides these defaults.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-date-picker) {
    display: inline-flex;
    flex-direction: row;
    align-items: stretch;
    gap: 2px;
    min-width: 0;
  }
  :where(.aw-date-picker > [part="year"],
         .aw-date-picker > [part="month"],
         .aw-date-picker > [part="day"]) {
    display: flex;
    flex-direction: column;
    overflow: auto;
    max-height: 220px;
    min-width: 64px;
  }
  :where(.aw-date-picker [part="option"]) {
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
  :where(.aw-date-picker [part="option"][data-selected]) {
    background: color-mix(in srgb, currentColor 16%, transparent);
  }
}
""";
}
