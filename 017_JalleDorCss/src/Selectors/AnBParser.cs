/*
 * Parses the An+B notation used by nth-style selectors from a list of component values, and moves
 * the caller's index i past the tokens it accepts. TryParse skips leading whitespace, then
 * branches on the first token. A lone integer sets only b. A dimension takes a from its number and
 * passes its unit to ParseAfterN. An ident covers odd, even, n and -n forms, and a '+' delim
 * followed by an n-ident gives a = 1. ParseAfterN reads the offset b from the rest of the n-string
 * or from the tokens after it.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

internal static class AnBParser
{
    private static bool IsWs(CssComponentValue v)
        => v is CssToken t && t.Type == CssTokenType.Whitespace;

    /// <summary>
    /// Saturates instead of casting out of range, so a parsed value of 3e10 becomes int.MaxValue.
    /// </summary>
    private static int Clamp(double d)
        => d >= int.MaxValue ? int.MaxValue : d <= int.MinValue ? int.MinValue : (int)d;

    public static bool TryParse(IReadOnlyList<CssComponentValue> v, ref int i, out int a, out int b)
    {
        a = 0;
        b = 0;
        while (i < v.Count && IsWs(v[i]))
        {
            i++;
        }

        if (i >= v.Count || v[i] is not CssToken t)
        {
            return false;
        }

        switch (t.Type)
        {
            case CssTokenType.Number:
                if (t.NumberType != CssNumberType.Integer)
                {
                    return false;
                }

                // A plain integer such as "5" means a = 0 and b = 5.
                b = Clamp(t.Number);
                i++;
                return true;

            case CssTokenType.Dimension:
                if (t.NumberType != CssNumberType.Integer)
                {
                    return false;
                }

                a = Clamp(t.Number);
                i++;
                // For "3n-1" the unit is "n-1", so a = 3, and ParseAfterN starting at index 0
                // reads the digits after '-' to give b = -1.
                return ParseAfterN(v, ref i, CssSerializer.ToAsciiLower(t.Unit), 0, ref b);

            case CssTokenType.Ident:
                var s = CssSerializer.ToAsciiLower(t.Value);
                i++;
                if (s == "odd")
                {
                    a = 2;
                    b = 1;
                    return true;
                }

                if (s == "even")
                {
                    a = 2;
                    b = 0;
                    return true;
                }

                // "-n-2" sets a = -1, and ParseAfterN starts at index 1, past the leading '-'.
                if (s.Length > 0 && s[0] == '-')
                {
                    a = -1;
                    return ParseAfterN(v, ref i, s, 1, ref b);
                }

                a = 1;
                return ParseAfterN(v, ref i, s, 0, ref b);

            case CssTokenType.Delim when t.Delim == '+':
            {
                // '+' ident(n...)
                if (i + 1 >= v.Count || v[i + 1] is not CssToken id || id.Type != CssTokenType.Ident)
                {
                    return false;
                }

                var s2 = CssSerializer.ToAsciiLower(id.Value);
                if (s2.Length == 0 || s2[0] != 'n')
                {
                    return false;
                }

                // Consumes both the '+' and the ident before the offset is read.
                i += 2;
                a = 1;
                return ParseAfterN(v, ref i, s2, 0, ref b);
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Parses from the 'n' at s[at] onward, with an optional +/- offset.
    /// </summary>
    private static bool ParseAfterN(IReadOnlyList<CssComponentValue> v, ref int i, string s, int at, ref int b)
    {
        if (at >= s.Length || s[at] != 'n')
        {
            return false;
        }

        var pos = at + 1;
        if (pos == s.Length)
        {
            // bare n / -n / 3n: may be followed by a separate signed integer token.
            var save = i;
            var j = i;
            while (j < v.Count && IsWs(v[j]))
            {
                j++;
            }

            // Input ends right after n, so b stays 0.
            if (j >= v.Count)
            {
                return true;
            }

            // HasSign is required here, so "n 5" does not take 5 as the offset, while "n +5" gives
            // b = 5.
            if (v[j] is CssToken num && num.Type == CssTokenType.Number && num.NumberType == CssNumberType.Integer && num.HasSign)
            {
                b = Clamp(num.Number);
                i = j + 1;
                return true;
            }

            // "n + 5" / "n - 5": a '+' or '-' delim followed by an unsigned integer.
            if (v[j] is CssToken sep && (sep.IsDelim('+') || sep.IsDelim('-')))
            {
                var k = j + 1;
                while (k < v.Count && IsWs(v[k]))
                {
                    k++;
                }

                if (k < v.Count && v[k] is CssToken num2 && num2.Type == CssTokenType.Number && num2.NumberType == CssNumberType.Integer && !num2.HasSign)
                {
                    // For "n - 3" the delim supplies the sign, so b = -3; an already signed number
                    // after the delim fails.
                    b = Clamp(sep.Delim == '-' ? -num2.Number : num2.Number);
                    i = k + 1;
                    return true;
                }

                return false;
            }

            // Any other following token is left unconsumed, and the n form still succeeds with b =
            // 0.
            i = save;
            return true;
        }

        // Within one token, only '-' may follow n; "n-" with digits goes to the paths below.
        if (s[pos] != '-')
        {
            return false;
        }

        // "n-" followed by a separate unsigned integer token.
        if (pos + 1 == s.Length)
        {
            var j = i;
            while (j < v.Count && IsWs(v[j]))
            {
                j++;
            }

            // For "n- 3", b = -3; the number must be unsigned.
            if (j < v.Count && v[j] is CssToken num && num.Type == CssTokenType.Number && num.NumberType == CssNumberType.Integer && !num.HasSign)
            {
                b = Clamp(-num.Number);
                i = j + 1;
                return true;
            }

            return false;
        }

        // Pure digits.
        long sign = 0;
        for (var k = pos + 1; k < s.Length; k++)
        {
            var c = s[k];
            if (c is < '0' or > '9')
            {
                return false;
            }

            // Once sign reaches int.MaxValue it stops growing, so the long cannot overflow, and
            // Clamp pins the result to int.MinValue. For "n-12", sign is 12 and b = -12.
            if (sign < int.MaxValue)
            {
                sign = (sign * 10) + (c - '0');
            }
        }

        b = Clamp(-(double)sign);
        return true;
    }
}
