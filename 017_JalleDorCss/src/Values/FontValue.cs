/*
 * Defines the values of font-family and line-height and the number formatting used to print them.
 * A FontFamilyName pairs name text with a generic-family tag, and a FontFamilyList is an ordered,
 * non-empty run of these. Its value equality and hash match the reference-then-contents check of
 * the metrics cache key. LineHeight stores either a multiplier or a pixel length and resolves to
 * pixels from a font size, while ValueText rounds floats to four decimals before serializing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>单个字体族声明：具体字体名或通用族。</summary>
public readonly struct FontFamilyName : IEquatable<FontFamilyName>
{
    /// <summary>构造字体族声明。</summary>
    public FontFamilyName(string name, GenericFontFamily generic)
    {
        // A null name throws, but an empty string is accepted.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Generic = generic;
    }

    /// <summary>字体族名称（通用族亦保留其名称文本）。</summary>
    public string Name { get; }
    /// <summary>通用族（非通用族名时为 <see cref="GenericFontFamily.None"/>）。</summary>
    public GenericFontFamily Generic { get; }
    /// <summary>是否通用族。</summary>
    public bool IsGeneric => Generic != GenericFontFamily.None;

    /// <summary>
    /// Case-sensitive ordinal comparison, and the generic tag must match too, so a quoted name and
    /// the generic keyword with the same text differ.
    /// </summary>
    public bool Equals(FontFamilyName other)
        => Generic == other.Generic && string.Equals(Name, other.Name, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is FontFamilyName o && Equals(o);
    /// <summary>
    /// string.GetHashCode is ordinal, which keeps the hash consistent with the ordinal Equals
    /// above.
    /// </summary>
    public override int GetHashCode()
        => HashCodeCompat.Combine(Name.GetHashCode(), (int)Generic);

    /// <summary>
    /// Generic families print as bare keywords; all other names go through SerializeString, which
    /// keeps them distinct from keywords when printed.
    /// </summary>
    public override string ToString() => IsGeneric ? Name : CssSerializer.SerializeString(Name);

    /// <summary>从小写名称识别通用族。</summary>
    internal static GenericFontFamily ParseGeneric(string lower) => lower switch
    {
        "serif" => GenericFontFamily.Serif,
        "sans-serif" => GenericFontFamily.SansSerif,
        "monospace" => GenericFontFamily.Monospace,
        "cursive" => GenericFontFamily.Cursive,
        "fantasy" => GenericFontFamily.Fantasy,
        "system-ui" => GenericFontFamily.SystemUI,
        "ui-serif" => GenericFontFamily.UISerif,
        "ui-sans-serif" => GenericFontFamily.UISansSerif,
        "ui-monospace" => GenericFontFamily.UIMonospace,
        "ui-rounded" => GenericFontFamily.UIRounded,
        // emoji/math：CSS Fonts 4 起正式支持的显式通用族（分别指定色彩表情字形/数学公式字符渲染）。
        "emoji" => GenericFontFamily.Emoji,
        "math" => GenericFontFamily.Math,
        _ => GenericFontFamily.None,
    };
}

/// <summary>font-family 值：字体族列表（后备链，第一个可用族优先，通用族兜底）。
/// 由装饰层缓存（级联）；按序解析；引用身份带来字体度量缓存命中（设计 §7.5）。</summary>
public sealed class FontFamilyList : IEquatable<FontFamilyList>
{
    /// <summary>构造字体族列表（顺序排列，非空）。</summary>
    public FontFamilyList(IReadOnlyList<FontFamilyName> families)
    {
        // Null and empty input both raise ArgumentException, not ArgumentNullException.
        if (families is null || families.Count == 0)
            throw new ArgumentException("至少需要一个字体族。", nameof(families));
        // The list is stored as given, not copied, so the caller must not change it after
        // construction or equality and hashing will shift.
        Families = families;
    }

    /// <summary>字体族列表（顺序排列，非空）。</summary>
    public IReadOnlyList<FontFamilyName> Families { get; }

    public bool Equals(FontFamilyList? other)
    {
        // Identity fast path, the common case when cascaded styles share one instance.
        if (ReferenceEquals(this, other)) return true;
        if (other is null || other.Families.Count != Families.Count) return false;
        // Comparison is positional, so [serif, monospace] does not equal [monospace, serif].
        for (int i = 0; i < Families.Count; i++)
            if (!Families[i].Equals(other.Families[i])) return false;
        return true;
    }
    public override bool Equals(object? obj) => obj is FontFamilyList o && Equals(o);
    public override int GetHashCode()
    {
        // Seeding with the count and folding in order makes the hash order-sensitive, matching the
        // positional Equals.
        int h = Families.Count;
        foreach (var f in Families) h = HashCodeCompat.Combine(h, f.GetHashCode());
        return h;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Families.Count; i++)
        {
            // Entries are joined with a comma and a space in list order, each in its own ToString
            // form.
            if (i > 0) sb.Append(", ");
            sb.Append(Families[i].ToString());
        }
        return sb.ToString();
    }
}

/// <summary>line-height 值（一等类型，非 string，设计 §3.4/§6.2）。</summary>
public readonly struct LineHeight : IEquatable<LineHeight>
{
    /// <summary>
    /// Internal, so outside code builds values only through Normal, FromNumber and FromPx.
    /// </summary>
    internal LineHeight(LineHeightKind kind, float value)
    {
        Kind = kind;
        Value = value;
    }

    /// <summary>normal（默认，用户代理倍数）。</summary>
    public static LineHeight Normal => default;

    /// <summary>数值倍数（× font-size）。</summary>
    public static LineHeight FromNumber(float number) => new(LineHeightKind.Number, number);

    /// <summary>绝对长度（px，已换算后）。</summary>
    public static LineHeight FromPx(float px) => new(LineHeightKind.Length, px);

    /// <summary>取值形式。</summary>
    public LineHeightKind Kind { get; }

    /// <summary>数值/长度（按 <see cref="Kind"/> 解释）。</summary>
    public float Value { get; }

    /// <summary>解析为绝对像素行高（normal 用 <paramref name="normalFactor"/> 倍数）。</summary>
    public float Resolve(float fontSize, float normalFactor = 1.2f)
        => Kind switch
        {
            LineHeightKind.Number => Value * fontSize,
            LineHeightKind.Length => Value,
            _ => normalFactor * fontSize,
        };

    /// <summary>
    /// The kind is part of equality: Number 1.5 and Length 1.5 are different values.
    /// </summary>
    public bool Equals(LineHeight other)
        => Kind == other.Kind && Value.Equals(other.Value);
    public override bool Equals(object? obj) => obj is LineHeight o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Value.GetHashCode());
    public static bool operator ==(LineHeight a, LineHeight b) => a.Equals(b);
    public static bool operator !=(LineHeight a, LineHeight b) => !a.Equals(b);

    /// <summary>
    /// Any kind other than Number or Length prints as normal, the same cases Resolve treats as
    /// normal.
    /// </summary>
    public override string ToString() => Kind switch
    {
        LineHeightKind.Number => ValueText.Number(Value),
        LineHeightKind.Length => ValueText.Px(Value),
        _ => "normal",
    };
}

/// <summary>值数字格式化辅助（供规范文本输出）。</summary>
public static class ValueText
{
    /// <summary>数字文本（不带单位）。</summary>
    public static string Number(float v)
    {
        // Rounds in double to four decimals with the default to-even midpoint rule, e.g. 1.23456
        // becomes 1.2346.
        var d = Math.Round((double)v, 4);
        // Rounding a tiny negative such as -0.00001 gives -0, which compares equal to 0 and is
        // replaced so it prints as 0.
        return CssSerializer.FormatNumber(d == 0 ? 0 : d);
    }

    /// <summary>像素值文本。</summary>
    public static string Px(float v) => Number(v) + "px";

    /// <summary>百分比文本。</summary>
    public static string Percent(float v) => Number(v) + "%";

    /// <summary>整数文本。</summary>
    public static string Integer(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>时间文本（ms → s）。</summary>
    public static string Time(float ms) => ms == -1f ? "auto" : Number(ms / 1000f) + "s";
}
