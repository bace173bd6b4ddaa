/*
 * Holds the two branches of a light-dark() color plus its source text, and
 * ParsedColor.ResolveColorScheme picks which branch applies.
 */
using System;
using JalleDor.Foundation;

namespace JalleDor.Css.Values;

internal sealed class CssLightDarkExpression : CssDeferredColor, IEquatable<CssLightDarkExpression>
{
    public CssLightDarkExpression(ParsedColor light, ParsedColor dark, string text)
    {
        Light = light;
        Dark  = dark;
        Text  = text;
    }

    public ParsedColor Light { get; }

    public ParsedColor Dark { get; }

    public string Text { get; }

    /// <summary>
    /// Equality ignores Text and compares both branches, and the hash combines the two branches
    /// with the constant 3.
    /// </summary>
    public bool Equals(CssLightDarkExpression other) =>
        other is not null
        && (ReferenceEquals(this, other)
        || (Light.Equals(other.Light) && Dark.Equals(other.Dark)));

    public override bool Equals(object obj) => obj is CssLightDarkExpression m && Equals(m);

    public override int GetHashCode() => HashCodeCompat.Combine(Light.GetHashCode(), Dark.GetHashCode(), 3);
}
