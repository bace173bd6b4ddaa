/*
 * Models an unresolved color-mix() whose two operands are ParsedColor values, with T as the share
 * given to B and AlphaMultiplier scaling the result. Whether the mix depends on color scheme or
 * system colors is computed once from the operands at construction. ResolveWide settles both
 * operands against a current color and blends them with CssColorParser.Mix. ResolveColorScheme
 * resolves only the scheme-dependent parts, then either blends at once or builds a new mix with
 * fresh text.
 */
using System;
using System.Text;
using JalleDor.Css.Syntax;
using JalleDor.Foundation;

namespace JalleDor.Css.Values;

internal sealed class CssColorMixExpression : CssDeferredColor, IEquatable<CssColorMixExpression>
{
    public CssColorMixExpression(
        CssColorSpace space, CssHueInterpolation hue,
        ParsedColor a, ParsedColor b,
        double t, double alphaMultiplier, string text)
    {
        Space           = space;
        Hue             = hue;
        A               = a;
        B               = b;
        T               = t;
        AlphaMultiplier = alphaMultiplier;
        Text            = text;
        UsesColorScheme = a.UsesColorScheme || b.UsesColorScheme;
        UsesSystemColor = a.UsesSystemColor || b.UsesSystemColor;
    }

    public bool UsesColorScheme { get; }

    public bool UsesSystemColor { get; }

    public CssColorSpace Space { get; }

    public CssHueInterpolation Hue { get; }

    public ParsedColor A { get; }

    public ParsedColor B { get; }

    public double T { get; }

    public double AlphaMultiplier { get; }

    public string Text { get; }

    public Color Resolve(Color currentColor) =>
        CssColorMath.ToSrgb(ResolveWide(currentColor));

    /// <summary>
    /// When both operands are concrete after scheme resolution, the mix is computed now. Otherwise
    /// a new expression holds the partly resolved operands, and its text is regenerated from them.
    /// </summary>
    public ParsedColor ResolveColorScheme(in ColorSchemeContext context)
    {
        if (!UsesColorScheme)
        {
            return ParsedColor.Of(this);
        }

        var a = A.ResolveColorScheme(in context);
        var b = B.ResolveColorScheme(in context);
        return a.TryGetValue(out WideColor wa) && b.TryGetValue(out WideColor wb)
            ? ParsedColor.Of(CssColorParser.Mix(in wa, in wb, T, AlphaMultiplier, Space, Hue))
            : ParsedColor.Of(new CssColorMixExpression(Space, Hue, a, b, T, AlphaMultiplier, Serialize(a, b)));
    }

    /// <summary>
    /// Rebuilds color-mix() text from the stored weights, giving a the share (1 − T) and b the
    /// share T, each scaled by total. With T = 0.25 and AlphaMultiplier 0.5, total is 50 and the
    /// text reads a 37.5%, b 12.5%.
    /// </summary>
    private string Serialize(ParsedColor a, ParsedColor b)
    {
        double total = AlphaMultiplier < 1.0 ? AlphaMultiplier * 100.0 : 100.0;
        var sb = new StringBuilder("color-mix(in ");
        sb.Append(SpaceName(Space));
        // The hue method is written only for the polar spaces lch, oklch, hsl and hwb, and it is
        // left out when it is the default shorter.
        if (Hue != CssHueInterpolation.Shorter && (Space is CssColorSpace.Lch or CssColorSpace.Oklch or CssColorSpace.Hsl or CssColorSpace.Hwb))
        {
            sb.Append(Hue switch {
                CssHueInterpolation.Longer => " longer",
                CssHueInterpolation.Increasing => " increasing",
                _ => " decreasing"
            }).Append(" hue");
        }

        sb.Append(", ").Append(a.ToText()).Append(' ').Append(CssSerializer.FormatNumber(Math.Round((1.0 - T) * total, 4))).Append("%, ").Append(b.ToText()).Append(' ').Append(CssSerializer.FormatNumber(Math.Round(T * total, 4))).Append("%)");
        return sb.ToString();
    }

    /// <summary>
    /// Any space not listed, oklab among them, falls to the last arm and prints as oklab.
    /// </summary>
    private static string SpaceName(CssColorSpace space) => space switch {
        CssColorSpace.Srgb        => "srgb",
        CssColorSpace.SrgbLinear  => "srgb-linear",
        CssColorSpace.DisplayP3   => "display-p3",
        CssColorSpace.A98Rgb      => "a98-rgb",
        CssColorSpace.ProphotoRgb => "prophoto-rgb",
        CssColorSpace.Rec2020     => "rec2020",
        CssColorSpace.XyzD50      => "xyz-d50",
        CssColorSpace.XyzD65      => "xyz-d65",
        CssColorSpace.Lab         => "lab",
        CssColorSpace.Lch         => "lch",
        CssColorSpace.Oklch       => "oklch",
        CssColorSpace.Hsl         => "hsl",
        CssColorSpace.Hwb         => "hwb",
        _                         => "oklab"
    };

    internal WideColor ResolveWide(Color currentColor)
    {
        var a = A.ResolveWide(currentColor);
        var b = B.ResolveWide(currentColor);
        return CssColorParser.Mix(in a, in b, T, AlphaMultiplier, Space, Hue);
    }

    /// <summary>
    /// Text is not compared, so two mixes with the same parts but different source spelling are
    /// equal.
    /// </summary>
    public bool Equals(CssColorMixExpression other) =>
        other is not null
        && (ReferenceEquals(this, other)
        || (Space == other.Space
         && Hue == other.Hue
         && T == other.T
         && AlphaMultiplier == other.AlphaMultiplier
         && A.Equals(other.A)
         && B.Equals(other.B)));

    public override bool Equals(object obj) => obj is CssColorMixExpression m && Equals(m);

    /// <summary>
    /// Hashes a subset of the fields Equals compares, leaving out Hue and AlphaMultiplier, so equal
    /// mixes still hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return JalleDor.Foundation.HashCodeCompat.Combine((int)Space, T.GetHashCode(), A.GetHashCode(), B.GetHashCode());
    }
}
