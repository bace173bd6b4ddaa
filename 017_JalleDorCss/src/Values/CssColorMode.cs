/*
 * Hands out one shared CssSystemColorExpression per system color from an array built once, so
 * equality is by reference. ColorSchemeContext then turns a system color into a WideColor for its
 * dark flag and environment by resolving it with CssSystemColors and converting the sRGB result.
 */
using System;
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

internal sealed class CssSystemColorExpression : CssDeferredColor, IEquatable<CssSystemColorExpression>
{
    private CssSystemColorExpression(CssSystemColor color) => Color = color;

    private static CssSystemColorExpression[] Create()
    {
        var values = new CssSystemColorExpression[19];
        // Slot i holds the instance for the color whose byte value is i, so Of only accepts colors
        // with byte values from 0 to 18.
        for (var i = 0; i < values.Length; i++) { values[i] = new CssSystemColorExpression((CssSystemColor)(byte)i); }
        return values;
    }

    /// <summary>System colors are shared instances, one per system color.</summary>
    public static CssSystemColorExpression Of(CssSystemColor color) => s_instances[(byte)color];

    public CssSystemColor Color { get; }
    public string Text => CssSystemColors.NameOf(Color);
    /// <summary>
    /// Reference equality is enough because Of returns the same instance every time for a given
    /// color.
    /// </summary>
    public bool Equals(CssSystemColorExpression? other) => ReferenceEquals(this, other);
    public override bool Equals(object? obj) => ReferenceEquals(this, obj);
    public override int GetHashCode() => 0x5c00 + (byte)Color;

    private static readonly CssSystemColorExpression[] s_instances = Create();
}

internal readonly struct ColorSchemeContext
{
    public ColorSchemeContext(bool dark, CssEnvironment environment)
    {
        Dark = dark;
        Environment = environment;
    }

    public bool Dark { get; }
    public CssEnvironment Environment { get; }
    public WideColor System(CssSystemColor color)
        => WideColor.FromSrgb(CssSystemColors.Resolve(color, Dark, Environment));
}
