/*
 * Renders a date chooser as up to three listbox columns of option buttons and keeps one selected
 * date in controllable state. Build syncs that state with the SelectedDate props. It clamps the
 * date into the year span and the month length, then builds each visible column from a list of its
 * values. Clicks and arrow keys in a column call CommitSelection, which stores a new date and
 * re-renders. Keyboard focus passes between builds through _focusColumn, _focusValue and
 * _focusRequested: a key handler sets them, the next Build reads and clears the request and marks
 * the matching option with _focusRef, and an effect then focuses it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls;

/// <summary>
/// Selects a calendar date through day, month and year columns. It has no free-text
/// input. The ranges are the inclusive <see cref="MinYear"/>..<see cref="MaxYear"/> span;
/// the displayed year is always clamped inside it and the selected day to the length of the
/// shown month. <see cref="DayVisible"/>, <see cref="MonthVisible"/> and
/// <see cref="YearVisible"/> show only part of the date, which then carries its values
/// through unchanged. A date picked in the columns always has a time-of-day of midnight.
/// </summary>
public sealed class DatePicker : Control
{
    /// <summary>The actual date committed by the parts that are visible.</summary>
    private readonly ControllableState<DateTime?> _selected = new();

    public DateTime? SelectedDate { get; set; }
    public DateTime? DefaultSelectedDate { get; set; }
    public bool IsSelectedDateControlled { get; set; }
    public Action<DateTime?>? SelectedDateChanged { get; set; }

    public int MinYear { get; set; } = 1900;
    public int MaxYear { get; set; } = 2100;
    public bool DayVisible { get; set; } = true;
    public bool MonthVisible { get; set; } = true;
    public bool YearVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;

    /// <summary>Month names and numbers are formatted through the culture.</summary>
    public CultureInfo Culture
    {
        get => _culture;
        // A null culture falls back to the current culture, so month-name formatting always has a
        // culture to use.
        set => _culture = value ?? CultureInfo.CurrentCulture;
    }
    private CultureInfo _culture = CultureInfo.CurrentCulture;

    private readonly Ref<Element> _focusRef = new();
    /// <summary>
    /// Holds the value of the selected option in each visible column, keyed by "year", "month" or
    /// "day". It is rebuilt on every Build and read by FocusNeighbour, so a hidden column has no
    /// entry and cannot receive focus.
    /// </summary>
    private readonly Dictionary<string, int> _tabStops = new(StringComparer.Ordinal);

    /// <summary>The column whose value should take keyboard focus on the next pass, if any.</summary>
    private string? _focusColumn;
    /// <summary>
    /// _focusValue is the option value to focus within _focusColumn; _focusRequested keeps the
    /// request pending until the next Build consumes it.
    /// </summary>
    private int _focusValue;
    private bool _focusRequested;

    protected override string GlobalStyleSheet => """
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
            color: inherit;
            font: inherit;
            text-align: start;
          }
          :where(.aw-date-picker [part="option"][data-selected]) {
            background: color-mix(in srgb, currentColor 16%, transparent);
          }
        }
        """;

    protected override Node Build()
    {
        var culture = Culture;

        // Controlled by the explicit flag or by a supplied value.
        var bound = IsSelectedDateControlled || SelectedDate.HasValue;
        // committed is the date the state currently holds and may be null; the default and then
        // today's date below are used only for display and are not stored.
        var committed = _selected.Sync(bound, SelectedDate,
            DefaultSelectedDate, SelectedDateChanged);

        // The year bounds are ordered whichever of MinYear and MaxYear is larger and kept inside
        // DateTime's 1..9999 range. For example, MinYear 2100 and MaxYear 1900 give low 1900 and
        // high 2100, and MinYear 0 gives low 1.
        var low = Math.Max(1, Math.Min(MinYear, MaxYear));
        var high = Math.Min(9999, Math.Max(MinYear, MaxYear));
        var minDate = new DateTime(low, 1, 1);
        var maxDate = new DateTime(high, 12, 31);

        // The shown date is pulled into January 1 of low through December 31 of high; the day is
        // then clamped again to the length of the resulting month.
        var date = CalendarMath.ClampDate(committed ?? DefaultSelectedDate ?? DateTime.Today, minDate, maxDate);
        var year = CalendarMath.ClampYear(date.Year, low, high);
        var month = date.Month;
        var day = CalendarMath.ClampDay(date.Day, year, month);

        var root = Apply(new Div { Role = JalleDor.UI.Role.Group }, "aw-date-picker");
        root.AriaLabel = AriaLabel ?? "Date";
        root.Attributes["aria-disabled"] = PartProps.Bool(!IsEnabled);
        root.Attributes["data-disabled"] = IsEnabled ? null : "";

        // The focus request is copied into locals and cleared before the columns are built, so it
        // applies to this render only and a later rebuild does not refocus.
        _tabStops.Clear();
        var requested = _focusRequested;
        var focusColumn = _focusColumn;
        var focusValue = _focusValue;
        _focusRequested = false;

        if (YearVisible)
        {
            // Holds one entry for every year from low to high inclusive, e.g. 201 entries for the
            // default 1900..2100 span.
            var decades = new List<int>(high - low + 1);
            for (var candidate = low; candidate <= high; candidate++) decades.Add(candidate);
            _tabStops["year"] = year;
            // Choosing a year keeps the shown month and day, and CommitSelection re-clamps the
            // day, so February 29 2024 moved to 2023 still yields a valid date.
            root.Children.Add(BuildColumn("year", "Year", decades, year, culture,
                requested && focusColumn == "year" ? focusValue : null,
                value => value.ToString(culture),
                (value, focus) => CommitSelection(value, month, day, "year", value, focus)));
        }
        if (MonthVisible)
        {
            var months = new List<int>(12);
            for (var candidate = 1; candidate <= 12; candidate++) months.Add(candidate);
            _tabStops["month"] = month;
            root.Children.Add(BuildColumn("month", "Month", months, month, culture,
                requested && focusColumn == "month" ? focusValue : null,
                value => culture.DateTimeFormat.GetMonthName(value),
                (value, focus) => CommitSelection(year, value, day, "month", value, focus)));
        }
        if (DayVisible)
        {
            // The list is created with a capacity of the month's day count, and the loop reads
            // that capacity back as its upper bound, giving 1..29 for February 2024 and 1..31 for
            // January.
            var days = new List<int>(DateTime.DaysInMonth(year, month));
            for (var candidate = 1; candidate <= days.Capacity; candidate++) days.Add(candidate);
            _tabStops["day"] = day;
            root.Children.Add(BuildColumn("day", "Day", days, day, culture,
                requested && focusColumn == "day" ? focusValue : null,
                value => value.ToString(culture),
                (value, focus) => CommitSelection(year, month, value, "day", value, focus)));
        }

        // Moves keyboard focus to the requested option once it has been rendered.
        UseEffect(() =>
        {
            // Only a build that consumed a request focuses; _focusRef is attached only when an
            // option's value matched the requested target.
            if (requested) _focusRef.Current?.Focus();
            return null;
        }, focusColumn, focusValue, requested);

        return root;
    }

    /// <summary>
    /// Builds one listbox column with one option button per value. Only the selected option has tab
    /// index 0, so Tab lands on the current value and arrow keys move within the column. The option
    /// whose value equals focusTarget gets _focusRef so the post-render effect can focus it. choose
    /// receives the value and whether keyboard focus should follow it.
    /// </summary>
    private Div BuildColumn(string column, string label, IReadOnlyList<int> values,
        int selectedValue, CultureInfo culture, int? focusTarget,
        Func<int, string> text, Action<int, bool> choose)
    {
        var list = new Div { Role = JalleDor.UI.Role.ListBox, AriaLabel = label };
        list.Attributes["part"] = column;
        list.Attributes["data-column"] = column;

        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            var selected = value == selectedValue;
            var option = new UI.Button
            {
                Role = JalleDor.UI.Role.Option,
                Disabled = !IsEnabled,
                TabIndex = selected ? 0 : -1,
                AriaLabel = text(value),
                Children = new NodeList { new UI.Text(text(value)) },
            };
            option.Attributes["type"] = "button";
            option.Attributes["part"] = "option";
            option.Attributes["data-column"] = column;
            // data-value uses the invariant culture so it stays a plain number whatever the
            // display culture.
            option.Attributes["data-value"] = value.ToString(CultureInfo.InvariantCulture);
            option.Attributes["aria-selected"] = PartProps.Bool(selected);
            option.Attributes["data-selected"] = selected ? "" : null;
            if (focusTarget is { } target && target == value) option.Ref = _focusRef;

            // Each key handler needs its own index, because every closure created in a for loop
            // shares the single loop variable i.
            var capturedIndex = i;
            option.OnClick = e =>
            {
                // A click commits the value without moving keyboard focus.
                if (!e.DefaultPrevented && IsEnabled) choose(value, false);
            };
            option.OnKeyDown = e => OnOptionKey(e, column, values, capturedIndex, choose);
            list.Children.Add(option);
        }
        return list;
    }

    /// <summary>
    /// Maps navigation keys to a new index in the column and commits that value with focus
    /// following. Up and Down step by one, Home and End jump to the ends, and the result is
    /// clamped, so ArrowUp on the first option (0 → -1 → 0) commits the same value again. Left and
    /// Right hand off to FocusNeighbour without changing the date; any other key is neither handled
    /// nor prevented.
    /// </summary>
    private void OnOptionKey(KeyEvent e, string column, IReadOnlyList<int> values, int index,
        Action<int, bool> choose)
    {
        if (e.DefaultPrevented || !IsEnabled) return;
        // Ctrl/Alt/Meta combinations (copy, shortcuts) are not ours to intercept.
        if ((e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return;

        int? target;
        switch (e.Key)
        {
            case "ArrowUp": target = index - 1; break;
            case "ArrowDown": target = index + 1; break;
            case "Home": target = 0; break;
            case "End": target = values.Count - 1; break;
            case "ArrowLeft":
            case "ArrowRight":
                // Horizontal arrows move across to the neighbouring column.
                e.PreventDefault();
                FocusNeighbour(column, e.Key == "ArrowRight" ? +1 : -1);
                return;
            default: return;
        }

        e.PreventDefault();
        var clamped = Math.Clamp(target.Value, 0, values.Count - 1);
        choose(values[clamped], true);
    }

    /// <summary>
    /// Moves keyboard focus to the selected option of the adjacent column. Nothing happens
    /// at the first or last column, or when the adjacent column is hidden.
    /// </summary>
    private void FocusNeighbour(string column, int direction)
    {
        string? target = null;
        if (column == "year")
        {
            // Columns run year, month, day; a hidden neighbour is not skipped, so with the month
            // hidden ArrowRight on year does nothing.
            target = direction > 0 && MonthVisible ? "month" : null;
        }
        else if (column == "month")
        {
            target = direction > 0 ? (DayVisible ? "day" : null) : (YearVisible ? "year" : null);
        }
        else if (column == "day")
        {
            target = direction < 0 && MonthVisible ? "month" : null;
        }
        // The target must also have a tab stop from the last Build. Its recorded selected value
        // becomes the option to focus, and Invalidate triggers the rebuild that applies it.
        if (target is null || !_tabStops.TryGetValue(target, out var focusValue)) return;
        _focusColumn = target;
        _focusValue = focusValue;
        _focusRequested = true;
        Invalidate();
    }

    /// <summary>
    /// Builds a date from the three parts, stores it in the selection state and requests a rebuild.
    /// When focus is true, the chosen column's option is scheduled for focus on that rebuild.
    /// </summary>
    private void CommitSelection(int year, int month, int day, string focusColumn, int focusValue, bool focus)
    {
        // A shortened month can make a higher day invalid, so the day follows the month.
        var clampedDay = CalendarMath.ClampDay(day, year, month);
        var value = new DateTime(year, month, clampedDay);

        if (focus)
        {
            // Focus follows the picked value; a clamped day moves focus to the clamped option.
            var target = focusColumn == "day" ? clampedDay : focusColumn == "month" ? month : focusValue;
            _focusColumn = focusColumn;
            _focusValue = target;
            _focusRequested = true;
        }

        // The state is updated before Invalidate so the rebuild's Sync sees the new date.
        _selected.Set(value);
        Invalidate();
    }

    /// <summary>
    /// Compares every public setting: the change callback by delegate equality and the culture with
    /// Equals, so a callback with a different target or method counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not DatePicker p) return false;
        return base.PropsEqual(other)
            && EqualityComparer<DateTime?>.Default.Equals(SelectedDate, p.SelectedDate)
            && EqualityComparer<DateTime?>.Default.Equals(DefaultSelectedDate, p.DefaultSelectedDate)
            && IsSelectedDateControlled == p.IsSelectedDateControlled
            && SelectedDateChanged == p.SelectedDateChanged
            && MinYear == p.MinYear
            && MaxYear == p.MaxYear
            && DayVisible == p.DayVisible
            && MonthVisible == p.MonthVisible
            && YearVisible == p.YearVisible
            && Equals(Culture, p.Culture)
            && IsEnabled == p.IsEnabled;
    }

    /// <summary>
    /// Copies the same settings PropsEqual compares; Culture goes through its setter, so null falls
    /// back to the current culture. The selection state and the focus fields stay with this
    /// instance.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var p = (DatePicker)other;
        SelectedDate = p.SelectedDate;
        DefaultSelectedDate = p.DefaultSelectedDate;
        IsSelectedDateControlled = p.IsSelectedDateControlled;
        SelectedDateChanged = p.SelectedDateChanged;
        MinYear = p.MinYear;
        MaxYear = p.MaxYear;
        DayVisible = p.DayVisible;
        MonthVisible = p.MonthVisible;
        YearVisible = p.YearVisible;
        Culture = p.Culture;
        IsEnabled = p.IsEnabled;
    }
}
