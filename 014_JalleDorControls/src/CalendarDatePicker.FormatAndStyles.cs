namespace JalleDor.Controls;

/// <summary>The calendar date picker's standard date formats (xaml §CalendarDatePicker.DateFormat).</summary>
public enum CalendarDatePickerFormat : byte
{
    /// <summary>The short form, <c>d</c>.</summary>
    Short,

    /// <summary>The long form, <c>D</c>.</summary>
    Long,

    /// <summary>A custom date pattern.</summary>
    Custom,
}

/// <summary>The calendar date picker's default style sheet.</summary>
internal static class CalendarDatePickerStyles
{
    internal const string StyleSheet = """
        @layer aw-controls-defaults {
          :where(.aw-calendar-date-picker) {
            display: inline-flex;
            flex-direction: column;
            align-items: stretch;
            min-width: 0;
          }
          :where(.aw-calendar-date-picker [part="field"]) {
            display: flex;
            flex-direction: row;
            align-items: center;
            min-width: 0;
          }
          :where(.aw-calendar-date-picker [part="input"]) {
            flex: 1 1 auto;
            min-width: 0;
          }
          :where(.aw-calendar-date-picker [part="button"]) {
            flex: 0 0 auto;
            display: inline-flex;
            align-items: center;
            justify-content: center;
            min-width: 24px;
            min-height: 24px;
          }
        }
        """;
}
