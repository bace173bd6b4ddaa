/*
 * Turns a CSS color string into an RgbaColor whose double channels are read out as clamped bytes
 * for display. The public TryResolve trims the input and passes it to a recursive overload. That
 * overload strips a trailing !important marker and then picks a parser: a leading '#', the
 * function name before the first '(', or otherwise the keyword table. var() and color-mix() call
 * back into that overload with a depth counter one higher, so theme variables that point at other
 * variables or mixes resolve in turn until the depth limit stops them. Malformed input makes each
 * parser return false with a default color.
 */
using System.Globalization;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind;

/// <summary>
/// An RGBA color with channels in the 0–1 range, readable as bytes. Used for display only.
/// </summary>
internal struct RgbaColor
{
    /// <summary>
    /// Public mutable fields hold each channel as a double. Nothing here clamps them, so a parser
    /// may store values outside 0–1. Only the byte properties clamp.
    /// </summary>
    public double R, G, B, A;

    /// <summary>
    /// Stores the four values exactly as given, with no range check.
    /// </summary>
    public RgbaColor(double r, double g, double b, double a)
    {
        R = r; G = g; B = b; A = a;
    }

    /// <summary>
    /// Each byte view clamps its channel to 0–1 first, so an out-of-range double such as an rgb()
    /// channel of 300/255 still reads as 255.
    /// </summary>
    public byte ByteR => ToByte(R);
    public byte ByteG => ToByte(G);
    public byte ByteB => ToByte(B);
    public byte ByteA => ToByte(A);

