/*
 * Rewrites the CSS functions --alpha(), --spacing(), --theme() and theme() in declaration values
 * and in the params of @media, @custom-media, @container and @supports at-rules. Substitute walks
 * the node tree and passes each matching string to SubstituteValue. SubstituteValue parses the
 * string into value nodes and replaces each function call with the parsed output of its handler.
 * The handlers resolve names through the design system's theme, and theme() also accepts dotted
 * legacy paths mapped through s_legacyNamespaces. A missing value falls back to any extra
 * arguments; with none given, a TailwindException is thrown.
 */
using System.Text;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// Resolves the CSS functions --alpha(…), --spacing(…), theme(…),
/// --theme(…) and the legacy theme(…) path syntax.
/// </summary>
internal static class CssFunctions
{
    /// <summary>
    /// Maps the first segment of a legacy dotted theme path to a theme variable prefix. Two keys,
    /// maxWidth and containers, share --container.
    /// </summary>
    private static readonly Dictionary<string, string> s_legacyNamespaces =
        new(StringComparer.Ordinal)
        {
            ["colors"] = "--color",
            ["borderRadius"] = "--radius",
            ["fontSize"] = "--text",
            ["fontFamily"] = "--font",
            ["fontWeight"] = "--font-weight",
            ["letterSpacing"] = "--tracking",
            ["lineHeight"] = "--leading",
            ["screens"] = "--breakpoint",
            ["boxShadow"] = "--shadow",
            ["maxWidth"] = "--container",
            ["containers"] = "--container",
            ["animation"] = "--animate",
            ["aspectRatio"] = "--aspect",
            ["blur"] = "--blur",
            ["dropShadow"] = "--drop-shadow",
            ["transitionTimingFunction"] = "--ease",
            ["perspective"] = "--perspective",
            ["insetShadow"] = "--inset-shadow",
        };

    /// <summary>
    /// A cheap substring check done before parsing. "theme(" also matches "--theme(" and any longer
    /// name ending in it, so this can pass strings that then need no change.
    /// </summary>
    private static bool MightContainFunction(string value)
    {
        return value.IndexOf("--alpha(", StringComparison.Ordinal) >= 0
            || value.IndexOf("--spacing(", StringComparison.Ordinal) >= 0
            || value.IndexOf("--theme(", StringComparison.Ordinal) >= 0
            || value.IndexOf("theme(", StringComparison.Ordinal) >= 0;
    }

    /// <summary>Resolves every CSS function present in <paramref name="ast"/>. Returns whether substitution happened.</summary>
    public static bool Substitute(List<AstNode> ast, DesignSystem ds)
    {
        // Set when a value passed the substring check and was rewritten through SubstituteValue,
        // whether or not it held a real call.
        bool any = false;
        AstNode.Walk(
            ast,
            (node, _) =>
            {
                if (node.Kind == AstKind.Declaration && node.Value is not null)
                {
                    if (MightContainFunction(node.Value))
                    {
                        any = true;
                        node.Value = SubstituteValue(node.Value, node, ds);
                    }
                }
                else if (node.Kind == AstKind.AtRule)
                {
                    if (
                        (
                            node.Name == "@media"
                            || node.Name == "@custom-media"
                            || node.Name == "@container"
                            || node.Name == "@supports"
                        )
                        && MightContainFunction(node.Params)
                    )
                    {
                        any = true;
                        // Calls in at-rule params are resolved as well. For --theme this forces
                        // inline resolution, because the source node is an at-rule.
                        node.Params = SubstituteValue(node.Params, node, ds);
                    }
                }
                return WalkAction<AstNode>.Continue;
            }
        );
        return any;
    }

    public static string SubstituteValue(string value, AstNode source, DesignSystem ds)
    {
        List<ValueNode> ast = ValueParser.Parse(value);
        int substitutions = 0;
        ValueParser.Walk(
            ast,
            (node, ctx) =>
            {
                if (node.Kind == ValueKind.Function)
                {
                    if (
                        node.Value == "--alpha"
                        || node.Value == "--spacing"
                        || node.Value == "--theme"
                        || node.Value == "theme"
                    )
                    {
                        // Counts every replaced call in this value. Past 1000 it throws, showing
                        // at most 200 characters of the value.
                        if (++substitutions > 1000)
                            throw new TailwindException(
                                "Too many nested CSS function calls while resolving `"
                                    + (
                                        value.Length > 200
                                            ? value.Substring(0, 200) + "…"
                                            : value
                                    )
                                    + "`. Check for theme variables whose `theme(…)` / `--theme(…)` values refer to each other."
                            );
                        // The call's arguments are serialized back to text, split at commas and
                        // trimmed. Example: theme(--a, 1px) gives ["--a", "1px"].
                        List<string> args = Tailwind.Internal.Js.Segment(
                            ValueParser.ToCss(node.Nodes).Trim(),
                            ','
                        );
                        for (int i = 0; i < args.Count; i++)
                            args[i] = args[i].Trim();
                        // Plain theme() goes to the legacy handler, which accepts both -- names
                        // and dotted paths.
                        string replacement = node.Value switch
                        {
                            "--alpha" => Alpha(args),
                            "--spacing" => Spacing(ds, args),
                            "--theme" => ThemeFn(ds, source, args),
                            _ => LegacyTheme(ds, args),
                        };
                        // The call node is replaced by the parsed replacement text.
                        return WalkAction<ValueNode>.Replace(ValueParser.Parse(replacement));
                    }
                }
                return WalkAction<ValueNode>.Continue;
            }
        );
        return ValueParser.ToCss(ast);
    }

