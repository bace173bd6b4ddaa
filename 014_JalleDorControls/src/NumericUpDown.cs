/*
 * Renders a numeric spin-button input that keeps a nullable double in controllable state and
 * registers itself with any surrounding form. While the user types, the raw draft is shown as
 * entered and each parsable keystroke is written to the state. Commit (change, Enter or Tab) then
 * drops the draft and shows the formatted state. Arrow, Page, Home and End keys and the optional
 * spinner buttons go through Step or SetValue, which clamp to Minimum..Maximum. The flags
 * _editing, _editText and _invalid are shared by the handlers and Build, and every step or commit
 * resets them. PropsEqual and AdoptProps cover the same set of public properties.
 */
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls;

public sealed class NumericUpDown : Control
{
    /// <summary>
    /// Holds the committed number: handlers write it through Set, and Build reads it back through
    /// Sync on each render.
    /// </summary>
    private readonly ControllableState<double?> _value = new();
    private readonly FormControlBehavior _form = new();
    /// <summary>
    /// Used both to parse typed text and to format the display, and the setter below replaces null
    /// with the current culture.
    /// </summary>
    private CultureInfo _culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// _editing and _editText carry the user's unformatted draft from OnInput to Commit so Build
    /// can show it; _invalid records that the draft did not parse.
    /// </summary>
    private bool _editing;
    private string? _editText;
    private bool _invalid;

