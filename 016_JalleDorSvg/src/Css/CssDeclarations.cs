using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Svg.Model;
using JalleDor.Svg.Rendering;

namespace JalleDor.Svg.Css;

/// A recognised declaration: a presentation property, a raw value string (trimmed), and
/// whether it carried !important.
internal readonly struct CssDeclaration
{
    public CssDeclaration(SvgProperty property, string value, bool important)
    {
        Property = property;
        Value = value;
        Important = important;
    }

    public SvgProperty Property { get; }
    public string Value { get; }
    public bool Important { get; }
}

/// Declaration lists, shared by the inline <c>style=""</c> attribute and style-sheet rule
/// bodies. Unrecognised properties are dropped silently; recognised ones whose value fails
/// validation are dropped with a diagnostic.
internal static class CssDeclarations
{
    /// Splits <paramref name="text"/> on ';' (quoted spans and parentheses shield their own
    /// semicolons — "font-family" values are the realistic offender) and appends the
    /// recognised declarations in order.
    public static void Parse(string text, List<CssDeclaration> output,
        DiagnosticBag? diag = null, int offset = -1)
        => Parse(text, 0, text.Length, output, diag, offset);

    public static void Parse(string text, int start, int end, List<CssDeclaration> output,
        DiagnosticBag? diag = null, int offset = -1)
    {
        // Rare input, and the cheapest thing: strip comments once, up front — every string
        // and paren shield below then sees text without comment noise, and the dominant
        // comment-free path pays one IndexOf.
        if (text.IndexOf("/*", start, end - start, StringComparison.Ordinal) >= 0)
        {
            // Positions now refer to the stripped copy, so the range restarts at zero.
            text = StripComments(text, start, end);
            start = 0;
            end = text.Length;
        }

        // Each outer pass consumes one declaration; the loop's ++i steps past its ';'. Example:
        // "fill:red;stroke:blue" adds fill, then stroke.
        for (int i = start; i < end; ++i)
        {
            int declStart = i;
            int parenDepth = 0;
            while (i < end)
            {
                char c = text[i];
                if (c == '"' || c == '\'')
                {
                    // An unclosed quote runs to the end, swallowing every later semicolon into one
                    // declaration.
                    int close = text.IndexOf(c, i + 1, end - i - 1);
                    i = close < 0 ? end : close + 1;
                    continue;
                }

                // A stray ')' never drives the depth below zero, so it cannot hide later
                // semicolons.
                if (c == '(')
                    ++parenDepth;
                else if (c == ')')
                    parenDepth = Math.Max(0, parenDepth - 1);
                else if (c == ';' && parenDepth == 0)
                    break;
                ++i;
            }

            // Empty segments (";;" or a trailing ';') reach here too and drop out for lack of a
            // colon.
            AddDeclaration(text, declStart, i, output, diag, offset);
        }
    }

    /// CSS comments → single spaces (CSS2 §4.1.8), so a comment never splices two tokens
    /// together (`border-/* x */radius:5px` stays broken). Quoted strings are copied verbatim.
    internal static string StripComments(string text, int start, int end)
    {
        var sb = new StringBuilder(end - start);
        for (int i = start; i < end;)
        {
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                int close = text.IndexOf(c, i + 1, end - i - 1);
                int stop = close < 0 ? end : close + 1;
                sb.Append(text, i, stop - i);
                i = stop;
            }
            else if (c == '/' && i + 1 < end && text[i + 1] == '*')
            {
                // An unterminated comment removes everything up to the end of the range.
                int close = i + 2 < end ? text.IndexOf("*/", i + 2, end - i - 2, StringComparison.Ordinal) : -1;
                i = close < 0 ? end : close + 2;
                sb.Append(' ');
            }
            else
            {
                sb.Append(c);
                ++i;
            }
        }

        return sb.ToString();
    }

    private static void AddDeclaration(string text, int start, int end, List<CssDeclaration> output,
        DiagnosticBag? diag, int offset)
    {
        // Only the first colon splits, so values may contain colons.
        int colon = text.IndexOf(':', start, end - start);
        if (colon < 0)
            return; // malformed declaration

        // Lower-casing makes property names case-insensitive against ByName's lower-case keys.
        string name = text.Substring(start, colon - start).Trim().ToLowerInvariant();
        if (!SvgProperties.TryGet(name, out var property))
            return; // a property this kit doesn't handle

        string value = text.Substring(colon + 1, end - colon - 1).Trim();
        bool important = false;
        // Only a trailing "!important" counts, space allowed after the '!'. Example: "red !
        // important" gives "red", important.
        int bang = value.LastIndexOf('!');
        if (bang >= 0 && string.Equals(value.Substring(bang + 1).Trim(), "important", StringComparison.OrdinalIgnoreCase))
        {
            important = true;
            value = value.Substring(0, bang).Trim();
        }

        // A value that was only "!important" is dropped without a diagnostic.
        if (value.Length == 0)
            return;

        if (!ComputedStyle.IsValidDeclaration(property, value))
        {
            // Values longer than 40 characters are cut to 40 plus an ellipsis in the message.
            diag?.Add(SvgDiagnosticCode.InvalidValue,
                $"Invalid CSS value '{(value.Length > 40 ? value.Substring(0, 40) + "…" : value)}' for '{name}' was ignored.", offset);
            return;
        }

        output.Add(new CssDeclaration(property, value, important));
    }
}