    private static string Alpha(List<string> args)
    {
        // The single argument must hold a color and an alpha separated by "/". Example: "red /
        // 50%" gives color "red" and alpha "50%".
        List<string> split = Tailwind.Internal.Js.Segment(args[0], '/');
        string color = split[0].Trim();
        string alpha = split.Count > 1 ? split[1].Trim() : "";
        // A missing color or alpha throws, with an example message that fills in whichever part
        // was given.
        if (color.Length == 0 || alpha.Length == 0)
            throw new TailwindException(
                $"The --alpha(…) function requires a color and an alpha value, e.g.: `--alpha({(color.Length > 0 ? color : "var(--my-color)")} / {(alpha.Length > 0 ? alpha : "50%")})`"
            );
        if (args.Count > 1)
            throw new TailwindException(
                $"The --alpha(…) function only accepts one argument, e.g.: `--alpha({color} / {alpha})`"
            );
        return Colors.WithAlpha(color, alpha);
    }

    private static string Spacing(DesignSystem ds, List<string> args)
    {
        string value = args[0];
        if (value.Length == 0)
            throw new TailwindException(
                "The --spacing(…) function requires an argument, but received none."
            );
        if (args.Count > 1)
            throw new TailwindException(
                $"The --spacing(…) function only accepts a single argument, but received {args.Count}."
            );

        // The --spacing theme variable must exist, even when the result below does not use it.
        string? spacing = ds.Theme.Resolve(null, new[] { "--spacing" });
        if (spacing is null)
            throw new TailwindException(
                "The --spacing(…) function requires that the `--spacing` theme variable exists, but it was not found."
            );

        // A value whose parsed number is 0 gives "0px", and 1 gives the spacing value itself.
        // Anything else, including text that does not parse as a dimension, is multiplied: 4 with
        // --spacing 0.25rem gives calc(0.25rem * 4).
        Dimension? dimension = Dimension.Parse(value);
        if (dimension.HasValue)
        {
            if (dimension.Value.Number == 0)
                return "0px";
            if (dimension.Value.Number == 1)
                return spacing;
        }

        return "calc(" + spacing + " * " + value + ")";
    }

    private static string ThemeFn(DesignSystem ds, AstNode source, List<string> args)
    {
        string path = args[0];
        // --theme() takes only theme variable names, which start with "--".
        if (!path.StartsWith("--", StringComparison.Ordinal))
            throw new TailwindException(
                "The --theme(…) function can only be used with CSS variables from your theme."
            );

        bool inline = false;
        // A trailing " inline" (7 characters) is removed and sets the inline flag passed to
        // ResolveThemeValue. At-rule sources always set that flag.
        if (path.EndsWith(" inline", StringComparison.Ordinal))
        {
            inline = true;
            path = path.Substring(0, path.Length - 7);
        }
        if (source.Kind == AstKind.AtRule)
            inline = true;

        string? resolved = ds.ResolveThemeValue(path, inline);

        // With no resolved value, any arguments after the first are joined back with ", " as the
        // fallback. Without them, this throws.
        if (resolved is null)
        {
            if (args.Count > 1)
                return string.Join(", ", args.GetRange(1, args.Count - 1));
            throw new TailwindException(
                "Could not resolve value for theme function: `theme("
                    + path
                    + ")`. Consider checking if the variable name is correct or provide a fallback value to silence this error."
            );
        }

        if (args.Count == 1)
            return resolved;

        string fallback = string.Join(", ", args.GetRange(1, args.Count - 1));
        // A fallback of "initial" is ignored, and a resolved value of "initial" yields the
        // fallback instead.
        if (fallback == "initial")
            return resolved;
        if (resolved == "initial")
            return fallback;

        // When the resolved value is itself a var(), theme() or --theme() call, the fallback is
        // placed inside it. Any other resolved value ignores the fallback.
        if (
            resolved.StartsWith("var(", StringComparison.Ordinal)
            || resolved.StartsWith("theme(", StringComparison.Ordinal)
            || resolved.StartsWith("--theme(", StringComparison.Ordinal)
        )
        {
            List<ValueNode> parsed = ValueParser.Parse(resolved);
            InjectFallback(parsed, fallback);
            return ValueParser.ToCss(parsed);
        }

        return resolved;
    }

