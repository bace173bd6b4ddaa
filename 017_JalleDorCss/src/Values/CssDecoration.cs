/*
 * Immutable value structs for computed text, font, table, SVG and UI color properties. Each pairs
 * a kind or flag with its payload, compares every stored field in Equals, feeds the same fields to
 * HashCodeCompat.Combine, and writes the value back as CSS text in ToString through ValueText and
 * CssSerializer. Keyword kinds keep a Length that ToString ignores. In CssAutoColor and
 * CssScrollbarColor a private flag that is false in the default struct makes default mean auto.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;

namespace JalleDor.Css.Values;

/// <summary>vertical-align: keyword, length or percentage (CSS2 §10.8.1).</summary>
public readonly struct CssVerticalAlign : IEquatable<CssVerticalAlign>
{
    /// <summary>
    /// Equals compares Length even for keyword kinds. A keyword built with a non-default Length is
    /// therefore not equal to the same keyword built with the default.
    /// </summary>
    public CssVerticalAlign(CssVerticalAlignKind kind, LengthPercentage length = default)
    {
        Kind = kind;
        Length = length;
    }

    public CssVerticalAlignKind Kind { get; }
    public LengthPercentage Length { get; }

    public bool Equals(CssVerticalAlign o) => Kind == o.Kind && Length.Equals(o.Length);
    public override bool Equals(object? obj) => obj is CssVerticalAlign o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Length.GetHashCode());
    public static bool operator ==(CssVerticalAlign a, CssVerticalAlign b) => a.Equals(b);
    public static bool operator !=(CssVerticalAlign a, CssVerticalAlign b) => !a.Equals(b);

    /// <summary>
    /// Any kind not listed falls to the Length text. For example, Kind Middle writes "middle"
    /// whatever Length holds.
    /// </summary>
    public override string ToString() => Kind switch
    {
        CssVerticalAlignKind.Baseline => "baseline",
        CssVerticalAlignKind.Sub => "sub",
        CssVerticalAlignKind.Super => "super",
        CssVerticalAlignKind.TextTop => "text-top",
        CssVerticalAlignKind.TextBottom => "text-bottom",
        CssVerticalAlignKind.Middle => "middle",
        CssVerticalAlignKind.Top => "top",
        CssVerticalAlignKind.Bottom => "bottom",
        _ => Length.ToString(),
    };
}
/// <summary>text-indent: &lt;length-percentage&gt; with optional "hanging" and "each-line" keywords.</summary>
public readonly struct CssTextIndent : IEquatable<CssTextIndent>
{
    public CssTextIndent(LengthPercentage length, bool hanging, bool eachLine)
    {
        Length = length;
        Hanging = hanging;
        EachLine = eachLine;
    }

    public LengthPercentage Length { get; }
    public bool Hanging { get; }
    public bool EachLine { get; }

    public bool Equals(CssTextIndent o) => Length.Equals(o.Length) && Hanging == o.Hanging && EachLine == o.EachLine;
    public override bool Equals(object? obj) => obj is CssTextIndent o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(Length.GetHashCode(), Hanging ? 1 : 0, EachLine ? 1 : 0);
    public static bool operator ==(CssTextIndent a, CssTextIndent b) => a.Equals(b);
    public static bool operator !=(CssTextIndent a, CssTextIndent b) => !a.Equals(b);

    /// <summary>
    /// The parts are written in a fixed order: the length first, then " hanging", then "
    /// each-line". With both flags set the result is the length text followed by " hanging
    /// each-line".
    /// </summary>
    public override string ToString() => Length + (Hanging ? " hanging" : "") + (EachLine ? " each-line" : "");
}
/// <summary>tab-size: &lt;number&gt; or &lt;length&gt; (CSS Text 3).</summary>
public readonly struct CssTabSize : IEquatable<CssTabSize>
{
    /// <summary>
    /// isLength picks the serialization: true writes Value with ValueText.Px, false writes it as a
    /// unitless number with ValueText.Number.
    /// </summary>
    public CssTabSize(float value, bool isLength)
    {
        Value = value;
        IsLength = isLength;
    }

    public float Value { get; }
    public bool IsLength { get; }

    public bool Equals(CssTabSize o) => Value == o.Value && IsLength == o.IsLength;
    public override bool Equals(object? obj) => obj is CssTabSize o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(Value.GetHashCode(), IsLength ? 1 : 0);
    public static bool operator ==(CssTabSize a, CssTabSize b) => a.Equals(b);
    public static bool operator !=(CssTabSize a, CssTabSize b) => !a.Equals(b);

    public override string ToString() => IsLength ? ValueText.Px(Value) : ValueText.Number(Value);
}
/// <summary>text-decoration-thickness: keyword (auto|from-font) or length/percentage (CSS Text Decor 4 §2.4).</summary>
public readonly struct CssDecorationThickness : IEquatable<CssDecorationThickness>
{
    /// <summary>
    /// Length is only read in ToString when Kind is neither Auto nor FromFont, but Equals compares
    /// it for every kind.
    /// </summary>
    public CssDecorationThickness(CssDecorationThicknessKind kind, LengthPercentage length = default)
    {
        Kind = kind;
        Length = length;
    }

    public CssDecorationThicknessKind Kind { get; }
    public LengthPercentage Length { get; }

    public bool Equals(CssDecorationThickness o) => Kind == o.Kind && Length.Equals(o.Length);
    public override bool Equals(object? obj) => obj is CssDecorationThickness o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Length.GetHashCode());
    public static bool operator ==(CssDecorationThickness a, CssDecorationThickness b) => a.Equals(b);
    public static bool operator !=(CssDecorationThickness a, CssDecorationThickness b) => !a.Equals(b);

    public override string ToString() => Kind switch
    {
        CssDecorationThicknessKind.Auto => "auto",
        CssDecorationThicknessKind.FromFont => "from-font",
        _ => Length.ToString(),
    };
}
/// <summary>font-feature-settings entry: &lt;string&gt; &lt;integer&gt;?, a value of 1 is omitted when serialized (CSS Fonts 3).</summary>
public readonly struct CssFontFeature : IEquatable<CssFontFeature>
{
    public CssFontFeature(string tag, int value)
    {
        Tag = tag;
        Value = value;
    }

    public string Tag { get; }
    public int Value { get; }

    public bool Equals(CssFontFeature o) => Tag == o.Tag && Value == o.Value;
    public override bool Equals(object? obj) => obj is CssFontFeature o && Equals(o);
    /// <summary>
    /// GetHashCode dereferences Tag, so Tag must not be null; that also rules out
    /// default(CssFontFeature) as a hash key.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(Tag.GetHashCode(), Value);

    /// <summary>
    /// The tag is written as a quoted CSS string. A value of 0 gives the tag followed by " 0". The
    /// invariant culture keeps digits and signs the same under every locale.
    /// </summary>
    public override string ToString() => JalleDor.Css.Syntax.CssSerializer.SerializeString(Tag) + (Value == 1 ? "" : " " + Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
/// <summary>font-variation-settings entry: &lt;string&gt; &lt;number&gt; (CSS Fonts 4).</summary>
public readonly struct CssFontVariation : IEquatable<CssFontVariation>
{
    public CssFontVariation(string tag, float value)
    {
        Tag = tag;
        Value = value;
    }

    public string Tag { get; }
    public float Value { get; }

    public bool Equals(CssFontVariation o) => Tag == o.Tag && Value == o.Value;
    public override bool Equals(object? obj) => obj is CssFontVariation o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(Tag.GetHashCode(), Value.GetHashCode());

    /// <summary>
    /// Unlike font-feature-settings, the number is always written, even when it is 1.
    /// </summary>
    public override string ToString() => JalleDor.Css.Syntax.CssSerializer.SerializeString(Tag) + " " + ValueText.Number(Value);
}
/// <summary>border-spacing: &lt;length&gt;{1,2} (CSS2 §17.6.1).</summary>
public readonly struct CssBorderSpacing : IEquatable<CssBorderSpacing>
{
    /// <summary>
    /// Both values are lengths that ToString writes with ValueText.Px.
    /// </summary>
    public CssBorderSpacing(float horizontal, float vertical)
    {
        Horizontal = horizontal;
        Vertical = vertical;
    }

    public float Horizontal { get; }
    public float Vertical { get; }

    public bool Equals(CssBorderSpacing o) => Horizontal == o.Horizontal && Vertical == o.Vertical;
    public override bool Equals(object? obj) => obj is CssBorderSpacing o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(Horizontal.GetHashCode(), Vertical.GetHashCode());
    public static bool operator ==(CssBorderSpacing a, CssBorderSpacing b) => a.Equals(b);
    public static bool operator !=(CssBorderSpacing a, CssBorderSpacing b) => !a.Equals(b);

    /// <summary>
    /// When both sides are equal a single value is written. For example, (2, 2) gives one px value
    /// and (2, 4) gives two, separated by a space.
    /// </summary>
    public override string ToString() => Horizontal == Vertical ? ValueText.Px(Horizontal) : ValueText.Px(Horizontal) + " " + ValueText.Px(Vertical);
}
/// <summary>SVG paint: fill/stroke &lt;&lt;paint&gt;&gt; = none | context-fill | context-stroke | &lt;color&gt; | url().</summary>
public readonly struct CssSvgPaint : IEquatable<CssSvgPaint>
{
    /// <summary>
    /// Color is read only for the Color kind and Url only for the Url kind, but Equals and
    /// GetHashCode include both for every kind.
    /// </summary>
    public CssSvgPaint(CssSvgPaintKind kind, CssColor color = default, string? url = null)
    {
        Kind = kind;
        Color = color;
        Url = url;
    }

    public CssSvgPaintKind Kind { get; }
    public CssColor Color { get; }
    public string? Url { get; }

    public bool Equals(CssSvgPaint o) => Kind == o.Kind && Color.Equals(o.Color) && Url == o.Url;
    public override bool Equals(object? obj) => obj is CssSvgPaint o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Color.GetHashCode(), Url?.GetHashCode() ?? 0);
    public static bool operator ==(CssSvgPaint a, CssSvgPaint b) => a.Equals(b);
    public static bool operator !=(CssSvgPaint a, CssSvgPaint b) => !a.Equals(b);

    /// <summary>
    /// A null Url serializes as url() around an empty quoted string. The default arm covers
    /// ContextStroke and any kind not listed above.
    /// </summary>
    public override string ToString() => Kind switch
    {
        CssSvgPaintKind.None => "none",
        CssSvgPaintKind.Color => Color.ToString(),
        CssSvgPaintKind.Url => "url(" + JalleDor.Css.Syntax.CssSerializer.SerializeString(Url ?? string.Empty) + ")",
        CssSvgPaintKind.ContextFill => "context-fill",
        _ => "context-stroke",
    };
}
/// <summary>accent-color: auto | &lt;color&gt; (CSS UI 4 §7.2).</summary>
public readonly struct CssAutoColor : IEquatable<CssAutoColor>
{
    /// <summary>
    /// Stays false in default(CssAutoColor), which is how Auto is represented without a separate
    /// kind field.
    /// </summary>
    private readonly bool IsSpecified;

    public CssAutoColor(CssColor color)
    {
        IsSpecified = true;
        Color = color;
    }

    public static CssAutoColor Auto => default;
    public bool IsAuto => !IsSpecified;
    public CssColor Color { get; }

    public bool Equals(CssAutoColor o) => IsSpecified == o.IsSpecified && Color.Equals(o.Color);
    public override bool Equals(object? obj) => obj is CssAutoColor o && Equals(o);
    /// <summary>
    /// Every auto value hashes to 0. Equal values still hash alike, since Equals also requires
    /// matching flags and colors.
    /// </summary>
    public override int GetHashCode() => IsSpecified ? Color.GetHashCode() : 0;
    public static bool operator ==(CssAutoColor a, CssAutoColor b) => a.Equals(b);
    public static bool operator !=(CssAutoColor a, CssAutoColor b) => !a.Equals(b);

    public override string ToString() => IsAuto ? "auto" : Color.ToString();
}
/// <summary>scrollbar-color: auto | &lt;color&gt;{2} thumb track (CSS Scrollbars 1 §3.2).</summary>
public readonly struct CssScrollbarColor : IEquatable<CssScrollbarColor>
{
    /// <summary>
    /// False in default(CssScrollbarColor), so Auto and an unset value are the same struct.
    /// </summary>
    private readonly bool IsSpecified;

    public CssScrollbarColor(CssColor thumb, CssColor track)
    {
        IsSpecified = true;
        Thumb = thumb;
        Track = track;
    }

    public static CssScrollbarColor Auto => default;
    public bool IsAuto => !IsSpecified;
    public CssColor Thumb { get; }
    public CssColor Track { get; }

    public bool Equals(CssScrollbarColor o) => IsSpecified == o.IsSpecified && Thumb.Equals(o.Thumb) && Track.Equals(o.Track);
    public override bool Equals(object? obj) => obj is CssScrollbarColor o && Equals(o);
    /// <summary>
    /// The hash leaves out IsSpecified. Values that Equals treats as equal still hash equal,
    /// because Equals checks the flag as well as both colors.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(Thumb.GetHashCode(), Track.GetHashCode());
    public static bool operator ==(CssScrollbarColor a, CssScrollbarColor b) => a.Equals(b);
    public static bool operator !=(CssScrollbarColor a, CssScrollbarColor b) => !a.Equals(b);

    /// <summary>
    /// String concatenation calls CssColor.ToString on each color, giving the thumb then the track,
    /// separated by a single space.
    /// </summary>
    public override string ToString() => IsAuto ? "auto" : Thumb + " " + Track;
}
