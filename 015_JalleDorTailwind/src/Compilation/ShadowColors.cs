/*
 * Rewrites the color inside shadow values through a caller-supplied function and keeps the rest of
 * each shadow's text. Replace splits the value on top-level commas, parses each shadow into value
 * nodes and walks them, counting length-like tokens and unrecognised words. It then swaps the
 * first explicit color, appends one when there is none, or treats a lone unrecognised token as the
 * color. AlphaReplacedShadow and AlphaReplacedDropShadow pass Replace a callback that applies
 * alpha, and they add an @supports override when a var() is involved.
 */
using System.Text.RegularExpressions;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Compilation;

// Shadow values have their <color> argument rewritten while the surrounding
// syntax (lengths, keywords, numbers, commas) stays intact. The value-syntax
// walker gives us that: we parse the shadow list, find the color
// words/functions, and swap their text in place.
internal static class ShadowColors
{
    /// <summary>
    /// Matched against the lowercased word; these are neither lengths nor colors, so they never
    /// become the guessed color.
    /// </summary>
    private static readonly HashSet<string> s_keywords = new(StringComparer.Ordinal)
    {
        "inset", "inherit", "initial", "revert", "unset",
    };
    /// <summary>
    /// Each of these counts as one length as a whole, for example calc(1px * 2), and the walker is
    /// told to Skip it.
    /// </summary>
    private static readonly HashSet<string> s_mathFns = new(StringComparer.Ordinal)
    {
        "calc", "clamp", "max", "min", "--spacing",
    };
    /// <summary>
    /// Function names taken as an explicit color; in 0 1px rgb(0 0 0 / 50%) the rgb(...) node is
    /// the one replaced.
    /// </summary>
    private static readonly HashSet<string> s_colorFns = new(StringComparer.Ordinal)
    {
        "color", "color-mix", "contrast-color", "device-cmyk",
        "hsl", "hsla", "hwb", "lab", "lch", "light-dark", "oklab", "oklch",
        "rgb", "rgba", "--alpha",
    };
    /// <summary>
    /// Matches a token that starts with an optional minus and then digits or a dot plus digits,
    /// with anything after: 0, 2px, -1px and .5rem all count, and 1.5rem matches through the lazy
    /// tail.
    /// </summary>
    private static readonly Regex s_length = new("^-?(\\d+|\\.\\d+)(.*?)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each shadow is handled on its own, and the results are joined with comma-space; for 0 1px
    /// 2px #000, none the #000 goes through replacement and none is kept as it is.
    /// </summary>
    public static string Replace(string input, Func<string, string> replacement)
    {
        List<string> segments = Js.Segment(input, ',');
        List<string> output = new(segments.Count);

        foreach (string rawSegment in segments)
        {
            string segment = rawSegment.Trim();
            List<ValueNode> shadow = ValueParser.Parse(segment);
            int lengths = 0;
            bool replaced = false;

            // Pass one: find the color nodes. The first time one is found we
            // swap its text for `replacement(css)` and stop the walk.
            ValueNode? lastWord = null;
            // Counts tokens that are not keywords, lengths or explicit colors; lastWord keeps the
            // latest of them for the single-candidate guess below.
            int otherWords = 0;

            // Serializes only this node, passes that text to replacement and parses the result
            // again, so the callback may return several tokens or a function.
            static List<ValueNode> Replacer(Func<string, string> replacement, ValueNode node)
            {
                string css = replacement(ValueParser.ToCss(new List<ValueNode> {node}));
                return ValueParser.Parse(css);
            }

            ValueParser.Walk(shadow, (node, _) =>
            {
                switch (node.Kind)
                {
                    case ValueKind.Word:
                    {
                        string lowered = node.Value.ToLowerInvariant();
                        if (s_keywords.Contains(lowered))
                        {
                            return WalkAction<ValueNode>.Continue;
                        }
                        if (s_length.IsMatch(lowered))
                        {
                            lengths++;
                            return WalkAction<ValueNode>.Continue;
                        }
                        // A leading # is taken as a hex color without checking its digits.
                        if ((node.Value.Length > 0 && node.Value[0] == '#') || DataTypes.IsNamedColor(node.Value))
                        {
                            replaced = true;
                            // ReplaceStop ends the walk, so only the first explicit color in a
                            // shadow is rewritten and any later one stays as written.
                            return WalkAction<ValueNode>.ReplaceStop(Replacer(replacement, node));
                        }
                        lastWord = node;
                        otherWords++;
                        return WalkAction<ValueNode>.Continue;
                    }

                    case ValueKind.Function:
                    {
                        string lowered = node.Value.ToLowerInvariant();
                        if (s_colorFns.Contains(lowered))
                        {
                            replaced = true;
                            return WalkAction<ValueNode>.ReplaceStop(Replacer(replacement, node));
                        }
                        if (s_mathFns.Contains(lowered))
                        {
                            lengths++;
                            return WalkAction<ValueNode>.Skip;
                        }
                        lastWord = node;
                        otherWords++;
                        return WalkAction<ValueNode>.Skip;
                    }
                }
                return WalkAction<ValueNode>.Continue;
            });

            if (replaced)
            {
                output.Add(ValueParser.ToCss(shadow));
                continue;
            }

            if (lengths < 2)
            {
                // Not enough geometry to be a real shadow — leave it alone.
                output.Add(segment);
                continue;
            }

            // Example: 0 1px 2px has three lengths and no other word, so it becomes 0 1px 2px
            // followed by replacement("currentcolor").
            if (otherWords == 0)
            {
                // The explicit `currentcolor` is common enough that we
                // generate it as a fallback so the compiled CSS doesn't
                // depend on an inherited color.
                output.Add(segment + " " + replacement("currentcolor"));
                continue;
            }

            // Whether exactly one unknown token exists is known only after the first walk, so a
            // second walk finds it by reference and replaces it. 0 1px 2px var(--c) rewrites
            // var(--c), while inset 0 1px foo bar keeps its text.
            if (otherWords == 1 && lastWord != null)
            {
                ValueNode target = lastWord;
                ValueParser.Walk(shadow, (node, _) =>
                {
                    if (ReferenceEquals(node, target))
                    {
                        replaced = true;
                        return WalkAction<ValueNode>.ReplaceStop(Replacer(replacement, node));
                    }
                    return WalkAction<ValueNode>.Skip;
                });
            }

            output.Add(replaced ? ValueParser.ToCss(shadow) : segment);
        }

        return string.Join(", ", output);
    }

    public static List<AstNode> AlphaReplacedShadow(string property, string value, string? alpha, Func<string, string> varInjector, string prefix = "")
    {
        bool requiresFallback = false;
        // requiresFallback is set as a side effect of this call, so it is read only after Replace
        // returns.
        string replaced = Replace(value, color =>
        {
            if (alpha == null)
            {
                return varInjector(color);
            }
            if (color.StartsWith("current", StringComparison.Ordinal))
            {
                return varInjector(Colors.WithAlpha(color, alpha));
            }
            if (color.StartsWith("var(", StringComparison.Ordinal)
                || alpha.StartsWith("var(", StringComparison.Ordinal))
            {
                requiresFallback = true;
                return varInjector(Colors.ReplaceAlpha(color, alpha));
            }
            return varInjector(Colors.ReplaceAlpha(color, alpha));
        });

        // A non-empty prefix is trimmed and put before each comma-separated shadow: prefix "inset
        // " turns a, b into inset a, inset b.
        string Compose(string v) => prefix.Length == 0 ? v : string.Join(", ", Js.Segment(v, ',').Select(x => prefix.Trim() + " " + x.Trim()));

        if (requiresFallback)
        {
            return new List<AstNode>
            {
                AstNode.Decl(property, Compose(Replace(value, varInjector)), false),
                AstNode.RuleOrAtRule(
                    "@supports (color: lab(from red l a b))",
                    new List<AstNode> { AstNode.Decl(property, Compose(replaced), false) }),
            };
        }
        return new List<AstNode> { AstNode.Decl(property, Compose(replaced), false) };
    }

    /// <summary>
    /// Uses the same alpha rules for filter drop-shadows. Each comma segment is rewritten alone,
    /// wrapped as drop-shadow(...), and the pieces are joined with spaces. The prefix is put in
    /// front once, untrimmed, so the caller supplies any separator.
    /// </summary>
    public static List<AstNode> AlphaReplacedDropShadow(string property, string value, string? alpha, Func<string, string> varInjector, string prefix = "")
    {
        bool requiresFallback = false;
        List<string> segments = Js.Segment(value, ',');
        List<string> replacedSegments = new(segments.Count);

        foreach (string segment in segments)
        {
            string s = Replace(segment, color =>
            {
                if (alpha == null)
                {
                    return varInjector(color);
                }
                if (color.StartsWith("current", StringComparison.Ordinal))
                {
                    return varInjector(Colors.WithAlpha(color, alpha));
                }
                if (color.StartsWith("var(", StringComparison.Ordinal)
                    || alpha.StartsWith("var(", StringComparison.Ordinal))
                {
                    requiresFallback = true;
                }
                return varInjector(Colors.ReplaceAlpha(color, alpha));
            });
            replacedSegments.Add("drop-shadow(" + s + ")");
        }

        string replaced = string.Join(" ", replacedSegments);
        if (requiresFallback)
        {
            // The fallback redoes the segments with varInjector alone, so no alpha is applied.
            List<string> fallback = new(segments.Count);
            foreach (string segment in segments)
            {
                fallback.Add("drop-shadow(" + Replace(segment, varInjector) + ")");
            }
            return new List<AstNode>
            {
                AstNode.Decl(property, prefix + string.Join(" ", fallback), false),
                AstNode.RuleOrAtRule(
                    "@supports (color: lab(from red l a b))",
                    new List<AstNode> { AstNode.Decl(property, prefix + replaced, false) }),
            };
        }
        return new List<AstNode> { AstNode.Decl(property, prefix + replaced, false) };
    }
}
