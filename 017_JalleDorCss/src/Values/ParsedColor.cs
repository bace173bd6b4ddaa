/*
 * Tagged union over the color forms the parser produces: a WideColor, currentcolor, or a
 * color-mix, light-dark or system-color expression. A byte tag set by the constructor selects the
 * case. The concrete color sits inline in _wide and expressions sit in _expr, and Value and the
 * TryGetValue overloads read them back. The switches dispatch by case to resolve scheme parts,
 * resolve to a wide color, convert to CssColor and serialize. Mix and light-dark expressions hold
 * ParsedColor operands, so these operations recurse through nested expressions.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;
using JalleDor.Foundation;

namespace JalleDor.Css.Values;

[Union]
internal readonly struct ParsedColor : IUnion, IEquatable<ParsedColor>
{
    public static readonly ParsedColor Current = new ParsedColor(default(CurrentColorMarker));

    /// <summary>
    /// Tag 0 is the wide case, so default(ParsedColor) reads as a WideColor holding
    /// default(WideColor).
    /// </summary>
    private const byte TagWide = 0;
    private const byte TagCurrent = 1;
    private const byte TagMix = 2;
    private const byte TagLightDark = 3;
    private const byte TagSystem = 4;

    private readonly byte _tag;
    private readonly WideColor _wide;
    private readonly object _expr;

    public ParsedColor(WideColor wide)
    {
        _tag  = TagWide;
        _wide = wide;
        _expr = null;
    }

    public ParsedColor(CurrentColorMarker a)
    {
        _tag  = TagCurrent;
        _wide = default;
        _expr = null;
    }

    public ParsedColor(CssColorMixExpression mix)
    {
        _tag  = TagMix;
        _wide = default;
        _expr = mix;
    }

    public ParsedColor(CssLightDarkExpression lightDark)
    {
        _tag  = TagLightDark;
        _wide = default;
        _expr = lightDark;
    }

    public ParsedColor(CssSystemColorExpression system)
    {
        _tag  = TagSystem;
        _wide = default;
        _expr = system;
    }

    public static ParsedColor Of(WideColor wide) => new ParsedColor(wide);

    public static ParsedColor Of(CssColorMixExpression mix) => new ParsedColor(mix);

    public static ParsedColor Of(CssLightDarkExpression lightDark) => new ParsedColor(lightDark);

    public static ParsedColor Of(CssSystemColorExpression system) => new ParsedColor(system);

    /// <summary>
    /// Always true, because every instance carries a case, the default one included.
    /// </summary>
    public bool HasValue => true;

    /// <summary>
    /// Boxes the wide color and returns a fresh default marker for currentcolor. For the three
    /// expression tags it returns the stored object.
    /// </summary>
    public object Value => _tag switch {
        TagWide  => _wide,
        TagCurrent  => default(CurrentColorMarker),
        _ => _expr
    };

    public bool TryGetValue(out WideColor value)
    {
        if (_tag == TagWide)
        {
            value = _wide;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// The marker carries no data, so only the tag decides the result.
    /// </summary>
    public bool TryGetValue(out CurrentColorMarker value)
    {
        value = default;
        return _tag == TagCurrent;
    }

    public bool TryGetValue(out CssColorMixExpression value)
    {
        if (_tag == TagMix)
        {
            value = (CssColorMixExpression)_expr;
            return true;
        }

        value = null;
        return false;
    }

    public bool TryGetValue(out CssLightDarkExpression value)
    {
        if (_tag == TagLightDark)
        {
            value = (CssLightDarkExpression)_expr;
            return true;
        }

        value = null;
        return false;
    }

    public bool TryGetValue(out CssSystemColorExpression value)
    {
        if (_tag == TagSystem)
        {
            value = (CssSystemColorExpression)_expr;
            return true;
        }

        value = null;
        return false;
    }

    public bool UsesColorScheme => this switch {
        CssLightDarkExpression => true,
        CssSystemColorExpression => true,
        CssColorMixExpression mix => mix.UsesColorScheme,
        WideColor => false,
        CurrentColorMarker => false
    };

    /// <summary>
    /// A light-dark value counts if either of its branches uses a system color.
    /// </summary>
    public bool UsesSystemColor => this switch {
        CssColorMixExpression mix => mix.UsesSystemColor,
        CssLightDarkExpression lightDark => lightDark.Light.UsesSystemColor || lightDark.Dark.UsesSystemColor,
        CssSystemColorExpression => true,
        WideColor or CurrentColorMarker => false
    };

    /// <summary>
    /// Here light-dark always takes its light branch, and system colors call
    /// CssSystemColors.Resolve with fixed false and null, so results do not depend on scheme. Call
    /// ResolveColorScheme first for scheme-aware values.
    /// </summary>
    public WideColor ResolveWide(Color currentColor) => this switch {
        WideColor wide => wide,
        CurrentColorMarker a => WideColor.FromSrgb(currentColor),
        CssColorMixExpression mix => mix.ResolveWide(currentColor),
        CssLightDarkExpression lightDark => lightDark.Light.ResolveWide(currentColor),
        CssSystemColorExpression system => WideColor.FromSrgb(CssSystemColors.Resolve(system.Color, false, null))
    };

    /// <summary>
    /// The chosen light-dark branch is resolved again, so nested light-dark or mix values inside it
    /// settle too. Wide colors and currentcolor come back unchanged.
    /// </summary>
    public ParsedColor ResolveColorScheme(in ColorSchemeContext context) => this switch {
        CssColorMixExpression mix => mix.ResolveColorScheme(in context),
        CssLightDarkExpression lightDark => (context.Dark ? lightDark.Dark : lightDark.Light).ResolveColorScheme(in context),
        CssSystemColorExpression system => Of(context.System(system.Color)),
        WideColor or CurrentColorMarker => this
    };

    /// <summary>
    /// Wide colors are converted to sRGB for a concrete CssColor. Expressions become deferred
    /// CssColors that share the same expression instance.
    /// </summary>
    public CssColor ToCssColor() => this switch {
        WideColor wide => new CssColor(CssColorMath.ToSrgb(wide)),
        CurrentColorMarker a => CssColor.CurrentColor,
        CssColorMixExpression mix => CssColor.Deferred(mix),
        CssLightDarkExpression lightDark => CssColor.Deferred(lightDark),
        CssSystemColorExpression system => CssColor.Deferred(system)
    };

    /// <summary>
    /// Wide colors print through their sRGB CssColor, which gives rgb() or rgba() text. Expressions
    /// print their stored source text.
    /// </summary>
    public string ToText() => this switch {
        WideColor wide => ToCssColor().ToString(),
        CurrentColorMarker a => "currentcolor",
        CssColorMixExpression mix => mix.Text,
        CssLightDarkExpression lightDark => lightDark.Text,
        CssSystemColorExpression system => system.Text
    };

    /// <summary>
    /// Values in different cases never compare equal. System color expressions compare by
    /// reference, while mix and light-dark compare by their parts.
    /// </summary>
    public bool Equals(ParsedColor o) => (this, o) switch {
        (WideColor a, WideColor b) => a.Equals(b),
        (CurrentColorMarker a, CurrentColorMarker b) => true,
        (CssColorMixExpression a, CssColorMixExpression b) => a.Equals(b),
        (CssLightDarkExpression a, CssLightDarkExpression b) => a.Equals(b),
        (CssSystemColorExpression a, CssSystemColorExpression b) => ReferenceEquals(a, b),
        _ => false
    };

    public override bool Equals(object obj) => obj is ParsedColor p && Equals(p);

    /// <summary>
    /// Every currentcolor hashes to the constant 1, which matches Equals treating all markers as
    /// equal.
    /// </summary>
    public override int GetHashCode() => this switch {
        WideColor a => a.GetHashCode(),
        CurrentColorMarker a => 1,
        CssColorMixExpression a => a.GetHashCode(),
        CssLightDarkExpression a => a.GetHashCode(),
        CssSystemColorExpression a => a.GetHashCode()
    };
}
