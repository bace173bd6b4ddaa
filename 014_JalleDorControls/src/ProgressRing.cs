/*
 * Renders a circular progress indicator using the same value pipeline as the linear bar: resolve
 * the value, normalize, clamp, take the fraction and the formatted text. Progress is drawn by
 * building SVG markup as a string in a 100 by 100 viewBox and parsing it into an SVG document
 * sized to the pixel diameter. The pixel stroke width is rescaled into viewBox units, so the drawn
 * ring keeps the requested thickness at any diameter. Determinate progress reveals part of an arc
 * through a dash offset. Indeterminate progress draws a fixed quarter arc and relies on the
 * stylesheet's spin animation on the svg part.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A themeable circular progress indicator. The ring is drawn as SVG in the current text color;
/// progress is exposed only on the root through ARIA attributes and <c>data-state</c>.
/// </summary>
public sealed class ProgressRing : Control
{
    /// <summary>
    /// The spin rule hangs off the root's data-indeterminate attribute, set further down, and
    /// rotates the whole svg. The fixed quarter arc therefore appears to travel around the track.
    /// </summary>
    protected override string GlobalStyleSheet =>
        """
        @layer aw-controls-defaults {
          :where(.aw-progress-ring) {
            display: inline-flex;
            flex-direction: row;
            align-items: center;
            gap: 8px;
          }
          :where(.aw-progress-ring [part="svg"]) {
            flex: 0 0 auto;
            color: currentColor;
          }
          :where(.aw-progress-ring[data-indeterminate] [part="svg"]) {
            animation: aw-progress-ring-spin 1s linear infinite;
          }
          :where(.aw-progress-ring [part="progress-text"]) {
            flex: 0 0 auto;
            white-space: nowrap;
            font-variant-numeric: tabular-nums;
          }
        }
        @keyframes aw-progress-ring-spin {
          to { transform: rotate(360deg); }
        }
        """;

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

    /// <summary>Unknown progress: omits <c>aria-valuenow</c>, marks busy, and draws a spinning quarter arc.</summary>
    public bool IsIndeterminate { get; set; }

    /// <summary>Paired percentage text; disabling suppresses valuetext and the visible text part.</summary>
    public bool ShowProgressText { get; set; }

    /// <summary>.NET format producing valuetext and label. Zero renders <c>0%</c> under the default.</summary>
    public string ProgressTextFormat { get; set; } = "{0:0}%";

    /// <summary>Control CSS-pixel diameter. Non-finite or nonpositive values use 40px.</summary>
    public double Diameter { get; set; } = 40d;

    /// <summary>Track stroke-width in CSS pixels. Non-finite or nonpositive values use 4px.</summary>
    public double Thickness { get; set; } = 4d;

    protected override Node Build()
    {
        // Value ?? default supplies 0 only as a placeholder; the HasValue flag decides whether
        // Sync treats the value as controlled.
        var v = _value.Sync(Value.HasValue, Value ?? default, DefaultValue, ValueChanged);
        ProgressMath.NormalizeRange(Minimum, Maximum, out var min, out var max);
        var clamped = ProgressMath.ClampValue(v, min, max);
        var fraction = ProgressMath.Fraction(clamped, min, max);
        var text = ProgressMath.FormatText(ProgressTextFormat, clamped, min, max);

        var root = Apply(new Div { Role = Role.ProgressBar }, "aw-progress-ring");
        root.AriaLabel = AriaLabel;
        root.Attributes["aria-valuemin"] = Number(min);
        root.Attributes["aria-valuemax"] = Number(max);
        // Min, max and now go through this class's three-decimal Number, so 0.12345 is written as
        // "0.123", unlike the linear bar's round-trip formatting.
        root.Attributes["aria-valuenow"] = IsIndeterminate ? null : Number(clamped);
        root.Attributes["aria-valuetext"] = IsIndeterminate || !ShowProgressText ? null : text;
        root.Attributes["aria-busy"] = IsIndeterminate ? "true" : null;
        root.Attributes["data-state"] = IsIndeterminate ? "indeterminate" : "determinate";
        root.Attributes["data-indeterminate"] = IsIndeterminate ? "" : null;

        // The `> 0d` test already rejects NaN, zero, negatives and negative infinity, so every
        // invalid diameter falls back to 40.
        var controlDiameter = Diameter is > 0d and not (double.NaN or double.PositiveInfinity) ? Diameter : 40d;
        // Converts pixels into viewBox units: the default 4px on a 40px ring gives 4 * 100 / 40 =
        // 10 units.
        var thickness = (Thickness is > 0d and not (double.NaN or double.PositiveInfinity) ? Thickness : 4d)
            * 100d / controlDiameter;
        // Half the stroke is subtracted so the stroke's outer edge meets the viewBox edge. With
        // thickness 10, the radius is 45 and the circumference is about 282.743.
        var radius = 50d - thickness / 2d;
        var circumference = 2d * Math.PI * radius;
        var markup = BuildMarkup(fraction, IsIndeterminate, thickness, radius, circumference);
        var svg = new UI.Svg(Svg.SvgDocument.Parse(markup, null))
        {
            Width = (float)controlDiameter,
            Height = (float)controlDiameter,
        };
        svg.Attributes["part"] = "svg";
        svg.Style = "display:block;";
        root.Children.Add(svg);

        if (ShowProgressText && !IsIndeterminate)
        {
            var label = new Div { Children = { new UI.Text(text) } };
            label.Attributes["part"] = "progress-text";
            root.Children.Add(label);
        }

        return root;
    }

    /// <summary>
    /// Both circles share the same geometry. The first is the track, drawn at 0.2 opacity; the
    /// second is the progress arc. rotate(-90 50 50) moves the arc's starting point from the
    /// circle's rightmost point to the top.
    /// </summary>
    private static string BuildMarkup(double fraction, bool indeterminate, double stroke, double radius, double circumference)
    {
        var track =
            "cx=\"50\" cy=\"50\" r=\"" + Number(radius) + "\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"" +
            Number(stroke) + "\"";
        var result =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\">" +
            "<circle " + track + " opacity=\"0.2\"/>";
        if (indeterminate)
        {
            // A dash covering 25% of the circumference, then a 75% gap: with radius 45, that is
            // about 70.686 and 212.058.
            var visible = circumference * 0.25d;
            result += "<circle " + track + " stroke-dasharray=\"" + Number(visible) + " " +
                      Number(circumference - visible) + "\" stroke-linecap=\"round\" transform=\"rotate(-90 50 50)\"/>";
        }
        else
        {
            // One dash as long as the whole circle, shifted by the part not yet done. For fraction
            // 0.25 and circumference about 282.743, the offset is about 212.058, which leaves a
            // quarter arc visible.
            result += "<circle " + track + " stroke-dasharray=\"" + Number(circumference) + "\" stroke-dashoffset=\"" +
                      Number(circumference * (1d - fraction)) + "\" stroke-linecap=\"round\" transform=\"rotate(-90 50 50)\"/>";
        }

        return result + "</svg>";
    }

    /// <summary>
    /// Keeps at most three decimals with the invariant culture, for example 282.74333 → "282.743",
    /// so the markup always uses a period whatever the current culture.
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Diameter and Thickness are compared as given, not after the 40 and 4 fallbacks, so two
    /// invalid values such as 0 and -1 still count as different.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not ProgressRing p || !base.PropsEqual(other))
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
            && EqualityComparer<string>.Default.Equals(ProgressTextFormat, p.ProgressTextFormat)
            && EqualityComparer<double>.Default.Equals(Diameter, p.Diameter)
            && EqualityComparer<double>.Default.Equals(Thickness, p.Thickness);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);

        // The cast is unchecked, so passing any type other than ProgressRing throws
        // InvalidCastException.
        var p = (ProgressRing)other;
        Value = p.Value;
        DefaultValue = p.DefaultValue;
        ValueChanged = p.ValueChanged;
        Minimum = p.Minimum;
        Maximum = p.Maximum;
        IsIndeterminate = p.IsIndeterminate;
        ShowProgressText = p.ShowProgressText;
        ProgressTextFormat = p.ProgressTextFormat;
        Diameter = p.Diameter;
        Thickness = p.Thickness;
    }
}
