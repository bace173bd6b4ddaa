/*
 * Classifies arbitrary values by CSS data type with anchored regexes and small hand checks, and
 * spaces the operators inside math functions. Infer tries the requested types in order and returns
 * the first match. Most numeric checks also accept any value that contains a known math function
 * call, so a calc(...) counts as length, number, percentage or ratio alike.
 * AddWhitespaceAroundMathOperators is one left-to-right pass that records, for each open
 * parenthesis, whether it is inside a math function, and decides for each + - * / whether it is a
 * binary operator.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalleDor.Tailwind.Internal;

/// <summary>
/// Infers the CSS data type of an arbitrary value (infer-data-type): the first of the requested
/// types whose check passes, or null. <c>var(...)</c> values have no inferable type.
/// </summary>
internal static class DataTypes
{
    /// <summary>
    /// Optional sign, optional integer part and dot, required digits, optional exponent: "1", ".5"
    /// and "-2.5e3" match, while "1." and "e3" do not.
    /// </summary>
    private const string Num = @"[+-]?\d*\.?\d+(?:[eE][+-]?\d+)?";
    private static readonly Regex s_number = new("^" + Num + "$", RegexOptions.CultureInvariant);
    private static readonly Regex s_percentage = new("^" + Num + "%$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Two numbers around a slash with optional spaces, e.g. "16 / 9" or "4/3".
    /// </summary>
    private static readonly Regex s_fraction = new("^" + Num + @"\s*/\s*" + Num + "$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A number followed directly by one of these units: "2rem" matches, a bare "0" does not.
    /// </summary>
    private static readonly Regex s_length = new("^" + Num + "(cm|mm|Q|in|pc|pt|px|em|ex|ch|rem|lh|rlh|vw|vh|vmin|vmax|vb|vi|svw|svh|lvw|lvh|dvw|dvh|cqw|cqh|cqi|cqb|cqmin|cqmax)$", RegexOptions.CultureInvariant);
    private static readonly Regex s_angle = new("^" + Num + "(deg|rad|grad|turn)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly three numbers separated by one or more spaces, e.g. "1 0 0".
    /// </summary>
    private static readonly Regex s_vector = new("^" + Num + " +" + Num + " +" + Num + "$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Singleline lets the url contents span line breaks.
    /// </summary>
    private static readonly Regex s_url = new(@"^url\(.*\)$", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    private static readonly Regex s_imageFn = new(@"^(?:element|image|cross-fade|image-set)\(", RegexOptions.CultureInvariant);
    private static readonly Regex s_gradientFn = new(@"^(repeating-)?(conic|linear|radial)-gradient\(", RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive, so "RGB(" counts as a color function like "rgb(".
    /// </summary>
    private static readonly Regex s_colorFn = new(@"^(rgba?|hsla?|hwb|color|(ok)?(lab|lch)|light-dark|color-mix)\(", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Used both for type checks and to decide which parentheses hold math.
    /// </summary>
    private static readonly string[] s_mathFns = { "calc", "min", "max", "clamp", "mod", "rem", "sin", "cos", "tan", "asin", "acos", "atan", "atan2", "pow", "sqrt", "hypot", "log", "exp", "round" };

    /// <summary>
    /// Lookups go through IsNamedColor, which lowercases the value first.
    /// </summary>
    private static readonly HashSet<string> s_namedColors = new(
        ("aliceblue antiquewhite aqua aquamarine azure beige bisque black blanchedalmond blue blueviolet brown burlywood " +
         "cadetblue chartreuse chocolate coral cornflowerblue cornsilk crimson cyan darkblue darkcyan darkgoldenrod darkgray " +
         "darkgreen darkgrey darkkhaki darkmagenta darkolivegreen darkorange darkorchid darkred darksalmon darkseagreen " +
         "darkslateblue darkslategray darkslategrey darkturquoise darkviolet deeppink deepskyblue dimgray dimgrey dodgerblue " +
         "firebrick floralwhite forestgreen fuchsia gainsboro ghostwhite gold goldenrod gray green greenyellow grey honeydew " +
         "hotpink indianred indigo ivory khaki lavender lavenderblush lawngreen lemonchiffon lightblue lightcoral lightcyan " +
         "lightgoldenrodyellow lightgray lightgreen lightgrey lightpink lightsalmon lightseagreen lightskyblue lightslategray " +
         "lightslategrey lightsteelblue lightyellow lime limegreen linen magenta maroon mediumaquamarine mediumblue " +
         "mediumorchid mediumpurple mediumseagreen mediumslateblue mediumspringgreen mediumturquoise mediumvioletred " +
         "midnightblue mintcream mistyrose moccasin navajowhite navy oldlace olive olivedrab orange orangered orchid " +
         "palegoldenrod palegreen paleturquoise palevioletred papayawhip peachpuff peru pink plum powderblue purple " +
         "rebeccapurple red rosybrown royalblue saddlebrown salmon sandybrown seagreen seashell sienna silver skyblue " +
         "slateblue slategray slategrey snow springgreen steelblue tan teal thistle tomato turquoise violet wheat white " +
         "whitesmoke yellow yellowgreen transparent currentcolor canvas canvastext linktext visitedtext activetext " +
         "buttonface buttontext buttonborder field fieldtext highlight highlighttext selecteditem selecteditemtext mark " +
         "marktext graytext accentcolor accentcolortext").Split(' '), StringComparer.Ordinal);

    /// <summary>The first type in <paramref name="types"/> that the value fits, or null.</summary>
    public static string? Infer(string value, params string[] types)
    {
        // A var(...) value has no inferable type, whatever types were asked for.
        if (value.StartsWith("var(", StringComparison.Ordinal))
            return null;
        // Order decides ties: Infer("10px", "number", "length") fails number, since the regex
        // rejects the unit and there is no parenthesis, then returns "length".
        foreach (string type in types)
            if (Is(type, value))
                return type;
        return null;
    }

    /// <summary>
    /// Unknown type names never match.
    /// </summary>
    private static bool Is(string type, string value) => type switch
    {
        "color" => IsColor(value),
        "length" => IsLength(value),
        "percentage" => IsPercentage(value),
        "ratio" => s_fraction.IsMatch(value) || HasMathFn(value),
        "number" => IsNumber(value),
        "integer" => Js.IsPositiveInteger(value),
        "url" => s_url.IsMatch(value),
        "position" => IsBackgroundPosition(value),
        "bg-size" => IsBackgroundSize(value),
        "line-width" => IsLineWidth(value),
        "image" => IsImage(value),
        "family-name" => IsFamilyName(value),
        "generic-name" => value is "serif" or "sans-serif" or "monospace" or "cursive" or "fantasy" or "system-ui" or "ui-serif" or "ui-sans-serif" or "ui-monospace" or "ui-rounded" or "math" or "emoji" or "fangsong",
        "absolute-size" => value is "xx-small" or "x-small" or "small" or "medium" or "large" or "x-large" or "xx-large" or "xxx-large",
        "relative-size" => value is "larger" or "smaller",
        "angle" => s_angle.IsMatch(value),
        "vector" => s_vector.IsMatch(value),
        _ => false,
    };

    /// <summary>
    /// A leading '#' is enough to count as a color, e.g. "#fff".
    /// </summary>
    public static bool IsColor(string value)
        => (value.Length > 0 && value[0] == '#') || s_colorFn.IsMatch(value) || IsNamedColor(value);

    public static bool IsNamedColor(string value) => s_namedColors.Contains(value.ToLowerInvariant());

    public static bool IsLength(string value) => s_length.IsMatch(value) || HasMathFn(value);

    private static bool IsNumber(string value) => s_number.IsMatch(value) || HasMathFn(value);

    private static bool IsPercentage(string value) => s_percentage.IsMatch(value) || HasMathFn(value);

    /// <summary>
    /// Plain substring search for "name(" anywhere in the input: "max(1px,2px)" and "1px +
    /// calc(2px)" are both true. Input with no '(' returns at once.
    /// </summary>
    private static bool HasMathFn(string input)
    {
        if (input.IndexOf('(') < 0)
            return false;
        foreach (string fn in s_mathFns)
            if (input.Contains(fn + "(", StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Every space-separated part must be a length, a number or a width keyword: "1px thick"
    /// passes, "1px solid" fails.
    /// </summary>
    private static bool IsLineWidth(string value)
    {
        foreach (string part in Js.Segment(value, ' '))
            if (!(IsLength(part) || IsNumber(part) || part is "thin" or "medium" or "thick"))
                return false;
        return true;
    }

    /// <summary>
    /// var(...) parts are skipped but not counted, so "var(--a)" alone is false while "url(a.png),
    /// var(--b)" is true.
    /// </summary>
    private static bool IsImage(string value)
    {
        int count = 0;
        foreach (string part in Js.Segment(value, ','))
        {
            if (part.StartsWith("var(", StringComparison.Ordinal))
                continue;
            if (s_url.IsMatch(part) || s_gradientFn.IsMatch(part) || s_imageFn.IsMatch(part))
            {
                count++;
                continue;
            }
            return false;
        }
        return count > 0;
    }

    /// <summary>
    /// A part starting with a digit rejects the whole value; var(...) parts don't count towards the
    /// required one name.
    /// </summary>
    private static bool IsFamilyName(string value)
    {
        int count = 0;
        foreach (string part in Js.Segment(value, ','))
        {
            // A family name never starts with a digit.
            if (part.Length > 0 && part[0] >= '0' && part[0] <= '9')
                return false;
            if (part.StartsWith("var(", StringComparison.Ordinal))
                continue;
            count++;
        }
        return count > 0;
    }

    /// <summary>
    /// Keywords, lengths and percentages count, var(...) is skipped, and anything else rejects:
    /// "center 10%" passes, "middle" fails.
    /// </summary>
    private static bool IsBackgroundPosition(string value)
    {
        int count = 0;
        foreach (string part in Js.Segment(value, ' '))
        {
            if (part is "center" or "top" or "right" or "bottom" or "left") { count++; continue; }
            if (part.StartsWith("var(", StringComparison.Ordinal)) continue;
            if (IsLength(part) || IsPercentage(part)) { count++; continue; }
            return false;
        }
        return count > 0;
    }

    /// <summary>
    /// Each comma part is cover, contain, or one or two values that are auto, a length or a
    /// percentage. A part with unfit values is not counted but does not reject the rest; more than
    /// two values rejects outright.
    /// </summary>
    private static bool IsBackgroundSize(string value)
    {
        int count = 0;
        foreach (string size in Js.Segment(value, ','))
        {
            if (size is "cover" or "contain") { count++; continue; }
            List<string> values = Js.Segment(size, ' ');
            if (values.Count != 1 && values.Count != 2)
                return false;
            bool all = true;
            foreach (string v in values)
                if (!(v == "auto" || IsLength(v) || IsPercentage(v))) { all = false; break; }
            if (all)
                count++;
        }
        return count > 0;
    }

    /// <summary>
    /// Spaces the binary operators inside math functions, e.g. <c>calc(1px+2px*-1)</c> gives
    /// <c>calc(1px + 2px * -1)</c>. A sign that starts a number, an exponent, and dashes inside
    /// identifiers (<c>var(--a-b)</c>) are left alone, as is everything outside math functions.
    /// </summary>
    public static string AddWhitespaceAroundMathOperators(string input)
    {
        // Returns the input unchanged when no math function appears.
        if (input.IndexOf('(') < 0 || !HasMathFn(input))
            return input;

        var result = new StringBuilder(input.Length + 8);
        // For each open paren: whether its content is math (true) or something else (false).
        var stack = new Stack<bool>();
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '(')
            {
                // Walk back over the function name just written.
                int j = result.Length - 1;
                while (j >= 0 && (char.IsLetterOrDigit(result[j]) || result[j] == '-' || result[j] == '_')) j--;
                // Reads the identifier just written before '(': "calc" makes a math scope, "var"
                // does not. A bare '(' inside math inherits it, so calc((1+2)*3) spaces both
                // levels.
                string name = result.ToString(j + 1, result.Length - j - 1);
                bool isMath = Array.IndexOf(s_mathFns, name) >= 0 || (name.Length == 0 && stack.Count > 0 && stack.Peek());
                stack.Push(isMath);
                result.Append(c);
                continue;
            }
            if (c == ')')
            {
                // A ')' with no open paren is copied without touching the stack.
                if (stack.Count > 0) stack.Pop();
                result.Append(c);
                continue;
            }

            // Only the innermost scope counts, so the dashes in var(--a-b) inside calc sit in a
            // non-math scope and are copied as is.
            bool inMath = stack.Count > 0 && stack.Peek();
            if (inMath && (c == '*' || c == '/' || c == '+' || c == '-'))
            {
                // Spaces are skipped when looking back, so "* -" still sees '*' as the previous
                // character.
                char prev = PrevNonSpace(result);
                // Unary when nothing precedes the operator or it follows '(' ',' or another
                // operator; a preceding '-' counts only when a space has already been written
                // after it.
                bool unary = prev == '\0' || prev == '(' || prev == ',' || prev == '*' || prev == '/' || prev == '+' || prev == '-' && result.Length > 0 && result[^1] == ' ';
                if (c is '+' or '-')
                {
                    // Part of an identifier (`--a-b`, `var(--x)`), an exponent (`1e-3`) or a sign.
                    if (result.Length > 0 && result[^1] != ' ' && (char.IsLetterOrDigit(result[^1]) || result[^1] == '-' || result[^1] == '_' || result[^1] == '%' || result[^1] == '.'))
                    {
                        // An 'e' right after a digit is an exponent, so the '-' in "1e-3" stays
                        // attached.
                        bool exponent = (result[^1] == 'e' || result[^1] == 'E') && result.Length > 1 && char.IsDigit(result[^2]);
                        // A letter that is a unit after a number is not an identifier: in "2px-1",
                        // IsAfterNumber holds, so the '-' becomes " - ".
                        bool ident = result[^1] == '-' || char.IsLetter(result[^1]) && !IsAfterNumber(result) || result[^1] == '_';
                        // Exponents, identifiers and a "--" that starts a custom property name are
                        // copied unchanged.
                        if (exponent || ident || c == '-' && i + 1 < input.Length && input[i + 1] == '-')
                        {
                            result.Append(c);
                            continue;
                        }
                    }
                    else if (unary)
                    {
                        // A sign after an operator or separator stays glued to its number:
                        // "2px*-1" keeps "-1".
                        result.Append(c);
                        continue;
                    }
                }
                else if (unary && prev == '\0')
                {
                    // A '*' or '/' with nothing before it at all is copied unchanged.
                    result.Append(c);
                    continue;
                }

                // Trailing spaces are trimmed and one space put on each side, and the loop skips
                // any spaces that follow in the input, so "1px  +   2px" becomes "1px + 2px".
                TrimEnd(result);
                result.Append(' ').Append(c).Append(' ');
                while (i + 1 < input.Length && input[i + 1] == ' ') i++;
                continue;
            }

            result.Append(c);
        }
        return result.ToString();
    }

    /// <summary>
    /// Returns '\0' when the builder is empty or holds only spaces.
    /// </summary>
    private static char PrevNonSpace(StringBuilder sb)
    {
        for (int i = sb.Length - 1; i >= 0; i--)
            if (sb[i] != ' ')
                return sb[i];
        return '\0';
    }

    // True when the letters just written are a unit after a number, e.g. `2px`.
    private static bool IsAfterNumber(StringBuilder sb)
    {
        // Steps back over letters and '%', then checks for a digit or '.': "2px" is true, "ab" and
        // "--ab" are false.
        int i = sb.Length - 1;
        while (i >= 0 && (char.IsLetter(sb[i]) || sb[i] == '%')) i--;
        return i >= 0 && (char.IsDigit(sb[i]) || sb[i] == '.');
    }

    /// <summary>
    /// Removes every trailing space so the operator gets exactly one space before it.
    /// </summary>
    private static void TrimEnd(StringBuilder sb)
    {
        while (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
    }
}
