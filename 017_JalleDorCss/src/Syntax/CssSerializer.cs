/*
 * Helpers that turn token payloads back into CSS text that re-reads as the same token. Idents,
 * hash names, units, strings and numbers each get their own escaping, and all of them share one
 * hex escape for control characters. Number output keeps the integer/number flag visible. Case
 * folding and comparison here are ASCII-only instead of culture-sensitive.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace JalleDor.Css.Syntax;

public static class CssSerializer {
    /// <summary>ASCII-only case-insensitive equality: A–Z ≡ a–z, all other characters exact.</summary>
    public static bool EqualsIgnoreAsciiCase(string value, string lowerAscii) {
        if (value.Length != lowerAscii.Length) {
            return false;
        }
        for (int i = 0; i < value.Length; i++) {
            char actual = value[i];
            char expected = lowerAscii[i];
            // Only the second argument is assumed lowercase: an uppercase A–Z in value matches
            // when adding 32 gives the expected char. So ("Color", "color") is true, but ("color",
            // "COLOR") is false.
            if (actual != expected && (actual is < 'A' or > 'Z' || (char)(actual + 32) != expected)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>Lowercase ASCII A–Z only, no culture/ICU. Returns the same string when nothing changes.</summary>
    public static string ToAsciiLower(string value) {
        int i = 0;
        // Skips the leading run without A–Z; if it reaches the end, the input instance itself is
        // returned with no allocation.
        while (i < value.Length && value[i] < 'A' || (i < value.Length && value[i] > 'Z')) {
            i++;
        }
        if (i == value.Length) {
            return value;
        }
        var chars = value.ToCharArray();
        for (; i < chars.Length; i++) {
            char c = chars[i];
            if (c is >= 'A' and <= 'Z') {
                chars[i] = (char)(c + 32);
            }
        }
        return new string(chars);
    }

    public static void WriteIdent(StringBuilder sb, string ident) {
        // Per supplement: a lone '-' becomes '\-'.
        if (ident.Length == 1 && ident[0] == '-') {
            sb.Append("\\-");
            return;
        }
        for (int i = 0; i < ident.Length; i++) {
            char c = ident[i];
            if (c == '\0') {
                sb.Append('\uFFFD');
            } else if (c <= 0x1F || c == 0x7F) {
                WriteCodePointEscape(sb, c);
            } else if ((c >= '0' && c <= '9') && (i == 0 || (i == 1 && ident[0] == '-'))) {
                WriteCodePointEscape(sb, c);
            } else if (c >= 0x80 || c == '-' || c == '_' ||
                       (c >= '0' && c <= '9') ||
                       (c >= 'a' && c <= 'z') ||
                       (c >= 'A' && c <= 'Z')) {
                sb.Append(c);
            } else {
                // Any other ASCII character is kept literally behind a backslash, e.g. "a.b"
                // becomes "a\.b".
                sb.Append('\\');
                sb.Append(c);
            }
        }
    }

    public static void WriteName(StringBuilder sb, string name) {
        // A hash name is serialized as a name; leading digits are allowed ("#12" -> "#12").
        for (int i = 0; i < name.Length; i++) {
            char c = name[i];
            if (c == '\0') {
                sb.Append('\uFFFD');
            } else if (c <= 0x1F || c == 0x7F) {
                WriteCodePointEscape(sb, c);
            } else if (c >= 0x80 || c == '-' || c == '_' ||
                       (c >= '0' && c <= '9') ||
                       (c >= 'a' && c <= 'z') ||
                       (c >= 'A' && c <= 'Z')) {
                sb.Append(c);
            } else {
                sb.Append('\\');
                sb.Append(c);
            }
        }
    }

    public static void WriteUnit(StringBuilder sb, string unit) {
        // A unit is an <ident> in a '<number><unit>' concatenation, so it re-lexes as a dimension
        // with the same type flag -- except when it reads as scientific notation.
        if (unit.Length > 1 && (unit[0] == 'e' || unit[0] == 'E') &&
            (IsDigit(unit[1]) || ((unit[1] == '+' || unit[1] == '-') && unit.Length > 2 && IsDigit(unit[2])))) {
            WriteCodePointEscape(sb, unit[0]);
            WriteName(sb, unit.Substring(1));
        } else {
            WriteIdent(sb, unit);
        }
    }

    public static void WriteString(StringBuilder sb, string value) {
        sb.Append('"');
        foreach (char c in value) {
            if (c == '\0') {
                sb.Append('\uFFFD');
            } else if (c <= 0x1F || c == 0x7F) {
                WriteCodePointEscape(sb, c);
            } else if (c == '"' || c == '\\') {
                sb.Append('\\');
                sb.Append(c);
            } else {
                sb.Append(c);
            }
        }
        sb.Append('"');
    }

    public static void WriteUrlBody(StringBuilder sb, string url) {
        // Always normalized to a quoted string form, e.g. url("x").
        WriteString(sb, url);
    }

    public static string SerializeIdent(string ident) {
        var sb = new StringBuilder(ident.Length + 4);
        WriteIdent(sb, ident);
        return sb.ToString();
    }

    public static string SerializeString(string value) {
        var sb = new StringBuilder(value.Length + 2);
        WriteString(sb, value);
        return sb.ToString();
    }

    public static string FormatNumber(double value) {
        // Integral values under 1e15 print through long with no decimals or exponent, so 3.0
        // prints "3"; others use round-trip "R" formatting.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15) {
            // Negative zero equals 0 but has its sign bit set, which makes its 64-bit pattern
            // negative; it prints as "-0".
            if (value == 0 && BitConverter.DoubleToInt64Bits(value) < 0) {
                return "-0";
            }
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        }
        // Round-trip precise.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    internal static void WriteNumber(StringBuilder sb, double value, CssNumberType type) {
        // Infinities become a literal beyond the largest finite double: a 1 followed by 309 zeros
        // for integers, "1e999" otherwise.
        if (double.IsInfinity(value)) {
            if (value < 0) {
                sb.Append('-');
            }
            if (type == CssNumberType.Integer) {
                sb.Append('1');
                sb.Append('0', 309);
            } else {
                sb.Append("1e999");
            }
            return;
        }
        if (double.IsNaN(value)) {
            sb.Append('0');
            return;
        }
        if (type == CssNumberType.Integer) {
            if (Math.Abs(value) < 1e15) {
                sb.Append(FormatNumber(value));
            } else {
                // Integer-typed values of 1e15 or more print in full through BigInteger rather
                // than in exponent form, e.g. 1e20 gives "100000000000000000000".
                sb.Append(new BigInteger(value).ToString(CultureInfo.InvariantCulture));
            }
        } else {
            string s = FormatNumber(value);
            sb.Append(s);
            // A number-typed integral value gets ".0" so it is not read back as an integer: 2
            // prints "2.0". Output such as "1E+20" already carries an exponent and is left alone.
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0 && s.IndexOf('e') < 0) {
                sb.Append(".0");
            }
        }
    }

    // Always '\XX ' form (the space is a terminator even with no following hex).
    private static void WriteCodePointEscape(StringBuilder sb, char c) {
        // Lowercase hex without padding, e.g. a tab becomes "\9 " and U+007F becomes "\7f ".
        sb.Append('\\');
        sb.Append(((int)c).ToString("x", CultureInfo.InvariantCulture));
        sb.Append(' ');
    }

    private static bool IsDigit(char c) => c >= '0' && c <= '9';
}