    public double? Value { get; set; }
    public double? DefaultValue { get; set; }
    public Action<double?>? ValueChanged { get; set; }
    /// <summary>
    /// The infinite defaults mean no bound: Clamp leaves that side open and the matching aria
    /// attribute is left out.
    /// </summary>
    public double Minimum { get; set; } = double.NegativeInfinity;
    public double Maximum { get; set; } = double.PositiveInfinity;
    /// <summary>
    /// Step multiplies this by the key's count, so PageUp moves ten increments at once.
    /// </summary>
    public double Increment { get; set; } = 1;
    public bool ShowButtonSpinner { get; set; } = true;
    public string? FormatString { get; set; }
    public CultureInfo Culture
    {
        get => _culture;
        set => _culture = value ?? CultureInfo.CurrentCulture;
    }
    public bool ClipValueToMinMax { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string IncreaseButtonAriaLabel { get; set; } = "Increase";
    public string DecreaseButtonAriaLabel { get; set; } = "Decrease";
    public string? Name { get; set; }
    public bool Required { get; set; }
    public string? RequiredMessage { get; set; }
    public IReadOnlyList<FormValidator>? Validators { get; set; }
    public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    public bool Invalid { get; set; }
    public string? ValidationMessage { get; set; }
    public bool Disabled { get; set; }
    public bool ReadOnly { get; set; }
    public string? Watermark { get; set; }

    /// <summary>
    /// Every rule sits in a cascade layer and inside :where(), which has zero specificity, so app
    /// styles override them; the indicators draw triangles from transparent side borders plus one
    /// currentColor border.
    /// </summary>
    protected override string GlobalStyleSheet => """
        @layer aw-controls-defaults {
          :where(.aw-numeric-updown) {
            display: inline-flex;
            flex-direction: row;
            align-items: stretch;
            box-sizing: border-box;
            min-width: 0;
          }
          :where(.aw-numeric-updown > [part="container"]) {
            display: flex;
            flex-direction: row;
            align-items: center;
            flex: 1 1 auto;
            min-width: 0;
          }
          :where(.aw-numeric-updown [part="input"]) {
            flex: 1 1 auto;
            min-width: 0;
            text-align: end;
          }
          :where(.aw-numeric-updown > [part="spinner"]) {
            display: flex;
            flex-direction: column;
            flex: 0 0 auto;
            align-self: stretch;
          }
          :where(.aw-numeric-updown [part="up"]),
          :where(.aw-numeric-updown [part="down"]) {
            display: flex;
            flex: 1 1 50%;
            align-items: center;
            justify-content: center;
            min-height: 0;
            padding: 0 4px;
            border: 0;
          }
          :where(.aw-numeric-updown [part="indicator"]) {
            width: 0;
            height: 0;
            border-inline: 4px solid transparent;
          }
          :where(.aw-numeric-updown [part="up"] > [part="indicator"]) {
            border-bottom: 5px solid currentColor;
          }
          :where(.aw-numeric-updown [part="down"] > [part="indicator"]) {
            border-top: 5px solid currentColor;
          }
        }
        """;

    protected override Node Build()
    {
        var form = UseFormContext();
        // A null DefaultValue leaves the state empty.
        double? value = _value.Sync(Value is not null, Value, DefaultValue, ValueChanged);
        UseFormControl(
            _form,
            form,
            Name,
            Required,
            RequiredMessage,
            Validators,
            AsyncValidators,
            () => _value.Value,
            value,
            input => _value.Set(FormDouble(input)),
            !IsEnabled || Disabled,
            IsReadOnly || ReadOnly);
        // The state can hold an out-of-range number when ClipValueToMinMax is off, and the display
        // and aria-valuenow show that number. With Minimum 0, Maximum 10 and 15 typed, the box
        // shows 15 after commit, as the state does.
        double? displayedValue = value;
        // The control's own parse failure and the caller's Invalid property both feed the form's
        // decision about showing the error state.
        bool invalid = _invalid || Invalid;
        bool rejected = _form.IsInvalid(invalid);
        string? message = _form.ValidationMessage(invalid, ValidationMessage);

        // While editing, the box shows the draft verbatim so formatting never rewrites what the
        // user is typing; otherwise the state is formatted with Culture and FormatString.
        var input = new Input
        {
            Role = Role.SpinButton,
            Value = _editing ? _editText : Format(displayedValue),
            Placeholder = Watermark,
            ReadOnly = IsReadOnly || ReadOnly,
            Disabled = !IsEnabled || Disabled,
            InputType = "text",
            OnInput = OnInput,
            OnChange = _ => Commit(),
            OnKeyDown = OnKeyDown,
        };
        // The input is plain text, so the user's separators reach TryParse unchanged; inputmode
        // only asks for a decimal keyboard.
        input.Attributes["inputmode"] = "decimal";
        input.Attributes["part"] = "input";
        input.Attributes["role"] = "spinbutton";
        // Aria values use the invariant culture: with Culture de-DE, 1.5 is displayed as 1,5 but
        // aria-valuenow is 1.5.
        input.Attributes["aria-valuemin"] = double.IsNegativeInfinity(Minimum)
            ? null
            : FormatInvariant(Minimum);
        input.Attributes["aria-valuemax"] = double.IsPositiveInfinity(Maximum)
            ? null
            : FormatInvariant(Maximum);
        input.Attributes["aria-valuenow"] = displayedValue is { } present
            ? FormatInvariant(present)
            : null;
        _form.ApplyContract(input, Name, Required, rejected, message);

        var container = new Div { Children = { input }, Attributes = { ["part"] = "container" } };
        var root = new Div { Children = { container } };
        root.Attributes["role"] = "group";
        // An empty string renders a bare data-disabled attribute, and null omits it.
        root.Attributes["data-disabled"] = IsEnabled && !Disabled ? null : string.Empty;
        root.Attributes["data-invalid"] = rejected ? "true" : null;
        if (ShowButtonSpinner)
        {
            // The spinner is hidden from assistive technology and its buttons are out of the tab
            // order, so keyboard users step with the arrow keys on the input.
            var spinner = new Div { Attributes = { ["part"] = "spinner", ["aria-hidden"] = "true" } };
            spinner.Children.Add(SpinButton("up", IncreaseButtonAriaLabel, 1));
            spinner.Children.Add(SpinButton("down", DecreaseButtonAriaLabel, -1));
            root.Children.Add(spinner);
        }
        Div product = Apply(root, "aw-numeric-updown");
        return new Fragment(new NodeList { product, _form.BuildMessage(rejected, message) });
    }

    private UI.Button SpinButton(string part, string label, int direction)
    {
        var indicator = new Span { Attributes = { ["part"] = "indicator", ["aria-hidden"] = "true" } };
        return new UI.Button
        {
            Disabled = !IsEnabled || Disabled || IsReadOnly || ReadOnly,
            Children = { indicator },
            OnClick = e =>
            {
                // A handler that already prevented the click wins; preventing it here marks the
                // click as handled.
                if (e.DefaultPrevented || IsReadOnly) return;
                e.PreventDefault();
                Step(direction);
            },
            Class = "aw-numeric-updown-button",
            AriaLabel = label,
            Attributes = { ["type"] = "button", ["part"] = part, ["tabindex"] = "-1" },
        };
    }

    /// <summary>
    /// Runs on each keystroke: the draft is stored, and a parsable draft is written to the state at
    /// once, clamped only when ClipValueToMinMax is on. With Minimum 0, Maximum 10 and clipping on,
    /// typing 15 stores 10 while the box still shows 15. When the state changes nothing more is
    /// done here; otherwise Invalidate is called so the new draft and _invalid are picked up.
    /// </summary>
    private void OnInput(InputEvent e)
    {
        if (IsReadOnly) return;
        _editing = true;
        _editText = e.Value;
        bool parsed = TryParse(e.Value, out double number);
        _invalid = !parsed;
        if (parsed && _value.Value != number)
        {
            double output = ClipValueToMinMax ? Clamp(number) : number;
            if (_value.Value == output) return;
            _value.Set(output);
            return;
        }
        Invalidate();
    }

    /// <summary>
    /// Ends an edit started by OnInput, clearing the draft first so Build shows the formatted state
    /// again. An unparsable draft is discarded and the last good value reappears; with clipping on,
    /// a parsed draft is clamped once more.
    /// </summary>
    private void Commit()
    {
        if (!_editing) return;
        string? text = _editText;
        _editing = false;
        _editText = null;
        if (!_invalid && TryParse(text ?? string.Empty, out double parsed) && ClipValueToMinMax)
        {
            double clipped = Clamp(parsed);
            if (_value.Value != clipped)
                _value.Set(clipped);
        }
        if (_invalid) _invalid = false;
        Invalidate();
    }

    private void OnKeyDown(KeyEvent e)
    {
        // Any modifier, Shift included, leaves the key to other handlers and the browser.
        if (e.DefaultPrevented || e.Modifiers != KeyModifiers.None) return;
        // Tab is committed but not prevented, so focus still moves on.
        if (e.Key is "Enter" or "Tab")
        {
            Commit();
            return;
        }
        // Counts of increments passed to Step; other keys map to 0 and fall through to the Home
        // and End checks.
        int direction = e.Key switch
        {
            "ArrowUp" => 1,
            "ArrowDown" => -1,
            "PageUp" => 10,
            "PageDown" => -10,
            _ => 0,
        };
        if (direction != 0)
        {
            e.PreventDefault();
            Step(direction);
            return;
        }
        // Home and End act only when the matching bound is finite; they drop any draft and jump
        // straight to that bound.
        if (e.Key == "Home" && IsFinite(Minimum)) { e.PreventDefault(); _editing = false; _editText = null; _invalid = false; SetValue(Minimum); Invalidate(); return; }
        if (e.Key == "End" && IsFinite(Maximum)) { e.PreventDefault(); _editing = false; _editText = null; _invalid = false; SetValue(Maximum); Invalidate(); }
    }

    /// <summary>
    /// Discards any draft, then moves from the current state. An empty state starts from Clamp(0):
    /// with Minimum 5, ArrowUp gives 5 and then 6. The result goes through SetValue, so steps are
    /// clamped even with ClipValueToMinMax off.
    /// </summary>
    private void Step(int increments)
    {
        _editing = false;
        _editText = null;
        _invalid = false;
        double current = _value.Value is { } present ? present : Clamp(0);
        SetValue(current + Increment * increments);
    }

    private void SetValue(double value) => _value.Set(Clamp(value));

    /// <summary>
    /// NaN becomes Minimum when that bound is finite, else 0. When Minimum exceeds Maximum the
    /// value passes through unchanged; otherwise, with Minimum 0 and Maximum 10, 12 becomes 10 and
    /// -3 becomes 0.
    /// </summary>
    private double Clamp(double value)
    {
        if (double.IsNaN(value))
            return IsFinite(Minimum) ? Minimum : 0;
        return Minimum > Maximum ? value : Math.Max(Minimum, Math.Min(Maximum, value));
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Parses with Culture's separators, allowing a sign, thousands separators and an exponent. A
    /// NaN or infinite result fails, so only finite numbers reach the state.
    /// </summary>
    private bool TryParse(string text, out double value) =>
        double.TryParse(
            text,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            Culture,
            out value) && IsFinite(value);

    /// <summary>
    /// Returns null for an empty state, which leaves the box without text so Watermark can show.
    /// </summary>
    private string? Format(double? value)
    {
        if (value is not { } present) return null;
        return string.IsNullOrEmpty(FormatString)
            ? present.ToString(Culture)
            : present.ToString(FormatString, Culture);
    }

    /// <summary>
    /// Converts a value that comes in through the form to the state's type; a non-double goes
    /// through Convert with the invariant culture, so the string "1.5" becomes 1.5 whatever Culture
    /// is.
    /// </summary>
    private static double? FormDouble(object? value) => value switch
    {
        null => null,
        double number => number,
        var other => Convert.ToDouble(other, CultureInfo.InvariantCulture),
    };

    private static string FormatInvariant(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// ValueChanged uses delegate equality, so passing a new lambda on each render counts as a
    /// change.
    /// </summary>
    protected override bool PropsEqual(Component? other) =>
        other is NumericUpDown n &&
        base.PropsEqual(other) &&
        EqualityComparer<double?>.Default.Equals(Value, n.Value) &&
        EqualityComparer<double?>.Default.Equals(DefaultValue, n.DefaultValue) &&
        EqualityComparer<Action<double?>?>.Default.Equals(ValueChanged, n.ValueChanged) &&
        EqualityComparer<double>.Default.Equals(Minimum, n.Minimum) &&
        EqualityComparer<double>.Default.Equals(Maximum, n.Maximum) &&
        EqualityComparer<double>.Default.Equals(Increment, n.Increment) &&
        EqualityComparer<string?>.Default.Equals(FormatString, n.FormatString) &&
        EqualityComparer<CultureInfo>.Default.Equals(Culture, n.Culture) &&
        EqualityComparer<bool>.Default.Equals(ShowButtonSpinner, n.ShowButtonSpinner) &&
        EqualityComparer<bool>.Default.Equals(ClipValueToMinMax, n.ClipValueToMinMax) &&
        EqualityComparer<bool>.Default.Equals(IsReadOnly, n.IsReadOnly) &&
        EqualityComparer<bool>.Default.Equals(IsEnabled, n.IsEnabled) &&
        EqualityComparer<string?>.Default.Equals(Name, n.Name) &&
        EqualityComparer<bool>.Default.Equals(Required, n.Required) &&
        EqualityComparer<string?>.Default.Equals(RequiredMessage, n.RequiredMessage) &&
        EqualityComparer<IReadOnlyList<FormValidator>?>.Default.Equals(Validators, n.Validators) &&
        EqualityComparer<IReadOnlyList<AsyncFormValidator>?>.Default.Equals(AsyncValidators, n.AsyncValidators) &&
        EqualityComparer<bool>.Default.Equals(Invalid, n.Invalid) &&
        EqualityComparer<string?>.Default.Equals(ValidationMessage, n.ValidationMessage) &&
        EqualityComparer<bool>.Default.Equals(Disabled, n.Disabled) && EqualityComparer<bool>.Default.Equals(ReadOnly, n.ReadOnly) &&
        EqualityComparer<string?>.Default.Equals(Watermark, n.Watermark) &&
        EqualityComparer<string>.Default.Equals(IncreaseButtonAriaLabel, n.IncreaseButtonAriaLabel) &&
        EqualityComparer<string>.Default.Equals(DecreaseButtonAriaLabel, n.DecreaseButtonAriaLabel);

    /// <summary>
    /// Copies the same property set that PropsEqual compares, so a new property has to be added to
    /// both.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var n = (NumericUpDown)other;
        Value = n.Value;
        DefaultValue = n.DefaultValue;
        ValueChanged = n.ValueChanged;
        Minimum = n.Minimum;
        Maximum = n.Maximum;
        Increment = n.Increment;
        FormatString = n.FormatString;
        Culture = n.Culture;
        ShowButtonSpinner = n.ShowButtonSpinner;
        ClipValueToMinMax = n.ClipValueToMinMax;
        IsReadOnly = n.IsReadOnly;
        IsEnabled = n.IsEnabled;
        Name = n.Name;
        Required = n.Required;
        RequiredMessage = n.RequiredMessage;
        Validators = n.Validators;
        AsyncValidators = n.AsyncValidators;
        Invalid = n.Invalid;
        ValidationMessage = n.ValidationMessage;
        Disabled = n.Disabled;
        ReadOnly = n.ReadOnly;
        Watermark = n.Watermark;
        IncreaseButtonAriaLabel = n.IncreaseButtonAriaLabel;
        DecreaseButtonAriaLabel = n.DecreaseButtonAriaLabel;
    }
}