    private static void InjectFallback(List<ValueNode> ast, string fallback)
    {
        ValueParser.Walk(
            ast,
            (node, _) =>
            {
                if (node.Kind != ValueKind.Function)
                    return WalkAction<ValueNode>.Continue;
                if (node.Value != "var" && node.Value != "theme" && node.Value != "--theme")
                    return WalkAction<ValueNode>.Continue;

                // A var, theme or --theme call with one child node gets ", fallback" appended. A
                // call with more children has its last word replaced by the fallback, but only if
                // that word is "initial".
                if (node.Nodes.Count == 1)
                {
                    node.Nodes.Add(ValueNode.Word(", " + fallback));
                }
                else
                {
                    ValueNode last = node.Nodes[node.Nodes.Count - 1];
                    if (last.Kind == ValueKind.Word && last.Value == "initial")
                        last.Value = fallback;
                }
                return WalkAction<ValueNode>.Continue;
            }
        );
    }

    private static string LegacyTheme(DesignSystem ds, List<string> args)
    {
        // Quotes around the path are removed first, so theme('colors.red.500') and
        // theme(colors.red.500) resolve alike.
        string path = Unquote(args[0]);

        string? resolved;
        // A -- name is resolved inline; anything else is read as a dotted legacy path.
        if (path.StartsWith("--", StringComparison.Ordinal))
        {
            resolved = ds.ResolveThemeValue(path, true);
        }
        else
        {
            resolved = ResolveLegacyPath(ds, path);
        }

        // An unresolved path uses any extra arguments as the fallback; with none, it throws.
        if (resolved is null && args.Count > 1)
            return string.Join(", ", args.GetRange(1, args.Count - 1));

        if (resolved is null)
            throw new TailwindException(
                "Could not resolve value for theme function: `theme("
                    + path
                    + ")`. Consider checking if the path is correct or provide a fallback value to silence this error."
            );
        return resolved;
    }

    private static string? ResolveLegacyPath(DesignSystem ds, string path)
    {
        string? opacity = null;
        // A trailing "/opacity" is split off and applied to the result. Example:
        // "colors.red.500/50%" looks up --color-red-500 and then applies alpha 50%.
        int slash = path.LastIndexOf('/');
        if (slash != -1)
        {
            opacity = path.Substring(slash + 1).Trim();
            path = path.Substring(0, slash).Trim();
        }

        string[] keypath = path.Split('.');
        if (keypath.Length == 0)
            return null;

        string? value = null;
        // spacing.px gives 1px and spacing.0 gives 0px. A key accepted by IsMultipleOfQuarter is
        // multiplied by 0.25 and given the rem unit, so spacing.4 gives 1rem; any other key leaves
        // the value null.
        if (keypath[0] == "spacing" && keypath.Length >= 2)
        {
            string rest = string.Join(".", keypath, 1, keypath.Length - 1);
            if (rest == "px")
                value = "1px";
            else if (rest == "0")
                value = "0px";
            else if (Tailwind.Internal.Js.IsMultipleOfQuarter(rest))
                value =
                    Tailwind.Internal.Js.NumberToString(Tailwind.Internal.Js.Number(rest) * 0.25)
                    + "rem";
        }
        else if (s_legacyNamespaces.TryGetValue(keypath[0], out string? namespaceStart))
        {
            // The remaining segments are joined onto the prefix with "-", and DEFAULT segments are
            // dropped. Examples: borderRadius.DEFAULT gives --radius, and fontSize.sm gives
            // --text-sm.
            List<string> parts = new();
            for (int i = 1; i < keypath.Length; i++)
            {
                if (keypath[i] != "DEFAULT")
                    parts.Add(keypath[i]);
            }
            string varName =
                parts.Count == 0
                    ? namespaceStart
                    : namespaceStart + "-" + string.Join("-", parts);
            value = ds.Theme.ResolveValue(null, new[] { varName });
        }

        if (value is null)
            return null;
        // An empty opacity after the slash is ignored.
        if (opacity is not null && opacity.Length > 0)
            return Colors.WithAlpha(value, opacity);
        return value;
    }

    private static string Unquote(string value)
    {
        // Input that does not start with a quote is returned unchanged.
        if (value.Length == 0 || (value[0] != '\'' && value[0] != '"'))
            return value;
        StringBuilder builder = new();
        char quote = value[0];
        // The first and last characters are dropped as the quotes. A backslash before the quote
        // character or before another backslash is removed, so 'a\'b' becomes a'b.
        for (int i = 1; i < value.Length - 1; i++)
        {
            char c = value[i];
            char next = value[i + 1];
            if (c == '\\' && (next == quote || next == '\\'))
            {
                builder.Append(next);
                i++;
                continue;
            }
            builder.Append(c);
        }
        return builder.ToString();
    }
}
