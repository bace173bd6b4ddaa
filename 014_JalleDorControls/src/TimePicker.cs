/*
 * Renders a time-of-day selector as side-by-side listbox columns (hour, minute, optional second,
 * and a period column on a 12-hour clock) and turns clicks and keys on their options into a new
 * TimeSpan. Build syncs the stored selection from the props and splits it into fields. It then has
 * BuildColumn emit one button per value, each wired to a column-specific callback that feeds
 * Commit. Commit stores the composed time, may record a pending focus request and invalidates. The
 * next Build consumes that request, attaches _focusRef to the matching option and focuses it in an
 * effect, while FocusNeighbour reads the per-column tab stops recorded by the last Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls
{
    /// <summary>
    /// WinUI's <c>TimePicker</c>: an hour/minute/period selector for a
    /// <see cref="TimeSpan"/> time of day.
    /// </summary>
    /// <remarks>
    /// Rendered as a group of <c>listbox</c> columns (hour, minute, optional second and,
    /// on a 12-hour clock, the period). Each column keeps a single tab stop on its
    /// selected option; Up/Down/Home/End change that column's value and Left/Right move
    /// focus to the neighbouring column.
    /// </remarks>
    public sealed class TimePicker : Control
    {
        /// <summary>
        /// Holds the selected time across builds; Build re-syncs it from the props every time and
        /// Commit writes it through Set.
        /// </summary>
        private readonly ControllableState<TimeSpan?> _selected = new ControllableState<TimeSpan?>();
        /// <summary>
        /// Attached to at most one option per build: the one whose value matches a pending focus
        /// request in its own column.
        /// </summary>
        private readonly Ref<Element> _focusRef = new();
        /// <summary>
        /// Maps each rendered column name to the invariant data-value of its selected option. Build
        /// rebuilds it from empty, so a column that is not rendered (second, period) has no entry.
        /// </summary>
        private readonly Dictionary<string, string> _tabStops = new(StringComparer.Ordinal);

        /// <summary>
        /// Pending focus request, written by Commit (keyboard only) and FocusNeighbour and read
        /// once by the next Build, which clears the flag.
        /// </summary>
        private string? _focusColumn;
        private string? _focusValue;
        private bool _focusRequested;
        /// <summary>
        /// The setter turns null into CurrentCulture, so this field is never null.
        /// </summary>
        private CultureInfo _culture = CultureInfo.CurrentCulture;

        public TimeSpan? SelectedTime { get; set; }

        public TimeSpan? DefaultSelectedTime { get; set; }

        public bool IsSelectedTimeControlled { get; set; }

        public Action<TimeSpan?>? SelectedTimeChanged { get; set; }

        /// <summary>
        /// Only "12HourClock", in any letter case, selects the 12-hour layout; every other string
        /// gives 24 hours.
        /// </summary>
        public string ClockIdentifier { get; set; } = "24HourClock";

        /// <summary>
        /// Passed to TimeMath.MinuteValues; if the current minute is not in that list, WithCurrent
        /// adds it.
        /// </summary>
        public int MinuteIncrement { get; set; } = 1;

        public int SecondIncrement { get; set; } = 1;

        public bool ShowSeconds { get; set; }

        public CultureInfo Culture
        {
            get { return _culture; }
            set { _culture = value ?? CultureInfo.CurrentCulture; }
        }

        public bool IsEnabled { get; set; } = true;

        protected override string? GlobalStyleSheet
        {
            get
            {
                return
                    "@layer aw-controls-defaults {\n" +
                    "  :where(.aw-time-picker) {\n" +
                    "    display: inline-flex;\n" +
                    "    flex-direction: row;\n" +
                    "    align-items: stretch;\n" +
                    "    gap: 2px;\n" +
                    "    min-width: 0;\n" +
                    "  }\n" +
                    "  :where(.aw-time-picker > [part=\"hour\"],\n" +
                    "         .aw-time-picker > [part=\"minute\"],\n" +
                    "         .aw-time-picker > [part=\"second\"],\n" +
                    "         .aw-time-picker > [part=\"period\"]) {\n" +
                    "    display: flex;\n" +
                    "    flex-direction: column;\n" +
                    "    overflow: auto;\n" +
                    "    max-height: 220px;\n" +
                    "    min-width: 52px;\n" +
                    "  }\n" +
                    "  :where(.aw-time-picker [part=\"option\"]) {\n" +
                    "    display: flex;\n" +
                    "    align-items: center;\n" +
                    "    justify-content: flex-start;\n" +
                    "    min-height: 24px;\n" +
                    "    padding: 0 6px;\n" +
                    "    border: 0;\n" +
                    "    background: transparent;\n" +
                    "    color: inherit;\n" +
                    "    font: inherit;\n" +
                    "    text-align: start;\n" +
                    "  }\n" +
                    "  :where(.aw-time-picker [part=\"option\"][data-selected]) {\n" +
                    "    background: color-mix(in srgb, currentColor 16%, transparent);\n" +
                    "  }\n" +
                    "}";
            }
        }

        protected override Node Build()
        {
            CultureInfo culture = Culture;

            // The state counts as controlled when the flag is set or SelectedTime is non-null;
            // DefaultSelectedTime, else midnight, is the fallback handed to Sync.
            TimeSpan? selected = _selected.Sync(
                IsSelectedTimeControlled || SelectedTime != null,
                SelectedTime,
                DefaultSelectedTime ?? default(TimeSpan),
                SelectedTimeChanged);

            // With no selection, the fallback is DefaultSelectedTime and then zero, so the columns
            // always show some time.
            TimeSpan displayed = TimeMath.Normalize(selected ?? DefaultSelectedTime ?? TimeSpan.Zero);
            int hour24;
            int minute;
            int second;
            TimeMath.Split(displayed, out hour24, out minute, out second);

            bool twelveHour = IsTwelveHourClock(ClockIdentifier);
            bool isPm = false;
            // In 12-hour mode the hour shown is converted and isPm is filled in; in 24-hour mode
            // hour24 is shown unchanged and isPm stays false.
            int displayHour = twelveHour ? TimeMath.ToTwelveHour(hour24, out isPm) : hour24;

            Div root = Apply(new Div { Role = Role.Group }, "aw-time-picker");
            root.AriaLabel = AriaLabel ?? "Time";
            root.Attributes["aria-disabled"] = PartProps.Bool(!IsEnabled);
            // The attribute carries an empty value when disabled and null when enabled, matching
            // the data-selected pattern used on options.
            root.Attributes["data-disabled"] = IsEnabled ? (string?)null : "";
            root.Attributes["data-clock"] = twelveHour ? "12" : "24";

            // The tab stops and the focus request are rebuilt for this build. The request is
            // copied into locals and cleared at once so it focuses only once; the effect and focus
            // targets use the copies.
            _tabStops.Clear();
            bool requested = _focusRequested;
            string? column = _focusColumn;
            string? value = _focusValue;
            _focusRequested = false;

            // A 12-hour clock lists 1 to 12; a 24-hour clock lists 0 to 23.
            List<int> hVals = new List<int>(twelveHour ? 12 : 24);
            if (twelveHour)
            {
                for (int i = 1; i <= 12; i++)
                {
                    hVals.Add(i);
                }
            }
            else
            {
                for (int i = 0; i <= 23; i++)
                {
                    hVals.Add(i);
                }
            }
            // Recorded with the invariant culture so it matches the data-value BuildColumn gives
            // this option.
            _tabStops["hour"] = displayHour.ToString(CultureInfo.InvariantCulture);

            root.Children.Add(BuildColumn(
                "hour",
                "Hour",
                hVals,
                displayHour,
                culture,
                requested && column == "hour" ? value : null,
                v => v.ToString(culture),
                (v, focus) => Commit(
                    twelveHour ? TimeMath.ToTwentyFourHour(v, isPm) : v,
                    minute,
                    second,
                    "hour",
                    v.ToString(CultureInfo.InvariantCulture),
                    focus)));

            // Same invariant form as the minute option's data-value, so FocusNeighbour can target
            // the selected minute.
            IReadOnlyList<int> minuteValues = WithCurrent(TimeMath.MinuteValues(MinuteIncrement), minute);
            _tabStops["minute"] = minute.ToString(CultureInfo.InvariantCulture);
            root.Children.Add(BuildColumn(
                "minute",
                "Minute",
                minuteValues,
                minute,
                culture,
                requested && column == "minute" ? value : null,
                v => v.ToString("00", culture),
                (v, focus) => Commit(
                    hour24,
                    v,
                    second,
                    "minute",
                    v.ToString(CultureInfo.InvariantCulture),
                    focus)));

            if (ShowSeconds)
            {
                IReadOnlyList<int> secondValues = WithCurrent(TimeMath.SecondValues(SecondIncrement), second);
                _tabStops["second"] = second.ToString(CultureInfo.InvariantCulture);
                root.Children.Add(BuildColumn(
                    "second",
                    "Second",
                    secondValues,
                    second,
                    culture,
                    requested && column == "second" ? value : null,
                    v => v.ToString("00", culture),
                    (v, focus) => Commit(
                        hour24,
                        minute,
                        v,
                        "second",
                        v.ToString(CultureInfo.InvariantCulture),
                        focus)));
            }

            if (twelveHour)
            {
                // 0 stands for AM and 1 for PM. Labels come from the culture's designators, while
                // data-value and the tab stop use the fixed strings "am" and "pm".
                List<int> periods = new List<int> { 0, 1 };
                _tabStops["period"] = isPm ? "pm" : "am";
                root.Children.Add(BuildColumn(
                    "period",
                    "AM or PM",
                    periods,
                    isPm ? 1 : 0,
                    culture,
                    requested && column == "period" ? value : null,
                    v => v == 0 ? culture.DateTimeFormat.AMDesignator : culture.DateTimeFormat.PMDesignator,
                    (v, focus) => Commit(
                        TimeMath.ToTwentyFourHour(displayHour, v == 1),
                        minute,
                        second,
                        "period",
                        v == 1 ? "pm" : "am",
                        focus)));
            }

            // Runs after rendering when the column, value or request flag changes; focus moves
            // only if a request was consumed and some option took the ref.
            UseEffect(() =>
            {
                if (requested)
                {
                    Element? target = _focusRef.Current;
                    if (target != null)
                    {
                        target.Focus();
                    }
                }

                return null;
            }, column, value, requested);

            return root;
        }

        /// <summary>
        /// Builds one listbox column. Only the selected option has TabIndex 0, so Tab enters each
        /// column once. choose receives the picked value plus whether keyboard focus should follow
        /// it.
        /// </summary>
        private Div BuildColumn(
            string column,
            string label,
            IReadOnlyList<int> values,
            int selectedValue,
            CultureInfo culture,
            string? focusTarget,
            Func<int, string> text,
            Action<int, bool> choose)
        {
            Div list = new Div { Role = Role.ListBox, AriaLabel = label };
            list.Attributes["part"] = column;
            list.Attributes["data-column"] = column;

            for (int i = 0; i < values.Count; i++)
            {
                int v = values[i];
                bool active = v == selectedValue;

                string visible = text(v);
                // Period options use "am"/"pm" and all others the invariant number, the same
                // strings that _tabStops and the focus values hold.
                string option = column == "period"
                    ? (v == 0 ? "am" : "pm")
                    : v.ToString(CultureInfo.InvariantCulture);

                UI.Button element = new UI.Button
                {
                    Role = Role.Option,
                    Disabled = !IsEnabled,
                    TabIndex = active ? 0 : -1,
                    AriaLabel = visible,
                    Children = new NodeList { new UI.Text(visible) },
                };
                element.Attributes["type"] = "button";
                element.Attributes["part"] = "option";
                element.Attributes["data-column"] = column;
                element.Attributes["data-value"] = option;
                element.Attributes["aria-selected"] = PartProps.Bool(active);
                element.Attributes["data-selected"] = active ? "" : (string?)null;
                // Ordinal comparison against the pending target; since focusTarget is null for
                // every other column, the ref lands in one column only.
                if (focusTarget != null && string.Equals(focusTarget, option, StringComparison.Ordinal))
                {
                    element.Ref = _focusRef;
                }

                // A C# for loop shares one i across iterations, so the handler captures this
                // per-iteration copy instead of the final count.
                int capturedIndex = i;
                element.OnClick = e =>
                {
                    if (!e.DefaultPrevented && IsEnabled)
                    {
                        // Clicks pass false, so a mouse pick changes the value without raising a
                        // focus request.
                        choose(v, false);
                    }
                };
                element.OnKeyDown = e => OnOptionKey(e, column, values, capturedIndex, choose);

                list.Children.Add(element);
            }

            return list;
        }

        /// <summary>
        /// Translates keys on an option into a new value in the same column or a move to a
        /// neighbouring column; unlisted keys return without calling PreventDefault.
        /// </summary>
        private void OnOptionKey(
            KeyEvent e,
            string column,
            IReadOnlyList<int> values,
            int index,
            Action<int, bool> choose)
        {
            if (e.DefaultPrevented || !IsEnabled)
            {
                return;
            }

            // Keys combined with Control, Meta or Alt are left unhandled.
            if (e.Modifiers.HasFlag(KeyModifiers.Control) ||
                e.Modifiers.HasFlag(KeyModifiers.Meta) ||
                e.Modifiers.HasFlag(KeyModifiers.Alt))
            {
                return;
            }

            int target;
            switch (e.Key)
            {
                case "ArrowUp":
                    // Targets are indexes into the shown list, which may include an off-ladder
                    // value inserted by WithCurrent.
                    target = index - 1;
                    break;

                case "ArrowDown":
                    target = index + 1;
                    break;

                case "Home":
                    target = 0;
                    break;

                case "End":
                    target = values.Count - 1;
                    break;

                case "ArrowLeft":
                case "ArrowRight":
                    {
                        e.PreventDefault();
                        int direction = e.Key == "ArrowRight" ? 1 : -1;
                        FocusNeighbour(column, direction);
                        return;
                    }

                default:
                    return;
            }

            // Clamp rather than wrap at either end of the column.
            e.PreventDefault();

            // For example, ArrowUp on index 0 gives -1, clamped to 0, so the first value is chosen
            // again.
            if (target < 0)
            {
                target = 0;
            }
            if (target >= values.Count)
            {
                target = values.Count - 1;
            }

            // Passing true makes Commit request focus on the new value, so focus follows the
            // selection after the rebuild.
            choose(values[target], true);
        }

        /// <summary>
        /// Column order is hour, minute, then second and period when present. Moves past either end
        /// are ignored, and the selected option of the neighbour is found through _tabStops from
        /// the last build.
        /// </summary>
        private void FocusNeighbour(string column, int direction)
        {
            List<string> columns = new List<string> { "hour", "minute" };
            if (ShowSeconds)
            {
                columns.Add("second");
            }
            if (IsTwelveHourClock(ClockIdentifier))
            {
                columns.Add("period");
            }

            int index = columns.IndexOf(column);
            if (index < 0)
            {
                return;
            }
            // E.g. Right from minute with seconds hidden on a 12-hour clock lands on period, index
            // 2.
            index += direction;
            if (index < 0 || index >= columns.Count)
            {
                return;
            }

            string next = columns[index];
            string option;
            if (!_tabStops.TryGetValue(next, out option))
            {
                return;
            }

            _focusColumn = next;
            _focusValue = option;
            _focusRequested = true;
            // Only focus moves here; the selected time is unchanged, and Invalidate triggers the
            // build that applies the request.
            Invalidate();
        }

        /// <summary>
        /// Composes the time from 24-hour parts, records focus only for keyboard picks, stores the
        /// value and invalidates so Build reflects it.
        /// </summary>
        private void Commit(int hour, int minute, int second, string focusColumn, string focusValue, bool focus)
        {
            TimeSpan value = TimeMath.Compose(hour, minute, second);

            if (focus)
            {
                _focusColumn = focusColumn;
                _focusValue = focusValue;
                _focusRequested = true;
            }

            _selected.Set(value);
            Invalidate();
        }

        private static bool IsTwelveHourClock(string identifier)
        {
            return string.Equals(identifier, "12HourClock", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the original list when current is present; otherwise it builds a sorted copy,
        /// leaving the input list untouched.
        /// </summary>
        private static IReadOnlyList<int> WithCurrent(IReadOnlyList<int> values, int current)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] == current)
                {
                    return values;
                }
            }

            // A minute such as 07 is not on a 15-minute ladder. Placing it by value keeps
            // the reported time visible without moving any selectable option.
            List<int> extended = new List<int>(values) { current };
            extended.Sort();
            return extended;
        }

        /// <summary>
        /// Any other component type never compares equal; the delegate is compared with delegate
        /// equality and the culture with CultureInfo equality.
        /// </summary>
        protected override bool PropsEqual(Component other)
        {
            TimePicker? that = other as TimePicker;
            if (that == null)
            {
                return false;
            }

            if (!base.PropsEqual(other))
            {
                return false;
            }

            return
                EqualityComparer<TimeSpan?>.Default.Equals(SelectedTime, that.SelectedTime) &&
                EqualityComparer<TimeSpan?>.Default.Equals(DefaultSelectedTime, that.DefaultSelectedTime) &&
                EqualityComparer<bool>.Default.Equals(IsSelectedTimeControlled, that.IsSelectedTimeControlled) &&
                EqualityComparer<Action<TimeSpan?>?>.Default.Equals(SelectedTimeChanged, that.SelectedTimeChanged) &&
                EqualityComparer<string>.Default.Equals(ClockIdentifier, that.ClockIdentifier) &&
                EqualityComparer<int>.Default.Equals(MinuteIncrement, that.MinuteIncrement) &&
                EqualityComparer<int>.Default.Equals(SecondIncrement, that.SecondIncrement) &&
                EqualityComparer<bool>.Default.Equals(ShowSeconds, that.ShowSeconds) &&
                EqualityComparer<CultureInfo>.Default.Equals(Culture, that.Culture) &&
                EqualityComparer<bool>.Default.Equals(IsEnabled, that.IsEnabled);
        }

        /// <summary>
        /// Copies props only; the selection state, tab stops and focus request stay with this
        /// instance. The cast throws if other is not a TimePicker.
        /// </summary>
        protected override void AdoptProps(Component other)
        {
            base.AdoptProps(other);
            TimePicker that = (TimePicker)other;
            SelectedTime = that.SelectedTime;
            DefaultSelectedTime = that.DefaultSelectedTime;
            IsSelectedTimeControlled = that.IsSelectedTimeControlled;
            SelectedTimeChanged = that.SelectedTimeChanged;
            ClockIdentifier = that.ClockIdentifier;
            MinuteIncrement = that.MinuteIncrement;
            SecondIncrement = that.SecondIncrement;
            ShowSeconds = that.ShowSeconds;
            // Goes through the property setter, so a null culture becomes CurrentCulture.
            Culture = that.Culture;
            IsEnabled = that.IsEnabled;
        }
    }
}
