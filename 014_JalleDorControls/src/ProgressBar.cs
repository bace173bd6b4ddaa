/*
 * Renders a linear progress indicator. Each Build resolves the current value, normalizes the range
 * and clamps the value with ProgressMath, then writes the result twice: as ARIA and data
 * attributes on a progressbar-role root, and as an inline width on an indicator div nested in a
 * track div. In indeterminate mode the inline width is left out so the stylesheet's animated 30%
 * segment takes over, and the text label is not shown. PropsEqual and AdoptProps walk the same
 * property list, so any new property has to be added to both.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A themeable progress bar. Determinate state reads as
/// <c>[part="indicator"][data-state="determinate"]</c> with its inset driven by an inline width;
/// indeterminate state adds <c>data-indeterminate</c> and a neutral 30-percent segment. The
/// optional label shows the formatted progress text.
/// </summary>
public sealed class ProgressBar : Control
{
    /// <summary>
    /// Every default rule sits inside :where and a cascade layer, so it has zero specificity and
    /// application styles override it. The keyframes move the segment from margin-left -30% to
    /// 100%, so it enters fully from the left and leaves fully on the right, and the track's
    /// overflow: hidden clips it at both ends.
    /// </summary>
    protected override string GlobalStyleSheet =>
        """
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

    /// <summary>
    /// Sync gets whether Value is set, the controlled value, the default and the change callback,
    /// and returns the value to render on this pass.
    /// </summary>
    private readonly ControllableState<double> _value = new();

    /// <summary>Controlled value. Null leaves the value uncontrolled.</summary>
    public double? Value { get; set; }

    /// <summary>Initial uncontrolled value.</summary>
    public double DefaultValue { get; set; }

    /// <summary>Notified when the value changes.</summary>
    public Action<double>? ValueChanged { get; set; }

    /// <summary>Lower bound. Maximum below minimum is normalized; non-finite falls back.</summary>
    public double Minimum { get; set; }

    /// <summary>Upper bound; defaults to <c>100</c>.</summary>
    public double Maximum { get; set; } = 100d;

    /// <summary>Unknown progress: omits <c>aria-valuenow</c>, marks busy, and selects the animated segment.</summary>
    public bool IsIndeterminate { get; set; }

    /// <summary>Paired percentage text; disabling suppresses valuetext and the visible text part.</summary>
    public bool ShowProgressText { get; set; }

    /// <summary>.NET format producing valuetext and label. Zero renders <c>0%</c> under the default.</summary>
    public string ProgressTextFormat { get; set; } = "{0:0}%";

    protected override Node Build()
    {
        // When Value is null, `Value ?? default` passes 0, and the HasValue flag is what tells
        // this apart from a controlled value of 0.
        var v = _value.Sync(Value.HasValue, Value ?? default, DefaultValue, ValueChanged);
        // Example: Minimum 200 and Maximum 0 swap to 0..200. A value of 250 then clamps to 200,
        // giving fraction 1 and the text "100%"; a value of 50 gives fraction 0.25 and "25%" under
        // the default format.
        ProgressMath.NormalizeRange(Minimum, Maximum, out var min, out var max);
        var clamped = ProgressMath.ClampValue(v, min, max);
        var fraction = ProgressMath.Fraction(clamped, min, max);
        var text = ProgressMath.FormatText(ProgressTextFormat, clamped, min, max);

        var root = Apply(new Div { Role = Role.ProgressBar }, "aw-progressbar");
        root.AriaLabel = AriaLabel;
        root.Attributes["aria-valuemin"] = Number(min);
        root.Attributes["aria-valuemax"] = Number(max);
        // Indeterminate progress has no current number, so aria-valuenow becomes null, while the
        // min and max are still written.
        root.Attributes["aria-valuenow"] = IsIndeterminate ? null : Number(clamped);
        root.Attributes["aria-valuetext"] = IsIndeterminate || !ShowProgressText ? null : text;
        root.Attributes["aria-busy"] = IsIndeterminate ? "true" : null;
        root.Attributes["data-state"] = IsIndeterminate ? "indeterminate" : "determinate";
        root.Attributes["data-indeterminate"] = IsIndeterminate ? "" : null;

        var track = new Div();
        track.Attributes["part"] = "track";
        var indicator = new Div();
        indicator.Attributes["part"] = "indicator";
        // The stylesheet's indeterminate rule matches on the indicator's own data-state, not the
        // root's, so this value must stay in step with the root's data-state.
        indicator.Attributes["data-state"] = IsIndeterminate ? "indeterminate" : "determinate";
        // An inline width would override the 30% rule, so indeterminate gets an empty style.
        // Determinate gets, for example, fraction 0.25 → "width:25%;".
        indicator.Style = IsIndeterminate ? "" : $"width:{Percent(fraction)};";
        track.Children.Add(indicator);

        root.Children.Add(track);

        // The same condition that nulls aria-valuetext above, so the visible text and the
        // accessible text are present together.
        if (ShowProgressText && !IsIndeterminate)
        {
            var label = new Div { Children = { new UI.Text(text) } };
            label.Attributes["part"] = "progress-text";
            root.Children.Add(label);
        }

        return root;
    }

    /// <summary>
    /// Whole values below 1e15 in magnitude print through a long cast, so 100.0 gives "100" with no
    /// decimal point; the bound keeps that cast inside long's range. Other values use round-trip
    /// "R", so 12.5 gives "12.5". The invariant culture keeps the separator a period in every
    /// locale.
    /// </summary>
    private static string Number(double value)
    {
        return value == Math.Truncate(value) && Math.Abs(value) < 1e15
            ? ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps up to three decimals with the invariant culture, so CSS always gets a period: 0.123456
    /// → "12.346%", and 0.5 → "50%".
    /// </summary>
    private static string Percent(double fraction) =>
        (fraction * 100d).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Compares the raw properties, not the normalized range, so Minimum 0/Maximum 100 and Minimum
    /// 100/Maximum 0 count as different props even though they render the same.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not ProgressBar p || !base.PropsEqual(other))
        {
            return false;
        }

        return EqualityComparer<double?>.Default.Equals(Value, p.Value)
            && EqualityComparer<double>.Default.Equals(DefaultValue, p.DefaultValue)
            && EqualityComparer<Action<double>?>.Default.Equals(ValueChanged, p.ValueChanged)
            && EqualityComparer<double>.Default.Equals(Minimum, p.Minimum)
            && EqualityComparer<double>.Default.Equals(Maximum, p.Maximum)
            && EqualityComparer<bool>.Default.Equals(IsIndeterminate, p.IsIndeterminate)
            && EqualityComparer<bool>.Default.Equals(ShowProgressText, p.ShowProgressText)
            && EqualityComparer<string>.Default.Equals(ProgressTextFormat, p.ProgressTextFormat);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);

        // The cast is unchecked, so an argument of any other type throws InvalidCastException.
        var p = (ProgressBar)other;
        Value = p.Value;
        DefaultValue = p.DefaultValue;
        ValueChanged = p.ValueChanged;
        Minimum = p.Minimum;
        Maximum = p.Maximum;
        IsIndeterminate = p.IsIndeterminate;
        ShowProgressText = p.ShowProgressText;
        ProgressTextFormat = p.ProgressTextFormat;
    }
}
