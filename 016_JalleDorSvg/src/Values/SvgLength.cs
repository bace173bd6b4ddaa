using System;
using System.Runtime.CompilerServices;
using JalleDor.Foundation;

namespace JalleDor.Svg.Values;

/// <summary>A coordinate: a number with an optional unit identifier (SVG 1.1 8.1.1).</summary>
/// <remarks>Percentages resolve later against a viewport; unit conversion is fixed (1 in == 96 px);
/// em and ex resolve against the font-size the caller passes. Not a computed layout length:
/// resolution lives in the renderer.</remarks>
internal readonly struct SvgLength
{
  public SvgLength(float value, SvgUnit unit)
  {
    Value = value;
    Unit = unit;
  }

  public float Value { get; }
  public SvgUnit Unit { get; }
  public bool IsPercent
  {
    get
    {
      return Unit == SvgUnit.Percent;
    }
  }

  /// <summary>Parses a whole-string length.</summary>
  /// <remarks>The recognized units are % px pt pc mm cm in q em ex rem; any other unit rejects the
  /// value, as do NaN and Infinity.</remarks>
  public static bool TryParse(string? text, out SvgLength length)
  {
    length = default;
    if (text is null) return false;

    var s = text.AsSpan();
    int i = 0;
    SvgNumber.SkipWsp(s, ref i);
    if (!TryScan(s, ref i, out length)) return false;
    SvgNumber.SkipWsp(s, ref i);
    // Anything other than whitespace after the unit rejects the string.
    return i == s.Length;
  }

  /// <summary>Scans one length token starting at <paramref name="pos"/>.</summary>
  public static bool TryScan(ReadOnlySpan<char> s, ref int pos, out SvgLength length)
  {
    length = default;
    int i = pos;

    // An overflowing number such as "1e400" scans to Infinity and is rejected here.
    if (!SvgNumber.TryScan(s, ref i, out float value) || !SvgNumber.IsFinite(value))
      return false;

    SvgUnit unit = SvgUnit.None;
    if (i < s.Length && s[i] == '%')
    {
      unit = SvgUnit.Percent;
      i++;
    }
    else
    {
      // The number scan leaves an 'e' that has no digits after it, so "2em" reaches this point
      // with "em" as its unit.
      int end = i;
      while (end < s.Length && char.IsAsciiLetter(s[end])) end++;
      // The whole run of letters must match one unit, so "10pxx" fails rather than reading as px.
      if (end > i)
      {
        unit = ParseUnit(s.Slice(i, end - i));
        if (unit is SvgUnit.None) return false;     // garbage unit: the attribute is dropped
        i = end;
      }
    }

    length = new SvgLength(value, unit);
    // pos advances only on success, so a failed scan leaves the caller's position unchanged.
    pos = i;
    return true;
  }

  private static SvgUnit ParseUnit(ReadOnlySpan<char> name)
  {
    if (SvgColor.EqualsIgnoreCase(name, "px")) return SvgUnit.Px;
    if (SvgColor.EqualsIgnoreCase(name, "pt")) return SvgUnit.Pt;
    if (SvgColor.EqualsIgnoreCase(name, "pc")) return SvgUnit.Pc;
    if (SvgColor.EqualsIgnoreCase(name, "mm")) return SvgUnit.Mm;
    if (SvgColor.EqualsIgnoreCase(name, "cm")) return SvgUnit.Cm;
    if (SvgColor.EqualsIgnoreCase(name, "in")) return SvgUnit.In;
    if (SvgColor.EqualsIgnoreCase(name, "q")) return SvgUnit.Q;
    if (SvgColor.EqualsIgnoreCase(name, "em")) return SvgUnit.Em;
    if (SvgColor.EqualsIgnoreCase(name, "ex")) return SvgUnit.Ex;
    if (SvgColor.EqualsIgnoreCase(name, "rem")) return SvgUnit.Rem;
    return SvgUnit.None;
  }

  /// <summary>Resolves against a concrete coordinate system (SVG 1.1 8.5.2).</summary>
  /// <param name="viewport">Viewport the percentage resolves against.</param>
  /// <param name="axis">Axis a percentage resolves along.</param>
  /// <param name="fontSize">Font-size used for em and ex.</param>
  /// <remarks>em is the font-size passed by the caller; ex is synthesized as half of it. rem uses a
  /// fixed 16px root font-size. Percentages resolve along x against the width, along y against the
  /// height, and otherwise against the normalized diagonal.</remarks>
  public float Resolve(Size viewport, LengthAxis axis, float fontSize)
  {
    // Examples: 12pt = 16px, 1pc = 16px, 25.4mm = 96px, 1em at fontSize 20 = 20px, 2ex at fontSize
    // 20 = 20px.
    float px = Unit switch
    {
      // A unitless length is user units.
      SvgUnit.None or SvgUnit.Px => Value,

      // Fixed px-equivalent ratios: 1in = 96px = 72pt = 6pc = 2.54cm = 25.4mm = 101.6q.
      SvgUnit.Pt => Value * 96.0f / 72.0f,
      SvgUnit.Pc => Value * 16.0f,
      SvgUnit.Mm => Value * 96.0f / 25.4f,
      SvgUnit.Cm => Value * 96.0f / 2.54f,
      SvgUnit.In => Value * 96.0f,
      SvgUnit.Q => Value * 96.0f / 101.6f,

      SvgUnit.Em => Value * fontSize,
      SvgUnit.Ex => Value * fontSize * 0.5f,           // x-height synthesized as half the font-size
      SvgUnit.Rem => Value * 16.0f,                    // no root font-size reaches this far down

      // A percentage resolves along the axis it is used on; any other axis uses the normalized
      // diagonal: sqrt((w*w + h*h) / 2).
      SvgUnit.Percent => (Value / 100.0f) * axis switch
      {
        LengthAxis.X => viewport.Width,
        LengthAxis.Y => viewport.Height,
        _ => (float)Math.Sqrt(((double)viewport.Width * viewport.Width + (double)viewport.Height * viewport.Height) / 2.0),
      },

      _ => Value,
    };

    // A length that overflows single precision resolves to 0.
    return SvgNumber.IsFinite(px) ? px : 0.0f;
  }

  /// <summary>True for units that convert to user units without context: none, px and the fixed
  /// physical units.</summary>
  /// <remarks>em, ex, rem and percentages need a font-size or a viewport and report false.</remarks>
  public bool IsAbsolute
  {
    get
    {
      // A unitless length counts as absolute, because it is already in user units.
      return Unit is not (SvgUnit.Em or SvgUnit.Ex or SvgUnit.Rem or SvgUnit.Percent);
    }
  }
}

/// <summary>The axis a length resolves along, used to pick the relatively-resolved dimension: x resolves
/// to the viewport width, y to the height, and any other axis (r, or an unknown one) to the normalized
/// diagonal.</summary>
internal enum LengthAxis
{
  X,
  Y,
  Other,
}