    /// <summary>
    /// Clamps to 0–1, scales to 0–255 and rounds halves away from zero. For example, 0.5 gives
    /// 127.5, which becomes 128, and -0.2 gives 0.
    /// </summary>
    private static byte ToByte(double v)
    {
        if (v < 0) v = 0;
        if (v > 1) v = 1;
        return (byte)Math.Round(v * 255, MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// Resolves a CSS color value — a hex literal, an <c>rgb()/rgba()/hsl()/...</c> function, a
/// <c>var(--x)</c> reference against a theme, a <c>color-mix()</c>, or a named keyword — to an
/// <see cref="RgbaColor"/>. A static display helper.
/// </summary>
internal static class ColorResolver
{
    /// <summary>
    /// The keyword table is searched linearly by TryNamed against a lowercased input, so every key
    /// must be lowercase. Alpha is not stored here; TryNamed always sets it to 1. "transparent" is
    /// handled separately because it needs alpha 0.
    /// </summary>
    private static readonly KeyValuePair<string, (double, double, double)>[] s_named = new[]
    {
        new KeyValuePair<string, (double, double, double)>("black", (0, 0, 0)),
        new KeyValuePair<string, (double, double, double)>("white", (1, 1, 1)),
        new KeyValuePair<string, (double, double, double)>("red", (1, 0, 0)),
        new KeyValuePair<string, (double, double, double)>("green", (0, 128 / 255.0, 0)),
        new KeyValuePair<string, (double, double, double)>("lime", (0, 1, 0)),
        new KeyValuePair<string, (double, double, double)>("blue", (0, 0, 1)),
        new KeyValuePair<string, (double, double, double)>("yellow", (1, 1, 0)),
        new KeyValuePair<string, (double, double, double)>("cyan", (0, 1, 1)),
        new KeyValuePair<string, (double, double, double)>("aqua", (0, 1, 1)),
        new KeyValuePair<string, (double, double, double)>("magenta", (1, 0, 1)),
        new KeyValuePair<string, (double, double, double)>("fuchsia", (1, 0, 1)),
        new KeyValuePair<string, (double, double, double)>("orange", (1, 165 / 255.0, 0)),
        new KeyValuePair<string, (double, double, double)>("purple", (128 / 255.0, 0, 128 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("gray", (128 / 255.0, 128 / 255.0, 128 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("grey", (128 / 255.0, 128 / 255.0, 128 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("silver", (192 / 255.0, 192 / 255.0, 192 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("maroon", (128 / 255.0, 0, 0)),
        new KeyValuePair<string, (double, double, double)>("olive", (128 / 255.0, 128 / 255.0, 0)),
        new KeyValuePair<string, (double, double, double)>("teal", (0, 128 / 255.0, 128 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("navy", (0, 0, 128 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("indigo", (75 / 255.0, 0, 130 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("violet", (238 / 255.0, 130 / 255.0, 238 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("pink", (255 / 255.0, 192 / 255.0, 203 / 255.0)),
        new KeyValuePair<string, (double, double, double)>("brown", (165 / 255.0, 42 / 255.0, 42 / 255.0)),
    };

    // Maximum nesting depth when a `var(--name)` value itself references another value.
    private const int MaxDepth = 16;

    /// <summary>Resolves <paramref name="value"/> against <paramref name="theme"/>'s variables.</summary>
    public static bool TryResolve(Theme theme, string? value, out RgbaColor color)
    {
        // On failure the out color stays default, which is all channels 0, including alpha.
        color = default;
        if (value is null) return false;
        return TryResolve(theme, value.Trim(), 0, out color);
    }

    /// <summary>
    /// Each var() or color-mix() step calls back in with depth + 1. Any value reached at a depth
    /// above MaxDepth fails, so self-referencing variables such as --a: var(--a) end with false
    /// rather than recursing forever.
    /// </summary>
    private static bool TryResolve(Theme theme, string value, int depth, out RgbaColor color)
    {
        color = default;
        // Empty input fails here; the public entry point has already trimmed it.
        if (depth > MaxDepth || value.Length == 0) return false;

        // `var(--x) !important` — strip a trailing marker before evaluating.
        var imp = value.IndexOf("!important", StringComparison.Ordinal);
        // IndexOf finds the marker anywhere in the value, and everything from it onward is dropped
        // before parsing.
        if (imp >= 0) value = value.Substring(0, imp).Trim();
        if (value.Length == 0) return false;

        // The '#' test runs before the parenthesis search, so a hex literal is never mistaken for
        // a function call.
        if (value[0] == '#') return TryHex(value, out color);

        // open must be greater than 0 so that the function name is non-empty. A value that starts
        // with '(' or has no '(' at all falls through to the keyword lookup.
        var open = value.IndexOf('(');
        if (open > 0)
        {
            // Lowercase the function name only; the arguments keep their case.
            var func = value.Substring(0, open).Trim().ToLowerInvariant();
            // Text after the balanced closing parenthesis is ignored. For example, "rgb(1 2 3) x"
            // parses as rgb(1 2 3).
            if (!TryArgs(value, open, out var rawArgs)) return false;
            switch (func)
            {
                // var and color-mix receive the theme and depth because they resolve nested
                // values. The other functions parse numbers only.
                case "var": return TryVar(theme, rawArgs, depth, out color);
                case "rgb": case "rgba": return TryRgb(rawArgs, out color);
                case "hsl": case "hsla": return TryHsl(rawArgs, out color);
                case "oklch": return TryOklch(rawArgs, out color);
                case "oklab": return TryOklab(rawArgs, out color);
                case "color": return TryColorFn(rawArgs, out color);
                case "color-mix": return TryColorMix(theme, rawArgs, depth, out color);
                default: return false;
            }
        }

        // Keyword lookup is the last resort. Any unknown word, or a string with leftover
        // characters, returns false.
        return TryNamed(value, out color);
    }

    // ----- parsing helpers -----

    /// <summary>Captures the raw-cased text between a function's opening paren and its balanced close.</summary>
    private static bool TryArgs(string text, int open, out string args)
    {
        // Counts parenthesis depth from the opening one. The first return to depth 0 marks the
        // matching close. For "rgb(a(b) c)" with open = 3, the close is the final ')', and args is
        // "a(b) c".
        args = "";
        var depth = 0;
        var close = -1;
        for (var i = open; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '(') depth++;
            else if (ch == ')')
            {
                depth--;
                if (depth == 0) { close = i; break; }
            }
        }
        // An unbalanced call such as "rgb(1 2 3" fails here.
        if (close < 0) return false;
        args = text.Substring(open + 1, close - open - 1).Trim();
        return true;
    }

    /// <summary>
    /// Splits only on separators outside () and [] nesting, so a comma inside a nested var(--x,
    /// red) is not a split point. The result always has at least one piece: an empty string yields
    /// [""], and a trailing separator yields an empty last piece.
    /// </summary>
    private static List<string> SplitTopLevel(string text, char separator)
    {
        var pieces = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '(' || ch == '[') depth++;
            else if (ch == ')' || ch == ']') { depth--; }
            else if (ch == separator && depth == 0)
            {
                pieces.Add(text.Substring(start, i - start));
                start = i + 1;
            }
        }
        pieces.Add(text.Substring(start));
        return pieces;
    }

    /// <summary>
    /// Unlike SplitTopLevel, runs of whitespace never produce empty pieces, and all-whitespace
    /// input returns an empty list.
    /// </summary>
    private static List<string> SplitWhitespace(string text)
    {
        var pieces = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            if (i > start) pieces.Add(text.Substring(start, i - start));
        }
        return pieces;
    }

    /// <summary>
    /// A trailing '%' is removed and reported through percentage, and the number keeps its written
    /// scale ("50%" gives 50 with percentage true). The invariant culture makes '.' the decimal
    /// point whatever the machine's locale.
    /// </summary>
    private static bool TryNumber(string s, out double value, out bool percentage)
    {
        value = 0;
        percentage = false;
        s = s.Trim();
        if (s.Length == 0) return false;
        if (s[s.Length - 1] == '%')
        {
            percentage = true;
            s = s.Substring(0, s.Length - 1);
        }
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Converts a hue token to degrees: "120deg" gives 120, "0.5turn" gives 180, and "3.14159rad"
    /// gives about 180. A bare number is taken as degrees. Unparseable input returns 0, because
    /// double.TryParse leaves its out value at 0 on failure. Callers therefore never see this step
    /// fail.
    /// </summary>
    private static double AnglesToDegrees(string s)
    {
        s = s.Trim().ToLowerInvariant();
        if (s.EndsWith("deg", StringComparison.Ordinal))
            s = s.Substring(0, s.Length - 3);
        else if (s.EndsWith("turn", StringComparison.Ordinal))
        {
            // If the number before "turn" does not parse, control falls to the final TryNumber on
            // the whole string, which also fails and gives 0.
            if (TryNumber(s.Substring(0, s.Length - 4), out var t, out _)) return t * 360;
        }
        else if (s.EndsWith("rad", StringComparison.Ordinal))
        {
            if (TryNumber(s.Substring(0, s.Length - 3), out var r, out _)) return r * (180 / Math.PI);
        }
        TryNumber(s, out var d, out _);
        return d;
    }

    // ----- color functions -----

    private static bool TryHex(string value, out RgbaColor color)
    {
        color = default;
        // Only the leading run of hex digits counts, so "#ff0000;" reads as "ff0000". A run of 5
        // or 7 digits, or none, returns false.
        var hex = value.Substring(1);
        var len = 0;
        while (len < hex.Length && IsHex(hex[len])) len++;
        hex = hex.Substring(0, len);
        if (hex.Length == 3 || hex.Length == 4)
        {
            // Short form repeats each digit: multiplying by 17 maps f to 255 and 8 to 136. So
            // "#f80" gives bytes (255, 136, 0), and alpha defaults to 255.
            var r = Hex(hex[0]) * 17;
            var g = Hex(hex[1]) * 17;
            var b = Hex(hex[2]) * 17;
            var a = hex.Length == 4 ? Hex(hex[3]) * 17 : 255;
            color = new RgbaColor(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
            return true;
        }
        if (hex.Length == 6 || hex.Length == 8)
        {
            var r = Hex(hex[0]) * 16 + Hex(hex[1]);
            var g = Hex(hex[2]) * 16 + Hex(hex[3]);
            var b = Hex(hex[4]) * 16 + Hex(hex[5]);
            var a = hex.Length == 8 ? Hex(hex[6]) * 16 + Hex(hex[7]) : 255;
            color = new RgbaColor(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
            return true;
        }
        return false;
    }

    private static bool IsHex(char c)
        => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

    /// <summary>
    /// Assumes IsHex has already accepted the character; any other input falls to the last branch.
    /// </summary>
    private static int Hex(char c)
        => c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c - 'A' + 10;

    private static bool TryRgb(string args, out RgbaColor color)
    {
        color = default;
        var body = args;
        double alpha = 1;
        // With the modern syntax, "255 0 0 / 50%" splits into two pieces, and the alpha becomes
        // 0.5. Without a slash there is one piece, and the whole argument list is the body.
        var slash = SplitTopLevel(args, '/');
        if (slash.Count == 2)
        {
            body = slash[0];
            if (!TryNumber(slash[1], out alpha, out var ap)) return false;
            if (ap) alpha /= 100;
        }
        // A comma anywhere in the body selects the legacy comma syntax; otherwise channels are
        // separated by whitespace.
        var parts = body.IndexOf(',') >= 0 ? SplitTopLevel(body, ',') : SplitWhitespace(body);
        if (parts.Count < 3) return false;
        // In the legacy form, a fourth comma argument overrides alpha. "255, 0, 0, 0.5" and "255,
        // 0, 0, 50%" both give 0.5.
        if (parts.Count > 3 && body.IndexOf(',') >= 0 && TryNumber(parts[3], out var a4, out var a4p)) alpha = a4p ? a4 / 100 : a4;
        if (!TryChannel(parts[0], out var r) || !TryChannel(parts[1], out var g) || !TryChannel(parts[2], out var b))
            return false;
        // Channels are divided by 255 without clamping; only alpha is clamped here.
        color = new RgbaColor(r / 255.0, g / 255.0, b / 255.0, Clamp01(alpha));
        return true;
    }

    private static bool TryChannel(string s, out double value)
    {
        value = 0;
        if (!TryNumber(s, out var n, out var pct)) return false;
        // A percentage maps onto 0–255 before the caller divides by 255, so "50%" gives 127.5 and
        // then 0.5.
        value = pct ? n * 255 / 100 : n;
        return true;
    }

    /// <summary>
    /// Uses the same slash and comma handling as TryRgb. The hue cannot fail to parse, because
    /// AnglesToDegrees returns 0 for bad input.
    /// </summary>
    private static bool TryHsl(string args, out RgbaColor color)
    {
        color = default;
        var body = args;
        double alpha = 1;
        var slash = SplitTopLevel(args, '/');
        if (slash.Count == 2)
        {
            body = slash[0];
            if (!TryNumber(slash[1], out alpha, out var ap)) return false;
            if (ap) alpha /= 100;
        }
        var parts = body.IndexOf(',') >= 0 ? SplitTopLevel(body, ',') : SplitWhitespace(body);
        if (parts.Count < 3) return false;
        if (parts.Count > 3 && body.IndexOf(',') >= 0 && TryNumber(parts[3], out var a4, out var a4p)) alpha = a4p ? a4 / 100 : a4;
        var h = AnglesToDegrees(parts[0]);
        if (!TryNumber(parts[1], out var s, out var sp)) return false;
        if (!TryNumber(parts[2], out var l, out var lp)) return false;
        if (sp) s /= 100;
        if (lp) l /= 100;
        // Worked example: hsl(120, 100%, 50%) gives h = 120, s = 1 and l = 0.5, which HslToRgba
        // turns into pure green (0, 1, 0).
        color = HslToRgba(h, Clamp01(s), Clamp01(l), Clamp01(alpha));
        return true;
    }

    /// <summary>
    /// Accepts only the whitespace syntax. Lightness may be a percentage ("70%" becomes 0.7).
    /// Chroma is read as a plain number, with any '%' dropped.
    /// </summary>
    private static bool TryOklch(string args, out RgbaColor color)
    {
        color = default;
        var body = args;
        double alpha = 1;
        var slash = SplitTopLevel(args, '/');
        if (slash.Count == 2)
        {
            body = slash[0];
            if (!TryNumber(slash[1], out alpha, out var ap)) return false;
            if (ap) alpha /= 100;
        }
        var parts = SplitWhitespace(body);
        if (parts.Count < 3) return false;
        if (!TryNumber(parts[0], out var l, out var lp)) return false;
        if (lp) l /= 100;
        if (!TryNumber(parts[1], out var c, out _)) return false;
        var h = AnglesToDegrees(parts[2]);
        var rad = h * Math.PI / 180;
        // Converts polar to rectangular form: a = c·cos h and b = c·sin h. With oklch(0.7 0.1 90),
        // a is about 0 and b is 0.1, and the result then goes through the same path as oklab().
        color = OklabToRgba(l, c * Math.Cos(rad), c * Math.Sin(rad), Clamp01(alpha));
        return true;
    }

    private static bool TryOklab(string args, out RgbaColor color)
    {
        color = default;
        var body = args;
        double alpha = 1;
        var slash = SplitTopLevel(args, '/');
        if (slash.Count == 2)
        {
            body = slash[0];
            if (!TryNumber(slash[1], out alpha, out var ap)) return false;
            if (ap) alpha /= 100;
        }
        var parts = SplitWhitespace(body);
        if (parts.Count < 3) return false;
        if (!TryNumber(parts[0], out var l, out var lp)) return false;
        if (lp) l /= 100;
        if (!TryNumber(parts[1], out var a, out _)) return false;
        if (!TryNumber(parts[2], out var bb, out _)) return false;
        color = OklabToRgba(l, a, bb, Clamp01(alpha));
        return true;
    }

    /// <summary>
    /// Expects the color space name followed by three channels. The alpha is always 1; any tokens
    /// after the third channel, such as "/ 0.5", are not read.
    /// </summary>
    private static bool TryColorFn(string args, out RgbaColor color)
    {
        color = default;
        var parts = SplitWhitespace(args);
        if (parts.Count < 4) return false;
        // Only the srgb color space is supported.
        if (!parts[0].Equals("srgb", StringComparison.OrdinalIgnoreCase)) return false;
        if (!TryNumber(parts[1], out var r, out var rp)) return false;
        if (!TryNumber(parts[2], out var g, out var gp)) return false;
        if (!TryNumber(parts[3], out var b, out var bp)) return false;
        if (rp) r /= 100;
        if (gp) g /= 100;
        if (bp) b /= 100;
        color = new RgbaColor(Clamp01(r), Clamp01(g), Clamp01(b), 1);
        return true;
    }

    // ----- var() / color-mix() -----

    private static bool TryVar(Theme theme, string args, int depth, out RgbaColor color)
    {
        color = default;
        // Only the first two top-level pieces are used: the name, and the second piece as the
        // fallback. Any further comma pieces are ignored.
        var pieces = SplitTopLevel(args, ',');
        var firstArg = pieces[0].Trim();
        var fallback = pieces.Count > 1 ? pieces[1].Trim() : null;

        if (firstArg.StartsWith("--", StringComparison.Ordinal))
        {
            // Look the name up as written, then unescaped.
            var themeValue = theme.Get(firstArg);
            // When the name as written has no theme value, the name passed through Js.Unescape is
            // tried.
            if (themeValue is null) themeValue = theme.Get(JalleDor.Tailwind.Internal.Js.Unescape(firstArg));
            // A theme value that exists but does not resolve to a color still drops through to the
            // fallback.
            if (themeValue is not null && TryResolve(theme, themeValue, depth + 1, out color))
                return true;
        }
        // A first argument that does not start with "--" skips the theme and goes straight to the
        // fallback.
        return fallback is not null && fallback.Length > 0
            && TryResolve(theme, fallback, depth + 1, out color);
    }

    private static bool TryColorMix(Theme theme, string args, int depth, out RgbaColor color)
    {
        color = default;
        // The first piece is the interpolation clause (for example "in srgb") and is never read.
        // Mixing is always a plain weighted average of the stored channels, alpha included. At
        // least two color pieces must be written, but a piece that fails to resolve is skipped.
        var comma = SplitTopLevel(args, ',');
        if (comma.Count < 3) return false;

        // Pieces without a percentage share what the explicit ones leave; the weights are then normalized.
        var parsed = new List<(RgbaColor Color, double Percent)>();
        double totalPercent = 0;
        var implicitCount = 0;
        for (var i = 1; i < comma.Count; i++)
        {
            var part = comma[i].Trim();
            if (part.Length == 0) continue;
            if (!TryLeadingColorToken(theme, part, depth, out var token, out var pieceColor)) continue;
            // -1 marks a piece with no weight. Any negative weight that does parse also counts as
            // implicit.
            double percent = -1;
            // The token is a prefix of the already-trimmed part, so this is the index just past
            // the color.
            var after = part.IndexOf(token, StringComparison.Ordinal) + token.Length;
            if (after < part.Length)
            {
                var rest = part.Substring(after).Trim();
                if (TryNumber(rest, out var p, out var pp))
                    percent = pp ? p / 100 : p;
            }
            if (percent < 0) implicitCount++; else totalPercent += percent;
            parsed.Add((pieceColor, percent));
        }
        if (parsed.Count == 0) return false;

        // Worked example: "in srgb, red 30%, blue" gives red 0.3 and blue implicit. The remaining
        // share is 0.7, so blue gets 0.7, the sum is 1, and the result is (0.3, 0, 0.7, 1).
        var remaining = Math.Max(0, 1 - totalPercent);
        var default2 = implicitCount > 0 ? remaining / implicitCount : 0;
        double resolvedSum = 0;
        foreach (var p in parsed) resolvedSum += p.Percent < 0 ? default2 : p.Percent;
        // Fails only when every weight resolves to 0, for example when explicit weights already
        // total 100% and all the others are implicit.
        if (resolvedSum <= 0) return false;

        double r = 0, g = 0, b = 0, a = 0;
        foreach (var p in parsed)
        {
            // Dividing by the sum normalizes the weights. "red 80%, blue 40%" totals 1.2, giving
            // weights of 2/3 and 1/3.
            var weight = (p.Percent < 0 ? default2 : p.Percent) / resolvedSum;
            r += p.Color.R * weight;
            g += p.Color.G * weight;
            b += p.Color.B * weight;
            a += p.Color.A * weight;
        }
        color = new RgbaColor(Clamp01(r), Clamp01(g), Clamp01(b), Clamp01(a));
        return true;
    }

    /// <summary>
    /// Reads the leading color token of a <c>color-mix()</c> argument: a hex literal, a balanced
    /// function call, or a bare first whitespace-separated word (a named keyword).
    /// </summary>
    private static bool TryLeadingColorToken(Theme theme, string part, int depth, out string token, out RgbaColor color)
    {
        token = "";
        color = default;
        part = part.Trim();
        if (part.Length == 0) return false;

        int end;
        // A hex token ends at the first non-hex character, so "#f00 40%" yields "#f00".
        if (part[0] == '#')
        {
            end = 1;
            while (end < part.Length && IsHex(part[end])) end++;
        }
        else
        {
            var open = part.IndexOf('(');
            // For a function call the token runs through its balanced ')'; an unclosed call
            // rejects the piece.
            if (open > 0)
            {
                var balance = 0;
                end = -1;
                for (var i = open; i < part.Length; i++)
                {
                    var ch = part[i];
                    if (ch == '(') balance++;
                    else if (ch == ')')
                    {
                        balance--;
                        if (balance == 0) { end = i + 1; break; }
                    }
                }
                if (end < 0) return false;
            }
            else
            {
                // With no '(' present, the token is the first word, e.g. "red" from "red 30%".
                end = 0;
                while (end < part.Length && !char.IsWhiteSpace(part[end])) end++;
            }
        }

        token = part.Substring(0, end);
        // Passes depth + 1, so nested mixes and variables count toward the same limit as var().
        return TryResolve(theme, token, depth + 1, out color);
    }

    private static bool TryNamed(string value, out RgbaColor color)
    {
        color = default;
        var lower = value.Trim().ToLowerInvariant();
        // Checked before the table because it is the only keyword with alpha 0.
        if (lower == "transparent") { color = new RgbaColor(0, 0, 0, 0); return true; }
        foreach (var pair in s_named)
        {
            if (pair.Key == lower)
            {
                color = new RgbaColor(pair.Value.Item1, pair.Value.Item2, pair.Value.Item3, 1);
                return true;
            }
        }
        return false;
    }

    private static RgbaColor HslToRgba(double h, double s, double l, double a)
    {
        // Wraps the hue into 0–360: 480 becomes 120, and -30 becomes 330 after adding 360.
        h %= 360;
        if (h < 0) h += 360;
        // c is the chroma, x is the second-largest component, and m lifts every channel to the
        // target lightness. The 60-degree sector chooses which channels receive c and x.
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        var m = l - c / 2;
        double r = 0, g = 0, b = 0;
        if (h < 60) { r = c; g = x; }
        else if (h < 120) { r = x; g = c; }
        else if (h < 180) { g = c; b = x; }
        else if (h < 240) { g = x; b = c; }
        else if (h < 300) { r = x; b = c; }
        else { r = c; b = x; }
        return new RgbaColor(Clamp01(r + m), Clamp01(g + m), Clamp01(b + m), Clamp01(a));
    }

    private static RgbaColor OklabToRgba(double l, double a, double b, double alpha)
    {
        // oklab -> LMS -> linear sRGB -> gamma-encoded sRGB.
        var l_ = l + 0.3963377774 * a + 0.2158037573 * b;
        var m_ = l - 0.1055613458 * a - 0.0638541728 * b;
        var s_ = l - 0.0894841775 * a - 1.2914855480 * b;
        var l3 = l_ * l_ * l_;
        var m3 = m_ * m_ * m_;
        var s3 = s_ * s_ * s_;
        var r = 4.0767416621 * l3 - 3.3077115913 * m3 + 0.2309699292 * s3;
        var g = -1.2684380046 * l3 + 2.6097574011 * m3 - 0.3413193965 * s3;
        var bb = -0.0041960863 * l3 - 0.7034186147 * m3 + 1.7076147010 * s3;
        return new RgbaColor(LinearToSrgb(r), LinearToSrgb(g), LinearToSrgb(bb), Clamp01(alpha));
    }

    /// <summary>
    /// Applies the sRGB transfer curve: a linear segment near zero and a 1/2.4 power above it. For
    /// example, 0.5 becomes about 0.735, which reads as byte 188. The result is clamped because
    /// out-of-gamut oklab values can fall outside 0–1.
    /// </summary>
    private static double LinearToSrgb(double v)
    {
        if (v <= 0.0031308) v = 12.92 * v;
        else v = 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
        return Clamp01(v);
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
