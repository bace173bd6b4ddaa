/*
 * Declares how a calendar takes a selection and the calendar's default CSS. The enum is stored in
 * one byte. The style sheet sits in a cascade layer, and every selector is wrapped in :where(),
 * which gives it zero specificity. So any consumer rule on these parts overrides the defaults.
 * Parts are matched by their part attribute under the .aw-calendar class.
 */
namespace JalleDor.Controls;

/// <summary>How a calendar accepts a selection: one date, any number of dates, or a range
/// (xaml §Calendar.SelectionMode).</summary>
public enum CalendarSelectionMode : byte
{
    /// <summary>
    /// Value 0, so a default-initialized CalendarSelectionMode is Single.
    /// </summary>
    Single,
    /// <summary>
    /// Value 1.
    /// </summary>
    Multiple,
    /// <summary>
    /// Value 2; the byte backing leaves room for up to 256 members.
    /// </summary>
    Range,
}

/// <summary>The calendar's default style sheet.</summary>
internal static class CalendarStyles
{
    /// <summary>
    /// The grid has seven equal columns. Each week uses display: contents, so its children become
    /// items of that grid directly and fill one row each. Day states come from attributes:
    /// data-outside dims a day to 0.45. data-today draws an inset outline. aria-selected="true"
    /// tints the background with 16% of currentColor, so the tint follows the text color.
    /// aria-disabled="true" dims a day to 0.35.
    /// </summary>
    internal const string StyleSheet = """
        @layer aw-controls-defaults {
          :where(.aw-calendar) {
            display: inline-flex;
            flex-direction: column;
            gap: 4px;
            min-width: 0;
          }
          :where(.aw-calendar [part="header"]) {
            display: flex;
            flex-direction: row;
            align-items: center;
            gap: 4px;
          }
          :where(.aw-calendar [part="caption"]) {
            flex: 1 1 auto;
            text-align: center;
            white-space: nowrap;
          }
          :where(.aw-calendar [part="previous-year"], .aw-calendar [part="previous-month"],
                 .aw-calendar [part="next-month"], .aw-calendar [part="next-year"]) {
            display: inline-flex;
            align-items: center;
            justify-content: center;
            min-width: 24px;
            min-height: 24px;
            padding: 0 4px;
          }
          :where(.aw-calendar [part="grid"]) {
            display: grid;
            grid-template-columns: repeat(7, 1fr);
            gap: 2px;
          }
          :where(.aw-calendar [part="week"]) {
            display: contents;
          }
          :where(.aw-calendar [part="weekday"]) {
            display: flex;
            align-items: center;
            justify-content: center;
            min-width: 28px;
            min-height: 24px;
            font-size: 0.8em;
            opacity: 0.7;
          }
          :where(.aw-calendar [part="day"]) {
            display: inline-flex;
            align-items: center;
            justify-content: center;
            min-width: 28px;
            min-height: 28px;
            padding: 0;
            border: 0;
            background: transparent;
            font: inherit;
          }
          :where(.aw-calendar [part="day"][data-outside]) {
            opacity: 0.45;
          }
          :where(.aw-calendar [part="day"][data-today]) {
            outline: 1px solid currentColor;
            outline-offset: -1px;
            border-radius: 4px;
          }
          :where(.aw-calendar [part="day"][aria-selected="true"]) {
            background: color-mix(in srgb, currentColor 16%, transparent);
            border-radius: 4px;
          }
          :where(.aw-calendar [part="day"][aria-disabled="true"]) {
            opacity: 0.35;
          }
        }
        """;
}
