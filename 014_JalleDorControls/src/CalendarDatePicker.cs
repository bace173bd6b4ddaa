/*
 * Renders a date field made of a text input and a toggle button, with a popup calendar anchored
 * under them. Build reconciles the selected date and the open state with their controllable props.
 * It then picks the input text from the Text prop, an in-progress edit, the formatted selection or
 * DefaultText, in that order. Typed text is buffered in the edit fields and becomes a date only on
 * submit or change, parsed with the same pattern used for display. Escape, Alt+ArrowDown, the
 * button, popup dismissal and the calendar's own selection all drive the shared open state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using JalleDor.Platform;
using UI = JalleDor.UI;

namespace JalleDor.Controls
{
    /// <summary>
    /// Date text input + calendar popup; the date value is controllable.
    /// </summary>
    public sealed class CalendarDatePicker : Control
    {
        /// <summary>
        /// Hold the selection and popup state that Build syncs each render against the public
        /// props; handlers change them only through Set.
        /// </summary>
        private readonly ControllableState<DateTime?> _selectedDate = new();
        private readonly ControllableState<bool> _open = new();
        /// <summary>
        /// Bound to the field div, so the popup positions against the input and the button
        /// together.
        /// </summary>
        private readonly Ref<Element> _anchor = new();
        /// <summary>
        /// Backing field for Culture; the setter replaces null with the current culture, so this is
        /// never null.
        /// </summary>
        private CultureInfo _culture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Edit buffer: while _editing is set, the input shows _editText instead of the formatted
        /// date, and _invalid drives aria-invalid. OnInput fills all three; Commit, Escape and a
        /// calendar pick clear all three together.
        /// </summary>
        private bool _editing;
        private string? _editText;
        private bool _invalid;

        public DateTime? SelectedDate { get; set; }
        public DateTime? DefaultSelectedDate { get; set; }
        public bool IsSelectedDateControlled { get; set; }
        public Action<DateTime?>? SelectedDateChanged { get; set; }

        public string? Text { get; set; }
        public string? DefaultText { get; set; }
        public Action<string>? TextChanged { get; set; }

        public bool? IsDropDownOpen { get; set; }
        public bool DefaultIsDropDownOpen { get; set; }
        public Action<bool>? DropDownOpenChanged { get; set; }

        public CalendarDatePickerFormat DateFormat { get; set; }
        public string? Format { get; set; }
        public string? CustomDateFormatString { get; set; }
        public CultureInfo Culture { get => _culture; set => _culture = value ?? CultureInfo.CurrentCulture; }

        public string? Watermark { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsEnabled { get; set; } = true;
        public DateTime? DisplayDateStart { get; set; }
        public DateTime? DisplayDateEnd { get; set; }
        public int MinYear { get; set; } = 1900;
        public int MaxYear { get; set; } = 2100;
        public DayOfWeek? FirstDayOfWeek { get; set; }
        public bool IsTodayHighlighted { get; set; } = true;
        /// <summary>
        /// The rules sit in a cascade layer and inside :where(), which has zero specificity, so any
        /// consumer style for these parts overrides them.
        /// </summary>
        protected override string? GlobalStyleSheet => """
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

        protected override UI.Node Build()
        {
            CultureInfo culture = Culture;
            // The selection counts as controlled when the flag is set or whenever SelectedDate has
            // a value, so passing a date alone pins it.
            DateTime? selected = _selectedDate.Sync(IsSelectedDateControlled ? true : SelectedDate.HasValue,
                SelectedDate, DefaultSelectedDate, SelectedDateChanged);
            // A disabled picker renders closed even while the stored open state is still true.
            bool open = _open.Sync(IsDropDownOpen, DefaultIsDropDownOpen, DropDownOpenChanged) && IsEnabled;
            // A non-null Text always wins, then the raw edit text, then the formatted selection;
            // DefaultText shows only with no edit and no selection. With Text null, no edit and a
            // selection, the text comes from FormatDate in the given culture.
            string text = Text ?? (_editing ? _editText ?? "" : selected is DateTime value ? FormatDate(value, culture) : DefaultText ?? "");

            var root = Apply(new Div { Role = Role.Group }, className: "aw-calendar-date-picker");
            root.AriaLabel = AriaLabel ?? "Date";

            Input input = new()
            {
                Role = Role.TextBox,
                Value = text,
                Placeholder = Watermark,
                ReadOnly = IsReadOnly,
                Disabled = !IsEnabled,
                OnInput = e => OnInput(e),
                OnSubmit = _ => Commit(),
                OnChange = _ => Commit(),
                OnKeyDown = e => OnKeyDown(e, open)
            };
            input.Attributes["part"] = "input";
            // Set to "true" only while the current edit text fails to parse, otherwise assigned
            // null.
            input.Attributes["aria-invalid"] = _invalid ? "true" : null;

            UI.Button trigger = new()
            {
                Disabled = !IsEnabled,
                AriaLabel = "Open calendar",
                Children = [new UI.Text("▾")]
            };
            trigger.Attributes["type"] = "button";
            trigger.Attributes["part"] = "button";
            trigger.Attributes["aria-haspopup"] = "dialog";
            trigger.Attributes["aria-expanded"] = PartProps.Bool(open);
            // Toggles from the rendered open value; a handler that already called PreventDefault
            // suppresses the toggle.
            trigger.OnClick = e =>
            {
                if (!e.DefaultPrevented && IsEnabled)
                    _open.Set(!open);
            };

            Div field = new() { Children = [input, trigger], Ref = _anchor };
            field.Attributes["part"] = "field";

            // Starts from the picker's resolved selection and reports picks back through
            // OnCalendarSelect, which also closes the popup.
            Calendar calendar = new()
            {
                SelectedDate = selected,
                DefaultSelectedDate = selected ?? DefaultSelectedDate,
                IsSelectedDateControlled = IsSelectedDateControlled,
                SelectedDateChanged = OnCalendarSelect,
                DisplayDateStart = DisplayDateStart,
                DisplayDateEnd = DisplayDateEnd,
                MinYear = MinYear,
                MaxYear = MaxYear,
                FirstDayOfWeek = FirstDayOfWeek,
                IsTodayHighlighted = IsTodayHighlighted,
                Culture = culture,
                IsEnabled = IsEnabled
            };
            Popup popup = new()
            {
                Anchor = _anchor,
                IsOpen = open,
                IsOpenChanged = value => _open.Set(value),
                Side = Side.Bottom,
                Align = PopperAlign.Start,
                SideOffset = 4,
                AutoFocus = true,
                Content = calendar
            };
            root.Children.Add(field);
            root.Children.Add(popup);
            return root;
        }

        /// <summary>
        /// Ignored when read-only or disabled. Stores the raw text, flags it invalid if
        /// TryParseDate rejects it, and reports it through TextChanged without touching the
        /// selection; Invalidate rebuilds so the input shows the buffer.
        /// </summary>
        private void OnInput(InputEvent e)
        {
            if (IsReadOnly || !IsEnabled)
                return;
            _editing = true;
            _editText = e.Value;
            _invalid = !TryParseDate(e.Value, out _);
            TextChanged?.Invoke(e.Value);
            Invalidate();
        }

        /// <summary>
        /// Acts only after an edit on a writable field. Both branches drop the edit buffer, so a
        /// rejected entry, including an empty one, falls back to showing the current selection or
        /// DefaultText.
        /// </summary>
        private void Commit()
        {
            if (!_editing || IsReadOnly)
                return;
            string text = _editText ?? "";
            if (TryParseDate(text, out DateTime date))
            {
                _editing = false;
                _editText = null;
                _invalid = false;
                // Compares by calendar day against the current value, so re-entering the day
                // already selected raises no change.
                if (_selectedDate.Value?.Date != date)
                    _selectedDate.Set(date);
            }
            else
            {
                _editing = false;
                _editText = null;
                _invalid = false;
            }
            Invalidate();
        }

        /// <summary>
        /// Escape first closes an open popup and only when closed discards an in-progress edit;
        /// Alt+ArrowDown opens the popup when enabled. Each handled case calls PreventDefault, and
        /// an event already prevented is skipped entirely.
        /// </summary>
        private void OnKeyDown(KeyEvent e, bool open)
        {
            if (e.DefaultPrevented)
                return;
            if (e.Key == "Escape")
            {
                if (open)
                {
                    e.PreventDefault();
                    _open.Set(false);
                }
                else if (_editing)
                {
                    e.PreventDefault();
                    _editing = false;
                    _editText = null;
                    _invalid = false;
                    Invalidate();
                }
            }
            else if (e.Key == "ArrowDown" && (e.Modifiers & KeyModifiers.Alt) != 0 && IsEnabled)
            {
                e.PreventDefault();
                _open.Set(true);
            }
        }

        /// <summary>
        /// Clears any edit first so the next build shows the formatted pick, then stores the date
        /// and closes the popup.
        /// </summary>
        private void OnCalendarSelect(DateTime? date)
        {
            _editing = false;
            _editText = null;
            _invalid = false;
            _selectedDate.Set(date);
            _open.Set(false);
        }

        private string FormatDate(DateTime value, CultureInfo culture) =>
            DateText.Format(value, culture, FormatPattern(culture));

        /// <summary>
        /// A non-empty Format wins. Otherwise Long uses the culture's long date pattern, Custom
        /// uses CustomDateFormatString, and any other value yields null, leaving the choice to
        /// DateText.
        /// </summary>
        private string? FormatPattern(CultureInfo culture)
        {
            if (!string.IsNullOrEmpty(Format))
                return Format;
            return DateFormat == CalendarDatePickerFormat.Long ? culture.DateTimeFormat.LongDatePattern
                : DateFormat == CalendarDatePickerFormat.Custom ? CustomDateFormatString
                : null;
        }

        private bool TryParseDate(string? text, out DateTime value)
        {
            value = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            CultureInfo culture = Culture;
            string? pattern = FormatPattern(culture);
            // && binds tighter than ||: an exact parse against the display pattern is tried first.
            // When there is no pattern or it fails, a culture-based parse is the fallback, so
            // input in another form the culture recognises is still accepted.
            return !string.IsNullOrEmpty(pattern) && DateText.TryParseExact(text, culture, pattern, out value)
                || DateText.TryParse(text, culture, out value);
        }

        /// <summary>
        /// Equal only when other is a CalendarDatePicker, the base comparison agrees and every
        /// public property matches; callbacks are compared through the delegates' own Equals.
        /// </summary>
        protected override bool PropsEqual(Component other) =>
            other is CalendarDatePicker c && base.PropsEqual(other) &&
            EqualityComparer<DateTime?>.Default.Equals(SelectedDate, c.SelectedDate) &&
            EqualityComparer<DateTime?>.Default.Equals(DefaultSelectedDate, c.DefaultSelectedDate) &&
            EqualityComparer<bool>.Default.Equals(IsSelectedDateControlled, c.IsSelectedDateControlled) &&
            EqualityComparer<Action<DateTime?>?>.Default.Equals(SelectedDateChanged, c.SelectedDateChanged) &&
            EqualityComparer<string?>.Default.Equals(Text, c.Text) &&
            EqualityComparer<string?>.Default.Equals(DefaultText, c.DefaultText) &&
            EqualityComparer<Action<string>?>.Default.Equals(TextChanged, c.TextChanged) &&
            EqualityComparer<bool?>.Default.Equals(IsDropDownOpen, c.IsDropDownOpen) &&
            EqualityComparer<bool>.Default.Equals(DefaultIsDropDownOpen, c.DefaultIsDropDownOpen) &&
            EqualityComparer<Action<bool>?>.Default.Equals(DropDownOpenChanged, c.DropDownOpenChanged) &&
            EqualityComparer<CalendarDatePickerFormat>.Default.Equals(DateFormat, c.DateFormat) &&
            EqualityComparer<string?>.Default.Equals(Format, c.Format) &&
            EqualityComparer<string?>.Default.Equals(CustomDateFormatString, c.CustomDateFormatString) &&
            EqualityComparer<CultureInfo>.Default.Equals(Culture, c.Culture) &&
            EqualityComparer<string?>.Default.Equals(Watermark, c.Watermark) &&
            EqualityComparer<bool>.Default.Equals(IsReadOnly, c.IsReadOnly) &&
            EqualityComparer<bool>.Default.Equals(IsEnabled, c.IsEnabled) &&
            EqualityComparer<DateTime?>.Default.Equals(DisplayDateStart, c.DisplayDateStart) &&
            EqualityComparer<DateTime?>.Default.Equals(DisplayDateEnd, c.DisplayDateEnd) &&
            EqualityComparer<int>.Default.Equals(MinYear, c.MinYear) &&
            EqualityComparer<int>.Default.Equals(MaxYear, c.MaxYear) &&
            EqualityComparer<DayOfWeek?>.Default.Equals(FirstDayOfWeek, c.FirstDayOfWeek) &&
            EqualityComparer<bool>.Default.Equals(IsTodayHighlighted, c.IsTodayHighlighted);

        protected override void AdoptProps(Component other)
        {
            base.AdoptProps(other);
            // The cast throws if other is not a CalendarDatePicker; the copy covers the same
            // properties PropsEqual compares.
            var c = (CalendarDatePicker)other;
            SelectedDate = c.SelectedDate;
            DefaultSelectedDate = c.DefaultSelectedDate;
            IsSelectedDateControlled = c.IsSelectedDateControlled;
            SelectedDateChanged = c.SelectedDateChanged;
            Text = c.Text;
            DefaultText = c.DefaultText;
            TextChanged = c.TextChanged;
            IsDropDownOpen = c.IsDropDownOpen;
            DefaultIsDropDownOpen = c.DefaultIsDropDownOpen;
            DropDownOpenChanged = c.DropDownOpenChanged;
            DateFormat = c.DateFormat;
            Format = c.Format;
            CustomDateFormatString = c.CustomDateFormatString;
            // Goes through the setter, so a null culture becomes the current culture.
            Culture = c.Culture;
            Watermark = c.Watermark;
            IsReadOnly = c.IsReadOnly;
            IsEnabled = c.IsEnabled;
            DisplayDateStart = c.DisplayDateStart;
            DisplayDateEnd = c.DisplayDateEnd;
            MinYear = c.MinYear;
            MaxYear = c.MaxYear;
            FirstDayOfWeek = c.FirstDayOfWeek;
            IsTodayHighlighted = c.IsTodayHighlighted;
        }
    }
}
