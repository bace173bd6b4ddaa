/*
 * Renders a month-view date picker as a six-week grid of day buttons with year and month
 * navigation, and supports single, multiple and range selection. Each Build reads the public
 * properties and syncs four ControllableState holders: the single date, the date list, the range
 * and the shown month. It takes the allowed date span from GetBounds. Clicks go through Activate
 * and keys through OnDayKey; both change selection or the focused day, call ShowMonth when the
 * target is in another month, and set _focusRequested so that the next Build's effect focuses that
 * day's button through _dayRefs. PropsEqual and AdoptProps compare and copy every public property
 * so one instance can be reused across renders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls;

public sealed class Calendar : Control
{
    /// <summary>
    /// Compares date lists by calendar day, in order, and ignores time of day. So [Mar 1 09:00]
    /// equals [Mar 1 00:00], but [Mar 1, Mar 2] differs from [Mar 2, Mar 1].
    /// </summary>
    private sealed class DateTimeListComparer : System.Collections.Generic.IEqualityComparer<System.Collections.Generic.IReadOnlyList<System.DateTime>>
    {
        public static readonly DateTimeListComparer Instance = new();

        public bool Equals(System.Collections.Generic.IReadOnlyList<System.DateTime>? x, System.Collections.Generic.IReadOnlyList<System.DateTime>? y)
        {
            // The same reference, including two nulls, counts as equal before any element is
            // walked.
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null || x.Count != y.Count)
                return false;
            for (var index = 0; index < x.Count; index++)
                if (x[index].Date != y[index].Date)
                    return false;
            return true;
        }

        public int GetHashCode(System.Collections.Generic.IReadOnlyList<System.DateTime> obj)
        {
            // Folds each element's date hash with the 17/31 scheme. unchecked lets the product
            // wrap instead of throwing. Hashing .Date keeps the hash consistent with Equals.
            var hash = 17;
            for (var index = 0; index < obj.Count; index++)
                hash = unchecked((hash * 31) + obj[index].Date.GetHashCode());
            return hash;
        }
    }

    /// <summary>
    /// Holds the single selected date. Build syncs it from SelectedDate and DefaultSelectedDate,
    /// and Activate sets it in single mode.
    /// </summary>
    private readonly ControllableState<System.DateTime?> _selectedDate = new();
    /// <summary>
    /// Uses the day-based comparer, so a list that differs only in time of day is treated as
    /// unchanged.
    /// </summary>
    private readonly ControllableState<System.Collections.Generic.IReadOnlyList<System.DateTime>> _selectedDates = new(
        DateTimeListComparer.Instance);
    private readonly ControllableState<CalendarRange?> _range = new();
    /// <summary>
    /// The month being shown. Build clamps it into the bounds, and ShowMonth writes it.
    /// </summary>
    private readonly ControllableState<System.DateTime> _displayDate = new();
    /// <summary>
    /// Maps each rendered day to its button ref. It is cleared and refilled on every Build, so the
    /// focus effect can find the focused day's element.
    /// </summary>
    private readonly Dictionary<System.DateTime, Ref<Element>> _dayRefs = new();
    /// <summary>
    /// The day that carries the roving tab stop. It is created once, from InitialFocus on the first
    /// Build, and after that only ShowMonth and SetFocus move it.
    /// </summary>
    private State<System.DateTime>? _focused;
    /// <summary>
    /// Set by the click and key handlers and consumed by the next Build, so DOM focus moves once
    /// per request.
    /// </summary>
    private bool _focusRequested;
    private System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// The default layout rules are wrapped in :where(), so their specificity is zero and any
    /// consumer selector overrides them. The grid has seven columns, and week rows use display:
    /// contents so their cells sit directly in that grid.
    /// </summary>
    protected override string GlobalStyleSheet => """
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
            color: inherit;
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

    public CalendarSelectionMode SelectionMode { get; set; }

    public DateTime? SelectedDate { get; set; }

    public DateTime? DefaultSelectedDate { get; set; }

    public bool IsSelectedDateControlled { get; set; }

    public Action<DateTime?>? SelectedDateChanged { get; set; }

    public IReadOnlyList<DateTime>? SelectedDates { get; set; }

    public IReadOnlyList<DateTime>? DefaultSelectedDates { get; set; }

    public bool IsSelectedDatesControlled { get; set; }

    public Action<IReadOnlyList<DateTime>>? SelectedDatesChanged { get; set; }

    public DateTime? RangeStart { get; set; }

    public DateTime? RangeEnd { get; set; }

    public DateTime? DefaultRangeStart { get; set; }

    public DateTime? DefaultRangeEnd { get; set; }

    public bool IsRangeControlled { get; set; }

    public Action<CalendarRange?>? RangeChanged { get; set; }

    public DateTime? DisplayDate { get; set; }

    public DateTime? DefaultDisplayDate { get; set; }

    public Action<DateTime>? DisplayDateChanged { get; set; }

    public DateTime? DisplayDateStart { get; set; }

    public DateTime? DisplayDateEnd { get; set; }

    /// <summary>
    /// GetBounds combines MinYear and MaxYear with Min and Max, so the order of the two does not
    /// matter.
    /// </summary>
    public int MinYear { get; set; } = 1900;

    public int MaxYear { get; set; } = 2100;

    public bool IsTodayHighlighted { get; set; } = true;

    public DayOfWeek? FirstDayOfWeek { get; set; }

    /// <summary>
    /// Assigning null falls back to the current culture, so Build never formats with a null
    /// culture.
    /// </summary>
    public System.Globalization.CultureInfo Culture
    {
        get => _culture;
        set => _culture = value ?? System.Globalization.CultureInfo.CurrentCulture;
    }

    public bool IsEnabled { get; set; } = true;

    protected override Node Build()
    {
        var culture = Culture;
        var firstDay = JalleDor.Controls.Primitives.CalendarMath.ResolveFirstDayOfWeek(culture, FirstDayOfWeek);
        GetBounds(out var minDate, out var maxDate);

        // The single date counts as controlled when the flag is set or when a SelectedDate is
        // given. The change callback is passed along.
        var selected = _selectedDate.Sync(
            IsSelectedDateControlled || SelectedDate is not null,
            SelectedDate,
            DefaultSelectedDate,
            SelectedDateChanged);
        // Null lists become empty arrays, so later code can read Count without null checks.
        var multiple = _selectedDates.Sync(
            IsSelectedDatesControlled || SelectedDates is not null,
            SelectedDates ?? System.Array.Empty<DateTime>(),
            DefaultSelectedDates ?? System.Array.Empty<DateTime>(),
            SelectedDatesChanged);
        // A range exists only when its start is set. An end without a start is dropped, so a lone
        // DefaultRangeEnd yields no default range.
        var defaultRange = DefaultRangeStart is { } defaultStart
            ? (CalendarRange?)new CalendarRange(defaultStart, DefaultRangeEnd)
            : null;
        var initialRange = RangeStart is { } rangeStart
            ? (CalendarRange?)new CalendarRange(rangeStart, RangeEnd)
            : null;
        // RangeEnd alone still marks the range as controlled, even though initialRange is then
        // null.
        var range = _range.Sync(
            IsRangeControlled || RangeStart is not null || RangeEnd is not null,
            initialRange,
            defaultRange,
            RangeChanged);

        // Picks the month to show when DisplayDate is unset, in this order: DefaultDisplayDate,
        // the single selection, the range start, the earliest of the multiple dates, then today.
        // Example: with no defaults, no single date, no range and dates [May 9, Apr 2], the result
        // is Apr 2.
        var fallbackDisplay = DefaultDisplayDate ?? selected
            ?? (range is { } initial ? initial.Start : FirstMultiple(multiple) ?? System.DateTime.Today);
        // The synced display date goes through ClampMonth with the bounds from GetBounds, so
        // navigation and props cannot show a month outside them.
        var displayMonth = JalleDor.Controls.Primitives.CalendarMath.ClampMonth(
            _displayDate.Sync(DisplayDate, fallbackDisplay, DisplayDateChanged),
            minDate,
            maxDate);
        var monthStart = JalleDor.Controls.Primitives.CalendarMath.MonthStart(displayMonth);

        // Runs only on the first render. Later renders keep the user's focused day instead of
        // recomputing it.
        _focused ??= new State<System.DateTime>(InitialFocus(monthStart, selected, range, multiple, minDate, maxDate));
        var focused = _focused.Value;
        // The tab stop is the focused day when that day is in the shown month and enabled;
        // otherwise it is the first enabled day of the month. Example: if focus is on Jan 31 while
        // February is shown, the tab stop falls back to the first enabled February day.
        var tabStop = focused.Year == monthStart.Year
            && focused.Month == monthStart.Month
            && IsEnabledDate(focused, minDate, maxDate)
                ? focused.Date
                : FirstEnabledInMonth(monthStart, minDate, maxDate);
        // Guards against a default DateTime, so the tab stop is never left as the default value.
        if (tabStop == default)
            tabStop = monthStart;

        var root = Apply(new Div { Role = Role.Grid }, "aw-calendar");
        root.AriaLabel = AriaLabel ?? "Calendar";
        // Exposes the mode for styling. Any value other than Multiple or Range reports single,
        // which matches the default branch used elsewhere.
        root.Attributes["data-selection-mode"] = SelectionMode switch
        {
            CalendarSelectionMode.Multiple => "multiple",
            CalendarSelectionMode.Range => "range",
            _ => "single"
        };
        root.Attributes["aria-disabled"] = JalleDor.Controls.Primitives.PartProps.Bool(!IsEnabled);

        var monthLabel = monthStart.ToString("MMMM yyyy", culture);
        var header = new Div
        {
            Children = { new UI.Text(monthLabel) },
            AriaLabel = monthLabel
        };
        header.Attributes["part"] = "caption";
        // A polite live region, so screen readers announce the new month label after navigation.
        header.Attributes["aria-live"] = "polite";

        // The month buttons disable when the shown month equals the bound's month. The year
        // buttons disable when the month twelve steps away falls outside the bounds. Navigation
        // passes requestFocus false, so focus stays on the button that was pressed.
        var navigation = new Div
        {
            Children =
            {
                NavigationButton("previous-year", "Previous year", "«", JalleDor.Controls.Primitives.CalendarMath.MonthStart(JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(monthStart, -12)) < JalleDor.Controls.Primitives.CalendarMath.MonthStart(minDate), () => ShowMonth(JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(monthStart, -12), minDate, maxDate, requestFocus: false)),
                NavigationButton("previous-month", "Previous month", "‹", monthStart <= JalleDor.Controls.Primitives.CalendarMath.MonthStart(minDate), () => ShowMonth(JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(monthStart, -1), minDate, maxDate, requestFocus: false)),
                header,
                NavigationButton("next-month", "Next month", "›", monthStart >= JalleDor.Controls.Primitives.CalendarMath.MonthStart(maxDate), () => ShowMonth(JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(monthStart, 1), minDate, maxDate, requestFocus: false)),
                NavigationButton("next-year", "Next year", "»", JalleDor.Controls.Primitives.CalendarMath.MonthStart(JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(monthStart, 12)) > JalleDor.Controls.Primitives.CalendarMath.MonthStart(maxDate), () => ShowMonth(JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(monthStart, 12), minDate, maxDate, requestFocus: false))
            }
        };
        navigation.Attributes["part"] = "header";

        var grid = new Div { Role = Role.Group, AriaLabel = monthLabel };
        grid.Attributes["part"] = "grid";
        grid.Children.Add(BuildWeekdayHeader(culture, firstDay));
        // The layout's Days are read as six rows of seven (indices 0 to 41), and may include days
        // from the neighbouring months.
        var layout = JalleDor.Controls.Primitives.CalendarMath.LayoutMonth(monthStart, firstDay);
        // Drops refs from the previous render, so only the buttons built now can receive focus.
        _dayRefs.Clear();
        for (var week = 0; week < 6; week++)
        {
            var row = new Div { Role = Role.Row };
            row.Attributes["part"] = "week";
            for (var day = 0; day < 7; day++)
            {
                var date = layout.Days[(week * 7) + day];
                row.Children.Add(BuildDay(date, monthStart, tabStop, selected, multiple, range, minDate, maxDate, culture));
            }
            grid.Children.Add(row);
        }

        root.Children.Add(navigation);
        root.Children.Add(grid);

        // The flag is copied and then cleared before the effect is registered, so a later render
        // without a new request does not refocus.
        var requested = _focusRequested;
        _focusRequested = false;
        // Depends on the focused day and the request flag. It focuses the focused day's button
        // only when a request was made and that day was rendered in this grid.
        UseEffect(() =>
        {
            if (requested && _dayRefs.TryGetValue(focused.Date, out var dayRef))
                dayRef.Current?.Focus();
            return null;
        }, focused, requested);

        return root;
    }

    /// <summary>
    /// Builds one day cell. Its disabled, outside-month, today and selected flags go into both
    /// data-* attributes for styling and aria-* attributes for assistive tech.
    /// </summary>
    private UI.Button BuildDay(
        System.DateTime date,
        System.DateTime monthStart,
        System.DateTime tabStop,
        System.DateTime? selected,
        IReadOnlyList<System.DateTime> multiple,
        CalendarRange? range,
        System.DateTime minDate,
        System.DateTime maxDate,
        System.Globalization.CultureInfo culture)
    {
        var day = date.Date;
        // A day is disabled when the whole control is disabled or the day is outside the bounds.
        // Days from neighbouring months stay clickable when they are within bounds.
        var disabled = !IsEnabled || !IsEnabledDate(day, minDate, maxDate);
        var outside = day.Year != monthStart.Year || day.Month != monthStart.Month;
        var isToday = IsTodayHighlighted && day == System.DateTime.Today;
        // Each mode checks its own state: list membership for Multiple, Contains on the range for
        // Range, and date equality for single.
        var isSelected = SelectionMode switch
        {
            CalendarSelectionMode.Multiple => ContainsDay(multiple, day),
            CalendarSelectionMode.Range => range is { } selectedRange && selectedRange.Contains(day),
            _ => selected is { } value && value.Date == day
        };

        var button = new UI.Button
        {
            Role = Role.Cell,
            Disabled = disabled,
            TabIndex = !disabled && day == tabStop.Date ? 0 : -1,
            AriaLabel = day.ToString("D", culture),
            Children = { new UI.Text(day.Day.ToString(culture)) }
        };
        button.Attributes["type"] = "button";
        button.Attributes["part"] = "day";
        // Invariant culture keeps data-date and data-day machine-readable whatever Culture is.
        button.Attributes["data-date"] = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        button.Attributes["data-day"] = day.Day.ToString(System.Globalization.CultureInfo.InvariantCulture);
        button.Attributes["data-selected"] = JalleDor.Controls.Primitives.PartProps.Bool(isSelected);
        // An empty string renders a presence-only attribute that matches the [data-today] and
        // [data-outside] selectors; null leaves the attribute off.
        button.Attributes["data-today"] = isToday ? "" : null;
        button.Attributes["data-outside"] = outside ? "" : null;
        button.Attributes["data-disabled"] = disabled ? "" : null;
        button.Attributes["aria-selected"] = JalleDor.Controls.Primitives.PartProps.Bool(isSelected);
        button.Attributes["aria-disabled"] = JalleDor.Controls.Primitives.PartProps.Bool(disabled);
        button.Attributes["aria-current"] = isToday ? "date" : null;

        var dayRef = new Ref<Element>();
        // Keyed by the date without its time, which is how the effect in Build looks it up through
        // focused.Date.
        _dayRefs[day] = dayRef;
        button.Ref = dayRef;
        // Captures this render's month and bounds. Clicking a leading or trailing day switches the
        // shown month inside Activate.
        button.OnClick = e =>
        {
            if (e.DefaultPrevented || disabled)
                return;
            Activate(day, monthStart, minDate, maxDate);
        };
        button.OnKeyDown = e => OnDayKey(e, day, monthStart, minDate, maxDate);
        return button;
    }

    /// <summary>
    /// Builds seven header cells starting at firstDay and wrapping modulo 7. Example: with Monday
    /// (1) first, offsets give Monday through Saturday, then (1+6)%7 = 0, Sunday. Each cell shows
    /// the culture's shortest name and uses the full name as its label.
    /// </summary>
    private static Div BuildWeekdayHeader(System.Globalization.CultureInfo culture, DayOfWeek firstDay)
    {
        var row = new Div { Role = Role.Row };
        row.Attributes["part"] = "week";
        for (var offset = 0; offset < 7; offset++)
        {
            var day = (DayOfWeek)(((int)firstDay + offset) % 7);
            var cell = new Div
            {
                Role = Role.Cell,
                AriaLabel = culture.DateTimeFormat.GetDayName(day),
                Children = { new UI.Text(culture.DateTimeFormat.ShortestDayNames[(int)day]) }
            };
            cell.Attributes["part"] = "weekday";
            row.Children.Add(cell);
        }
        return row;
    }

    /// <summary>
    /// Builds a navigation button that is disabled at a boundary or when the control is disabled.
    /// It runs its action unless another handler prevented the default.
    /// </summary>
    private UI.Button NavigationButton(string part, string label, string text, bool atBoundary, System.Action action) =>
        new()
        {
            Disabled = atBoundary || !IsEnabled,
            AriaLabel = label,
            Children = { new UI.Text(text) },
            Attributes = { ["type"] = "button", ["part"] = part },
            OnClick = e =>
            {
                if (!e.DefaultPrevented)
                    action();
            }
        };

    /// <summary>
    /// Applies a click, or an activation, to the current mode. It then shows the day's month and
    /// requests focus on the day. Disabled days are ignored.
    /// </summary>
    private void Activate(System.DateTime day, System.DateTime monthStart, System.DateTime minDate, System.DateTime maxDate)
    {
        if (!IsEnabled || !IsEnabledDate(day, minDate, maxDate))
            return;
        day = day.Date;

        switch (SelectionMode)
        {
            // Toggles the day. The list is rebuilt without every copy of the day; if the day was
            // absent it is appended, and the result is sorted. Example: [Mar 3, Mar 9] clicked on
            // Mar 9 gives [Mar 3]; clicked on Mar 5 it gives [Mar 3, Mar 5, Mar 9].
            case CalendarSelectionMode.Multiple:
                var values = new List<DateTime>();
                var found = false;
                for (var index = 0; index < _selectedDates.Value.Count; index++)
                {
                    var value = _selectedDates.Value[index].Date;
                    if (value == day) found = true; else values.Add(value);
                }
                if (!found) values.Add(day);
                values.Sort();
                _selectedDates.Set(values);
                break;
            // A two-click range. A first click, or any click after a finished range, starts an
            // open range. The second click closes it and orders the ends. Example: a range started
            // on Mar 10, then a click on Mar 4, gives Mar 4 to Mar 10.
            case CalendarSelectionMode.Range:
                var current = _range.Value;
                if (current is null || current.Value.End is not null)
                    _range.Set(new CalendarRange(day, null));
                else
                {
                    var anchor = current.Value.Start.Date;
                    _range.Set(day < anchor ? new CalendarRange(day, anchor) : new CalendarRange(anchor, day));
                }
                break;
            default:
                _selectedDate.Set(day);
                break;
        }

        // Picking a day from a neighbouring month shows that month before focus moves there.
        if (day.Year != monthStart.Year || day.Month != monthStart.Month)
            ShowMonth(new System.DateTime(day.Year, day.Month, 1), minDate, maxDate, requestFocus: false);
        SetFocus(day, requestFocus: true);
    }

    /// <summary>
    /// Handles keyboard movement between days. It maps the key to a target, clamps it into the
    /// bounds, skips disabled days, switches months if needed and requests focus.
    /// </summary>
    private void OnDayKey(KeyEvent e, System.DateTime day, System.DateTime monthStart, System.DateTime minDate, System.DateTime maxDate)
    {
        if (e.DefaultPrevented || !IsEnabled)
            return;
        if ((e.Modifiers & (KeyModifiers.Alt | KeyModifiers.Meta | KeyModifiers.Meta)) != 0)
            return;
        var shift = (e.Modifiers & KeyModifiers.Shift) != 0;
        // Arrow keys move by a day or a week, Home and End go to the ends of the culture's week,
        // and PageUp and PageDown move a month, or a year with Shift. Other keys yield null and
        // are left alone.
        System.DateTime? target = e.Key switch
        {
            "ArrowLeft" => JalleDor.Controls.Primitives.CalendarMath.AddDaysClamped(day, -1),
            "ArrowRight" => JalleDor.Controls.Primitives.CalendarMath.AddDaysClamped(day, 1),
            "ArrowUp" => JalleDor.Controls.Primitives.CalendarMath.AddDaysClamped(day, -7),
            "ArrowDown" => JalleDor.Controls.Primitives.CalendarMath.AddDaysClamped(day, 7),
            "Home" => JalleDor.Controls.Primitives.CalendarMath.StartOfWeek(day, JalleDor.Controls.Primitives.CalendarMath.ResolveFirstDayOfWeek(Culture, FirstDayOfWeek)),
            "End" => JalleDor.Controls.Primitives.CalendarMath.AddDaysClamped(JalleDor.Controls.Primitives.CalendarMath.StartOfWeek(day, JalleDor.Controls.Primitives.CalendarMath.ResolveFirstDayOfWeek(Culture, FirstDayOfWeek)), 6),
            "PageUp" => JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(day, shift ? -12 : -1),
            "PageDown" => JalleDor.Controls.Primitives.CalendarMath.AddMonthsClamped(day, shift ? 12 : 1),
            _ => null
        };
        if (target is not { } next)
            return;

        e.PreventDefault();
        // The direction is decided before clamping, so skipping disabled days continues the way
        // the user moved. A target on or after the current day walks forward.
        var direction = next.Date >= day.Date ? 1 : -1;
        next = JalleDor.Controls.Primitives.CalendarMath.ClampDate(next, minDate, maxDate);
        // Steps one day at a time, for at most 400 steps, past disabled days. If none is found,
        // the key does nothing further.
        for (var step = 0; step < 400 && !IsEnabledDate(next, minDate, maxDate); step++)
            next = next.AddDays(direction);
        if (!IsEnabledDate(next, minDate, maxDate))
            return;

        if (next.Year != monthStart.Year || next.Month != monthStart.Month)
            ShowMonth(new System.DateTime(next.Year, next.Month, 1), minDate, maxDate, requestFocus: false);
        SetFocus(next, requestFocus: true);
    }

    /// <summary>
    /// Writes the clamped month into the display state. If focus lies in another month, it moves
    /// focus to the same day number there, fitted with ClampDay to the target month.
    /// </summary>
    private void ShowMonth(System.DateTime month, System.DateTime minDate, System.DateTime maxDate, bool requestFocus)
    {
        var clamped = JalleDor.Controls.Primitives.CalendarMath.ClampMonth(month, minDate, maxDate);
        _displayDate.Set(clamped);
        if (_focused is null)
            return;

        var current = _focused.Peek();
        if (current.Year == clamped.Year && current.Month == clamped.Month)
            return;

        var day = JalleDor.Controls.Primitives.CalendarMath.ClampDay(current.Day, clamped.Year, clamped.Month);
        _focused.Value = new System.DateTime(clamped.Year, clamped.Month, day);
        if (requestFocus)
            _focusRequested = true;
    }

    /// <summary>
    /// Moves the roving focus to the day, without its time, and creates the state if Build has not
    /// yet done so.
    /// </summary>
    private void SetFocus(System.DateTime day, bool requestFocus)
    {
        day = day.Date;
        if (_focused is null)
            _focused = new State<System.DateTime>(day);
        else
            _focused.Value = day;
        if (requestFocus)
            _focusRequested = true;
    }

    /// <summary>
    /// Picks the starting focus from the current selection: the earliest selected date in this
    /// month for Multiple, the range start for Range, or the single date. It is used only if that
    /// date is in the shown month and enabled; otherwise the first enabled day is used.
    /// </summary>
    private System.DateTime InitialFocus(
        System.DateTime monthStart,
        System.DateTime? selected,
        CalendarRange? range,
        IReadOnlyList<System.DateTime> multiple,
        System.DateTime minDate,
        System.DateTime maxDate)
    {
        var source = SelectionMode switch
        {
            CalendarSelectionMode.Multiple => FirstInMonth(multiple, monthStart),
            CalendarSelectionMode.Range => range?.Start,
            _ => selected
        };
        if (source is { } value && value.Year == monthStart.Year && value.Month == monthStart.Month && IsEnabledDate(value, minDate, maxDate))
            return value.Date;
        return FirstEnabledInMonth(monthStart, minDate, maxDate);
    }

    /// <summary>
    /// Walks the days from the 1st to DaysInMonth and returns the first one in bounds. If none
    /// qualifies, it still returns the month start, so callers always get a date in that month.
    /// </summary>
    private System.DateTime FirstEnabledInMonth(System.DateTime month, System.DateTime minDate, System.DateTime maxDate)
    {
        var start = JalleDor.Controls.Primitives.CalendarMath.MonthStart(month);
        var days = System.DateTime.DaysInMonth(start.Year, start.Month);
        for (var day = 0; day < days; day++)
        {
            var candidate = start.AddDays(day);
            if (IsEnabledDate(candidate, minDate, maxDate))
                return candidate;
        }
        return start;
    }

    /// <summary>
    /// Compares dates only, so a bound with a time of day still admits that whole day.
    /// </summary>
    private bool IsEnabledDate(System.DateTime day, System.DateTime minDate, System.DateTime maxDate) =>
        IsEnabled && day.Date >= minDate.Date && day.Date <= maxDate.Date;

    /// <summary>
    /// Builds the allowed span from whole years, from the smaller to the larger of MinYear and
    /// MaxYear, with each year passed through ClampYear with 1 and 9999. DisplayDateStart and
    /// DisplayDateEnd can then only narrow it, and the ends are swapped if they cross. Example: the
    /// defaults 1900/2100 with DisplayDateStart 2024-05-10 give 2024-05-10 to 2100-12-31.
    /// </summary>
    private void GetBounds(out System.DateTime minDate, out System.DateTime maxDate)
    {
        var fence = JalleDor.Controls.Primitives.CalendarMath.ClampYear(System.Math.Min(MinYear, MaxYear), 1, 9999);
        var ceiling = JalleDor.Controls.Primitives.CalendarMath.ClampYear(System.Math.Max(MinYear, MaxYear), 1, 9999);
        minDate = new System.DateTime(fence, 1, 1);
        maxDate = new System.DateTime(ceiling, 12, 31);
        if (DisplayDateStart is { } start && start.Date > minDate) minDate = start.Date;
        if (DisplayDateEnd is { } end && end.Date < maxDate) maxDate = end.Date;
        if (maxDate < minDate)
            (minDate, maxDate) = (maxDate, minDate);
    }

    /// <summary>
    /// Returns the earliest date in the list, without its time, or null for an empty list.
    /// </summary>
    private static DateTime? FirstMultiple(IReadOnlyList<DateTime> values)
    {
        DateTime? result = null;
        for (var index = 0; index < values.Count; index++)
            if (result is null || values[index].Date < result.Value.Date)
                result = values[index].Date;
        return result;
    }

    /// <summary>
    /// Returns the earliest date that falls in the given month's year and month, or null if there
    /// is none.
    /// </summary>
    private static DateTime? FirstInMonth(IReadOnlyList<DateTime> values, System.DateTime month)
    {
        DateTime? result = null;
        for (var index = 0; index < values.Count; index++)
        {
            var value = values[index].Date;
            if (value.Year == month.Year
                && value.Month == month.Month
                && (result is null || value < result.Value))
            {
                result = value;
            }
        }
        return result;
    }

    /// <summary>
    /// A linear scan comparing dates only. The caller passes a day with no time part.
    /// </summary>
    private static bool ContainsDay(IReadOnlyList<DateTime> values, System.DateTime day)
    {
        for (var index = 0; index < values.Count; index++)
            if (values[index].Date == day)
                return true;
        return false;
    }

    /// <summary>
    /// Returns false when other is not a Calendar; otherwise it needs base equality and every
    /// public property to be equal. Lists and callbacks use the default comparer, not the day-based
    /// one, so equal contents in a different instance may count as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not Calendar next) return false;
        return base.PropsEqual(other) &&
               System.Collections.Generic.EqualityComparer<CalendarSelectionMode>.Default.Equals(SelectionMode, next.SelectionMode) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(SelectedDate, next.SelectedDate) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DefaultSelectedDate, next.DefaultSelectedDate) &&
               System.Collections.Generic.EqualityComparer<bool>.Default.Equals(IsSelectedDateControlled, next.IsSelectedDateControlled) &&
               System.Collections.Generic.EqualityComparer<System.Action<System.DateTime?>?>.Default.Equals(SelectedDateChanged, next.SelectedDateChanged) &&
               System.Collections.Generic.EqualityComparer<IReadOnlyList<System.DateTime>?>.Default.Equals(SelectedDates, next.SelectedDates) &&
               System.Collections.Generic.EqualityComparer<IReadOnlyList<System.DateTime>?>.Default.Equals(DefaultSelectedDates, next.DefaultSelectedDates) &&
               System.Collections.Generic.EqualityComparer<bool>.Default.Equals(IsSelectedDatesControlled, next.IsSelectedDatesControlled) &&
               System.Collections.Generic.EqualityComparer<System.Action<IReadOnlyList<System.DateTime>>?>.Default.Equals(SelectedDatesChanged, next.SelectedDatesChanged) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(RangeStart, next.RangeStart) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(RangeEnd, next.RangeEnd) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DefaultRangeStart, next.DefaultRangeStart) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DefaultRangeEnd, next.DefaultRangeEnd) &&
               System.Collections.Generic.EqualityComparer<bool>.Default.Equals(IsRangeControlled, next.IsRangeControlled) &&
               System.Collections.Generic.EqualityComparer<System.Action<CalendarRange?>?>.Default.Equals(RangeChanged, next.RangeChanged) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DisplayDate, next.DisplayDate) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DefaultDisplayDate, next.DefaultDisplayDate) &&
               System.Collections.Generic.EqualityComparer<System.Action<System.DateTime>?>.Default.Equals(DisplayDateChanged, next.DisplayDateChanged) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DisplayDateStart, next.DisplayDateStart) &&
               System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(DisplayDateEnd, next.DisplayDateEnd) &&
               System.Collections.Generic.EqualityComparer<int>.Default.Equals(MinYear, next.MinYear) &&
               System.Collections.Generic.EqualityComparer<int>.Default.Equals(MaxYear, next.MaxYear) &&
               System.Collections.Generic.EqualityComparer<bool>.Default.Equals(IsTodayHighlighted, next.IsTodayHighlighted) &&
               System.Collections.Generic.EqualityComparer<DayOfWeek?>.Default.Equals(FirstDayOfWeek, next.FirstDayOfWeek) &&
               System.Collections.Generic.EqualityComparer<System.Globalization.CultureInfo?>.Default.Equals(Culture, next.Culture) &&
               System.Collections.Generic.EqualityComparer<bool>.Default.Equals(IsEnabled, next.IsEnabled);
    }

    /// <summary>
    /// Copies every public property from the newer instance. Internal state such as _focused,
    /// _dayRefs and the ControllableState holders stays with this instance, and the cast throws if
    /// other is not a Calendar.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var next = (Calendar)other;
        SelectionMode = next.SelectionMode;
        SelectedDate = next.SelectedDate;
        DefaultSelectedDate = next.DefaultSelectedDate;
        IsSelectedDateControlled = next.IsSelectedDateControlled;
        SelectedDateChanged = next.SelectedDateChanged;
        SelectedDates = next.SelectedDates;
        DefaultSelectedDates = next.DefaultSelectedDates;
        IsSelectedDatesControlled = next.IsSelectedDatesControlled;
        SelectedDatesChanged = next.SelectedDatesChanged;
        RangeStart = next.RangeStart;
        RangeEnd = next.RangeEnd;
        DefaultRangeStart = next.DefaultRangeStart;
        DefaultRangeEnd = next.DefaultRangeEnd;
        IsRangeControlled = next.IsRangeControlled;
        RangeChanged = next.RangeChanged;
        DisplayDate = next.DisplayDate;
        DefaultDisplayDate = next.DefaultDisplayDate;
        DisplayDateChanged = next.DisplayDateChanged;
        DisplayDateStart = next.DisplayDateStart;
        DisplayDateEnd = next.DisplayDateEnd;
        MinYear = next.MinYear;
        MaxYear = next.MaxYear;
        IsTodayHighlighted = next.IsTodayHighlighted;
        FirstDayOfWeek = next.FirstDayOfWeek;
        Culture = next.Culture;
        IsEnabled = next.IsEnabled;
    }
}
