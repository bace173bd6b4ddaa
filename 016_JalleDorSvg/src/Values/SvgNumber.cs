using System;

namespace JalleDor.Svg.Values;

internal static class SvgNumber
{
  /// <summary>
  /// Pow10[n] == 10^n for n in 0..308.
  /// </summary>
  private static readonly double[] Pow10 = BuildPow10();

  private static double[] BuildPow10()
  {
    // 10^308 is the largest power of ten a double can represent; anything above only ever needs
    // to saturate to infinity, and anything below flushes to zero.
    var table = new double[309];
    double v = 1;
    for (int i = 0; i < table.Length; i++)
    {
      table[i] = v;
      v *= 10;
    }
    return table;
  }

  /// <summary>True for the characters that may begin an SVG number: a digit, a sign or '.'.</summary>
  public static bool IsNumberStart(char c)
  {
    return c is (>= '0' and <= '9') or '+' or '-' or '.';
  }

  /// <summary>True for finite float values; NaN and Infinity never survive attribute parsing.</summary>
  public static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

  /// <summary>Scans one number at <paramref name="pos"/> per the SVG2 number grammar: optional sign,
  /// digits, optional fraction, optional exponent.</summary>
  public static bool TryScan(ReadOnlySpan<char> s, ref int pos, out float value)
  {
    value = 0;
    int i = pos;
    int n = s.Length;

    bool negative = false;
    if (i < n && (s[i] is '+' or '-'))
    {
      negative = s[i] == '-';
      i++;
    }

    // Digits
    ulong mantissa = 0;
    // mantissaDigits only counts once the mantissa is nonzero, so leading zeros ("0000012") do not
    // use up the 19 digits.
    int mantissaDigits = 0;  // digits that survived into the 64-bit mantissa, capped at 19
    int decimalShift = 0;    // power of ten to multiply the mantissa by
    bool seenDigit = false;

    while (i < n && s[i] is >= '0' and <= '9')
    {
      seenDigit = true;
      if (mantissaDigits < 19)
      {
        mantissa = mantissa * 10 + (ulong)(s[i] - '0');
        if (mantissa != 0) mantissaDigits++;
      }
      else
      {
        // A digit beyond the 19-digit mantissa still scales the exponent; only its value is
        // dropped, which it could not keep exactly anyway.
        decimalShift++;
      }
      i++;
    }

    // Fraction: a '.' followed by a digit
    if (i < n && s[i] == '.' && i + 1 < n && s[i + 1] is >= '0' and <= '9')
    {
      i++;
      while (i < n && s[i] is >= '0' and <= '9')
      {
        seenDigit = true;
        if (mantissaDigits < 19)
        {
          mantissa = mantissa * 10 + (ulong)(s[i] - '0');
          // Each fraction digit kept in the mantissa lowers the exponent by one: "1.25" gives
          // mantissa 125 and shift -2. Fraction digits past the cap are dropped with no shift.
          decimalShift--;
          if (mantissaDigits != 0 || mantissa != 0) { if (mantissa != 0) mantissaDigits++; }
        }
        i++;
      }
    }
    else if (seenDigit && i < n && s[i] == '.')
    {
      // A trailing "." after integer digits belongs to the number; just skip it.
      i++;
    }

    // A bare sign or '.' is not a number, and pos stays where it was.
    if (!seenDigit) return false;

    // Exponent
    if (i < n && s[i] is 'e' or 'E')
    {
      int j = i + 1;
      bool expNegative = false;
      if (j < n && s[j] is '+' or '-')
      {
        expNegative = s[j] == '-';
        j++;
      }

      if (j < n && s[j] is >= '0' and <= '9')
      {
        int expValue = 0;
        while (j < n && s[j] is >= '0' and <= '9')
        {
          // Exponent digits stop adding at 100000 so the int cannot overflow; a value that large
          // already saturates.
          if (expValue < 100000) expValue = expValue * 10 + (s[j] - '0');
          j++;
        }

        decimalShift += expNegative ? -expValue : expValue;
        i = j;
      }
    }

    double result = mantissa;
    // A zero mantissa stays 0 whatever the exponent, so "0e999" parses as 0.
    if (mantissa != 0 && decimalShift != 0)
    {
      if (decimalShift > 0)
      {
        result = decimalShift > 308 ? double.PositiveInfinity : result * Pow10[decimalShift];
      }
      else
      {
        int shift = -decimalShift;
        // A shift of up to 616 is split into two divisions, e.g. 1e-320 = 1 / 10^308 / 10^12.
        // Anything deeper becomes 0.
        if (shift > 308)
        {
          // First drop the exponent down into the largest representable power of ten.
          result /= Pow10[308];
          shift -= 308;
        }

        result = shift > 308 ? 0 : result / Pow10[shift];
      }
    }

    if (negative) result = -result;
    // The double result narrows to float here; magnitudes above float range become Infinity, which
    // callers reject with IsFinite.
    value = (float)result;

    // Values below float32's normal minimum flush to zero.
    if (value > -MinNormal && value < MinNormal) value = 0;

    pos = i;
    return true;
  }

