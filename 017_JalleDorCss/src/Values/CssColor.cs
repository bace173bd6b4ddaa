/*
 * Represents a CSS color that is either a concrete sRGB Color or a deferred expression:
 * currentcolor, color-mix, light-dark or a system color. A null _expr marks the concrete case, and
 * for deferred colors _value stays default and is ignored. For a scheme-aware final color,
 * ResolveColorScheme settles the scheme-dependent parts and Resolve then supplies the inherited
 * current color. Scheme resolution round-trips through ParsedColor via ToParsed and ToCssColor.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;
using JalleDor.Foundation;

namespace JalleDor.Css.Values;

public readonly partial struct CssColor : IEquatable<CssColor>
{
    public static CssColor CurrentColor => new CssColor((CssDeferredColor)CssDeferredColor.Current);

    public static CssColor Transparent => new CssColor(Color.Transparent);

    private readonly CssDeferredColor _expr;
    private readonly Color _value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssColor(Color value)
    {
        _expr  = null;
        _value = value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private CssColor(CssDeferredColor expr)
    {
        _expr  = expr;
        _value = default;
    }

    internal static CssColor Deferred(CssColorMixExpression mix) =>
        new CssColor((CssDeferredColor)mix);

    internal static CssColor Deferred(CssLightDarkExpression lightDark) =>
        new CssColor((CssDeferredColor)lightDark);

    internal static CssColor Deferred(CssSystemColorExpression system) =>
        new CssColor((CssDeferredColor)system);

    public static CssColor System(CssSystemColor color) =>
        Deferred(CssSystemColorExpression.Of(color));

    public Color Value => _value;

    public bool IsCurrentColor => ReferenceEquals(_expr, CssDeferredColor.Current);

    /// <summary>
    /// True whenever any expression is held, including light-dark, system colors and mixes that
    /// contain no currentcolor.
    /// </summary>
    public bool DependsOnCurrentColor => _expr is not null;

    internal CssDeferredColor DeferredExpr => _expr;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static CssColor FromRaw(CssDeferredColor expr, Color srgb) =>
        expr is null ? new CssColor(srgb) : new CssColor(expr);

    public bool IsSystemColor => _expr is CssSystemColorExpression;

    internal CssColorMixExpression MixExpression => _expr as CssColorMixExpression;

    /// <summary>
    /// Concrete colors are widened from sRGB, and any other expression type reaching here throws
    /// SwitchExpressionException.
    /// </summary>
    internal ParsedColor ToParsed() => _expr switch {
        null => ParsedColor.Of(WideColor.FromSrgb(_value)),
        CssDeferredColor.CurrentColorSentinel => ParsedColor.Current,
        CssColorMixExpression mix => ParsedColor.Of(mix),
        CssLightDarkExpression lightDark => ParsedColor.Of(lightDark),
        CssSystemColorExpression system => ParsedColor.Of(system),
        _ => throw new SwitchExpressionException(_expr)
    };

    internal bool DependsOnColorScheme => _expr switch {
        null => false,
        CssDeferredColor.CurrentColorSentinel => false,
        CssColorMixExpression mix => mix.UsesColorScheme,
        CssLightDarkExpression => true,
        CssSystemColorExpression => true,
        _ => throw new SwitchExpressionException(_expr)
    };

    /// <summary>
    /// Concrete colors and currentcolor never use system colors. Other expressions ask the
    /// ParsedColor form, which inspects both light-dark branches and both mix operands.
    /// </summary>
    internal bool UsesSystemColor => _expr switch {
        null => false,
        CssDeferredColor.CurrentColorSentinel => false,
        _ => ToParsed().UsesSystemColor
    };

    internal CssColor ResolveColorScheme(bool dark)
    {
        ref readonly var self = ref this;
        var context = new ColorSchemeContext(dark, null);
        return self.ResolveColorScheme(in context);
    }

    internal CssColor ResolveColorScheme(in ColorSchemeContext context)
    {
        // Colors with no scheme dependency skip the round trip through ParsedColor and come back
        // as the same value.
        if (!DependsOnColorScheme)
        {
            return this;
        }

        // The result can still be deferred: a mix of currentcolor with a light-dark value comes
        // back as a new mix with regenerated text.
        var parsed = ToParsed().ResolveColorScheme(in context);
        return parsed.ToCssColor();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Color Resolve(Color currentColor)
    {
        if (_expr is not null)
            return ResolveDeferred(currentColor);

        return _value;
    }

    /// <summary>
    /// Here light-dark always takes its light branch, and system colors use fixed resolution
    /// arguments. Call ResolveColorScheme first for a scheme-aware result.
    /// </summary>
    private Color ResolveDeferred(Color currentColor) => _expr switch {
        CssDeferredColor.CurrentColorSentinel => currentColor,
        CssColorMixExpression mix => mix.Resolve(currentColor),
        CssLightDarkExpression or CssSystemColorExpression => CssColorMath.ToSrgb(ToParsed().ResolveWide(currentColor)),
        _ => throw new SwitchExpressionException(_expr)
    };

    /// <summary>
    /// A concrete color compares by value and never equals a deferred one. Deferred colors compare
    /// through the expression's own Equals.
    /// </summary>
    public bool Equals(CssColor other) =>
        _expr is null ? other._expr is null && _value == other._value : Equals(_expr, other._expr);

    public override bool Equals(object obj) => obj is CssColor c && Equals(c);

    public override int GetHashCode() => _expr?.GetHashCode() ?? _value.GetHashCode();

    public static bool operator ==(CssColor a, CssColor b) => a.Equals(b);

    public static bool operator !=(CssColor a, CssColor b) => !a.Equals(b);

    /// <summary>
    /// Deferred colors print their stored source text. Concrete ones print rgb() or rgba() with
    /// channels from 0 to 255.
    /// </summary>
    public override string ToString()
    {
        switch (_expr)
        {
            case CssDeferredColor.CurrentColorSentinel:
                return "currentcolor";
            case CssColorMixExpression mix:
                return mix.Text;
            case CssLightDarkExpression lightDark:
                return lightDark.Text;
            case CssSystemColorExpression system:
                return system.Text;
        }

        var c  = _value;
        var r8 = To8(c.R);
        var g8 = To8(c.G);
        var b8 = To8(c.B);
        if (c.A >= 1f)
        {
            return string.Create(CultureInfo.InvariantCulture, $"rgb({r8}, {g8}, {b8})");
        }

        // Alpha is clamped to 0..1 and rounded to three decimals, so 0.12345 becomes 0.123 and
        // -0.2 becomes 0.
        double a = Math.Round(Math.Max(0.0, Math.Min(1.0, c.A)), 3);
        return string.Create(CultureInfo.InvariantCulture, $"rgba({r8}, {g8}, {b8}, {CssSerializer.FormatNumber(a)})");
    }

    /// <summary>
    /// Clamps a channel to 0..1 and scales it to 0..255. Math.Round rounds halves to even, so 0.5
    /// gives 127.5 and then 128.
    /// </summary>
    private static int To8(float v) =>
        (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
}