  /// <summary>Smallest magnitude a float32 keeps normal (FLT_MIN).</summary>
  public const float MinNormal = 1.1754944E-38f;

  public static void SkipWsp(ReadOnlySpan<char> s, ref int pos)
  {
    while (pos < s.Length && IsWsp(s[pos])) pos++;
  }

  /// <summary>The five characters of the SVG2 <wsp> production (space, tab, line feed, form feed,
  /// carriage return).</summary>
  public static bool IsWsp(char c) => c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';

  /// <summary>Skips optional <comma-wsp>.</summary>
  public static bool SkipCommaWsp(ReadOnlySpan<char> s, ref int pos)
  {
    SkipWsp(s, ref pos);
    if (pos < s.Length && s[pos] == ',')
    {
      pos++;
      SkipWsp(s, ref pos);
      return true;
    }

    // Returns false when there is no comma; surrounding whitespace is still consumed.
    return false;
  }

  /// <summary>Parses a complete single number, allowing surrounding whitespace but nothing else.</summary>
  public static bool TryParse(string? text, out float value)
  {
    value = 0;
    if (text is null) return false;

    var s = text.AsSpan();
    int i = 0;
    SkipWsp(s, ref i);
    if (!TryScan(s, ref i, out value) || !IsFinite(value)) return false;
    SkipWsp(s, ref i);
    return i == s.Length;
  }

  /// <summary>Parses a number, or a percentage normalized to a fraction (70% -> 0.7), for opacity and
  /// similar properties.</summary>
  /// <remarks>A trailing % scales by 1/100 and every other unit suffix is rejected. The result is not
  /// clamped; callers clamp where needed.</remarks>
  public static bool TryParseNumberOrPercent(string? text, out float value)
  {
    value = 0;
    if (text is null) return false;

    var s = text.AsSpan();
    int i = 0;
    SkipWsp(s, ref i);
    if (!TryScan(s, ref i, out value) || !IsFinite(value)) return false;
    if (i < s.Length && s[i] == '%')
    {
      value /= 100.0f;
      i++;
    }

    SkipWsp(s, ref i);
    return i == s.Length;
  }

  /// <summary>Parses a list of numbers separated by commas and/or whitespace (e.g. viewBox="0 0 40 40"
  /// or stroke-dasharray="100, 5").</summary>
  /// <remarks>Returns the numbers read before the first problem. <paramref name="error"/> is set when an
  /// item is not a number, when input remains after <paramref name="maxCount"/> numbers, or when a
  /// comma ends the list; trailing whitespace is not an error.</remarks>
  public static float[] ParseList(string? text, out bool error, int maxCount = int.MaxValue)
  {
    var s = text!.AsSpan();
    var list = new System.Collections.Generic.List<float>();
    int i = 0;
    error = false;

    SkipWsp(s, ref i);
    while (i < s.Length)
    {
      // The limit is checked before the next item is read: with maxCount 4, "0 0 40 40 1" returns
      // four numbers and sets error.
      if (list.Count >= maxCount)
      {
        error = true;
        break;
      }

      if (!TryScan(s, ref i, out float v) || !IsFinite(v))
      {
        error = true;
        break;
      }

      list.Add(v);

      // A comma with nothing after it is an error.
      if (SkipCommaWsp(s, ref i) && i >= s.Length)
      {
        error = true;
        break;
      }
    }

    return list.ToArray();
  }
}
