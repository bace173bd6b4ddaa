using System.Text.RegularExpressions;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

// compile/custom-utilities.ts — `@utility`: registers a custom utility under the given name.
// A trailing `-*` makes it functional, resolved per candidate through `--value()` /
// `--modifier()`; otherwise it is a static utility.
internal static class CustomUtilities
{
    private static readonly string[] s_bareTypes = new[] { "number", "integer", "ratio", "percentage" };

    /// <summary>
    /// Returns null when the unescaped name fits neither the functional nor the static shape, so
    /// nothing is registered.
    /// </summary>
    public static Action<DesignSystem>? Create(AstNode node)
    {
        /* Unescape the name: `@utility foo\:bar { }` compiles to the `.foo\:bar` utility.
           utilities.ts:260. */
        string name = Js.Unescape(node.Params);

        // Functional is tested first: `foo-*` also fails the static check, since its trailing `*`
        // is not an allowed character.
        if (IsValidFunctionalUtilityName(name))
            return ds => RegisterFunctional(name, node, ds);

        if (IsValidStaticUtilityName(name))
            return ds => ds.Utilities.Static(name, () => AstNode.CloneList(node.Nodes));

        return null;
    }

    /// <summary>
    /// The functional compile. Normalise the `--value()` / `--modifier()` type lists once; then per
    /// candidate resolve value/modifier and substitute. A declaration whose function cannot be
    /// resolved is dropped; when no `--value()` resolves at all, the candidate compiles to nothing.
    /// </summary>
    private static void RegisterFunctional(string name, AstNode node, DesignSystem ds)
    {
        // The type lists are normalised in place on the registered node once, at registration;
        // each candidate later works on its own clone of the result.
        AstNode.Walk(node.Nodes, static (AstNode n, WalkContext<AstNode> _) =>
        {
            if (n.Kind != AstKind.Declaration || n.Value == null) return WalkAction<AstNode>.Continue;
            if (n.Value.IndexOf("--value(", StringComparison.Ordinal) < 0
                && n.Value.IndexOf("--modifier(", StringComparison.Ordinal) < 0)
                return WalkAction<AstNode>.Continue;

            List<ValueNode> ast = ValueParser.Parse(n.Value);
            ValueParser.Walk(ast, static (fn, _) =>
            {
                if (fn.Kind != ValueKind.Function) return WalkAction<ValueNode>.Continue;
                if (fn.Value != "--value" && fn.Value != "--modifier") return WalkAction<ValueNode>.Continue;

                // Types are split on top-level commas only, so a comma inside `--default(a, b)`
                // stays within that one entry.
                List<string> types = Js.Segment(ValueParser.ToCss(fn.Nodes), ',');
                for (int t = 0; t < types.Count; t++)
                {
                    string ty = types[t].Trim();
                    /* `--default(...)` is the fallback used when the candidate supplies nothing;
                       it is kept as written. */
                    if (ty.StartsWith("--default(", StringComparison.Ordinal)) { types[t] = ty; continue; }

                    /* `\*` is the escaped data-type separator. Un-escape it back to `*`. */
                    ty = ty.Replace("\\*", "*", StringComparison.Ordinal);
                    /* A `--a --b` boundary without the `-*` separator gains it — BEFORE the
                       whitespace strip, which would destroy the boundary. */
                    ty = Regex.Replace(ty, @"--(.*?)\s--(.*?)", "--$1-*--$2");
                    /* Strip ALL whitespace after the boundary join: `--line-width - * --color-*`
                       normalises to `--line-width-*--color-*`. */
                    ty = Regex.Replace(ty, @"\s+", "");
                    /* Collapse all sequential `-*` since we can't do `--value(--a-*-*)`. */
                    ty = Regex.Replace(ty, @"(-\*){2,}", "-*");

                    /* `@utility x { --v: --value(--a) }` = `--value(--a-*)`: a BARE custom property
                       gains the separator; function types and already-wildcarded names are left
                       alone. */
                    if (ty.Length > 1 && ty[0] == '-' && ty[1] == '-'
                        && ty.IndexOf('(') < 0 && ty.IndexOf("-*", StringComparison.Ordinal) < 0)
                        ty += "-*";

                    types[t] = ty;
                }

                // The normalised types are joined and reparsed, so each type becomes its own child
                // node for ResolveValueFunction.
                fn.Nodes = ValueParser.Parse(string.Join(",", types));
                return WalkAction<ValueNode>.Continue;
            });
            n.Value = ValueParser.ToCss(ast);
            return WalkAction<AstNode>.Continue;
        });

        // Safe to cut two characters: IsValidFunctionalUtilityName only passes names ending in
        // `-*`, e.g. `tab-*` registers as `tab`.
        string utilityName = name[..^2]; /* minus `-*` */
        ds.Utilities.Functional(utilityName, candidate =>
        {
            // Clone per candidate so substitutions and removals never leak into the registered
            // node or into other candidates.
            AstNode clone = node.Clone();

            CandidateValue? value = candidate.Value;
            CandidateModifier? modifier = candidate.Modifier;

            bool usedValueFn = false, resolvedValue = false;
            bool usedModifierFn = false, resolvedModifier = false;
            bool isRatio = false;
            var valueDecls = new List<KeyValuePair<AstNode, AstNode>>();

            AstNode.Walk(new List<AstNode> { clone }, (decl, ctx) =>
            {
                AstNode? parent = ctx.Parent;
                // Only declarations whose parent is a rule or at-rule are substituted; any other
                // node is left unchanged.
                if (parent == null || (parent.Kind != AstKind.Rule && parent.Kind != AstKind.AtRule)
                    || decl.Kind != AstKind.Declaration || decl.Value == null)
                    return WalkAction<AstNode>.Continue;

                var remove = false;
                List<ValueNode> ast = ValueParser.Parse(decl.Value);
                ValueParser.Walk(ast, (fn, _) =>
                {
                    if (fn.Kind != ValueKind.Function) return WalkAction<ValueNode>.Continue;

                    if (fn.Value == "--value")
                    {
                        usedValueFn = true;
                        (List<ValueNode>, bool)? resolved = ResolveValueFunction(value == null ? null : new Arg(value), fn, ds);
                        // One unresolved function drops the whole declaration: Stop ends the value
                        // walk and the empty replacement below removes it.
                        if (resolved == null) { remove = true; return WalkAction<ValueNode>.Stop; }

                        resolvedValue = true;
                        if (resolved.Value.Item2)
                        {
                            /* A value resolved as a fraction: the declarations resolved without
                               one are removed afterwards so nothing is generated twice. */
                            isRatio = true;
                        }
                        else
                        {
                            valueDecls.Add(new KeyValuePair<AstNode, AstNode>(decl, parent));
                        }
                        // ReplaceSkip keeps the inserted value from being walked again, so
                        // resolved text is never resolved a second time.
                        return WalkAction<ValueNode>.ReplaceSkip(resolved.Value.Item1);
                    }

                    if (fn.Value == "--modifier")
                    {
                        usedModifierFn = true;
                        (List<ValueNode>, bool)? resolved = ResolveValueFunction(modifier == null ? null : new Arg(modifier), fn, ds);
                        if (resolved == null) { remove = true; return WalkAction<ValueNode>.Stop; }
                        resolvedModifier = true;
                        return WalkAction<ValueNode>.ReplaceSkip(resolved.Value.Item1);
                    }

                    return WalkAction<ValueNode>.Continue;
                });

                if (remove) return WalkAction<AstNode>.ReplaceSkip(new List<AstNode>());
                decl.Value = ValueParser.ToCss(ast);
                return WalkAction<AstNode>.Continue;
            });

            // No `--value()` at all, or none that resolved, means the candidate produces no
            // output.
            if (!usedValueFn || !resolvedValue) return null;
            // A modifier was given but a `--modifier()` could not take it.
            if (usedModifierFn && !resolvedModifier && modifier != null) return null;
            // A fraction already used the slash, so a modifier that also resolved makes the
            // candidate ambiguous.
            if (isRatio && resolvedModifier) return null;
            // A modifier that nothing used is rejected, except when the slash belonged to a
            // fraction.
            if (modifier != null && !isRatio && !resolvedModifier) return null;

            if (isRatio)
            {
                /* Remove the declarations that were resolved without the fraction, via the
                   parent's own children list. */
                foreach (KeyValuePair<AstNode, AstNode> pair in valueDecls)
                {
                    // The index can be -1 when a later function in the same declaration failed and
                    // the declaration was already replaced with nothing.
                    int idx = pair.Value.Nodes.IndexOf(pair.Key);
                    if (idx >= 0) pair.Value.Nodes.RemoveAt(idx);
                }
            }

            return clone.Nodes;
        });
    }

    /// <summary>
    /// resolveValueFunction (custom-utilities.ts): resolve `--value()` against the candidate's
    /// value or `--modifier()` against its modifier, or fall back to the `--default()` child.
    /// </summary>
    private static (List<ValueNode>, bool)? ResolveValueFunction(Arg? value, ValueNode fn, DesignSystem ds)
    {
        // Returns the `--default()` children unchanged, or null so the caller drops the
        // declaration.
        if (value == null)
        {
            /* No value was provided, so try to resolve the fallback. */
            foreach (ValueNode child in fn.Nodes)
                if (child.Kind == ValueKind.Function && child.Value == "--default")
                    return (child.Nodes, false);
            return null;
        }

        // Types are tried in the order they are listed, and the first match wins.
        foreach (ValueNode type in fn.Nodes)
        {
            /* Try to resolve against a named value
               (`--width: --value(--container-*, "3xl")` etc.) */
            if (!value.IsArbitrary && type.Kind == ValueKind.Word && type.Value.Length >= 2
                && (type.Value[0] == '\'' || type.Value[0] == '"')
                && type.Value[^1] == type.Value[0])
            {
                string inner = Js.Slice(type.Value, 1, -1);
                // A quoted literal matches the candidate value exactly, e.g. `"3xl"` matches
                // `w-3xl` and yields `3xl`.
                if (inner == value.Value) return (ValueParser.Parse(value.Value), false);
            }

            /* Resolve against theme keys, either `--value(--multi-colors-*)` or a nested
               `--value(--a-*--b)` lookup. */
            if (!value.IsArbitrary && type.Kind == ValueKind.Word && type.Value.Length > 1
                && type.Value[0] == '-' && type.Value[1] == '-')
            {
                string themeKey = type.Value;
                if (themeKey.EndsWith("-*", StringComparison.Ordinal))
                {
                    string resolved0 = themeKey[..^2]; /* remove `-*` */
                    // `--container-*` looks the value up under the `--container` namespace.
                    string? resolved = ds.Theme.Resolve(value.Value, new[] { resolved0 });
                    if (resolved != null) return (ValueParser.Parse(resolved), false);
                }
                else
                {
                    // `--a-*--b` splits into `--a` and `--b`. The value is looked up under `--a`,
                    // and the result is taken from the nested `--b` entry. An empty entry counts
                    // as not found.
                    string[] segments = themeKey.Split(new[] { "-*" }, StringSplitOptions.None);
                    if (segments.Length > 1)
                    {
                        var options = new[] { segments[0] };
                        var nested = new string[segments.Length - 1];
                        Array.Copy(segments, 1, nested, 0, nested.Length);
                        (string, Dictionary<string, string>)? resolved =
                            ds.Theme.ResolveWith(value.Value, options, nested);
                        string? result;
                        if (resolved != null
                            && resolved.Value.Item2.TryGetValue(nested[^1], out result)
                            && result!.Length > 0)
                            return (ValueParser.Parse(result), false);
                    }
                }
            }

            /* Try to resolve against a bare CSS data type (`--value(number)` etc.). */
            if (!value.IsArbitrary && type.Kind == ValueKind.Word && Array.IndexOf(s_bareTypes, type.Value) >= 0)
            {
                // With a ratio type, a non-arbitrary value is read through its fraction. When
                // Fraction is null this is null, and the type is skipped below.
                string? dataTypeValue = type.Value == "ratio" && value.HasFraction ? value.Fraction : value.Value;
                // continue moves on to the next listed type rather than failing the whole
                // function.
                if (string.IsNullOrEmpty(dataTypeValue)) continue;
                string? inferred = DataTypes.Infer(dataTypeValue, new[] { type.Value });
                if (inferred == null) continue;

                if (inferred == "ratio")
                {
                    List<string> segments = Js.Segment(dataTypeValue, '/');
                    // Both sides must be positive integers: `16/9` passes, while `16/0` and
                    // `1.5/2` do not.
                    if (segments.Count < 2
                        || !Js.IsPositiveInteger(Js.Number(segments[0]))
                        || !Js.IsPositiveInteger(Js.Number(segments[1])))
                        continue;
                }
                else if ((inferred == "number" && !Js.IsMultipleOfQuarter(dataTypeValue))
                         || (inferred == "percentage" && !Js.IsPositiveInteger(Js.Slice(dataTypeValue, 0, -1))))
                { continue; }

                if (inferred == "ratio")
                {
                    /* Normalise the space around `/`. */
                    List<string> segments = Js.Segment(dataTypeValue, '/');
                    // `16/9` becomes `16 / 9`. The true flag marks the result as a fraction.
                    return (ValueParser.Parse(segments[0].Trim() + " / " + segments[1].Trim()), true);
                }
                return (ValueParser.Parse(dataTypeValue), false);
            }

            /* Try to resolve against an arbitrary value (`--value([*])` etc.). */
            if (value.IsArbitrary && type.Kind == ValueKind.Word
                && type.Value.Length >= 2 && type.Value[0] == '[' && type.Value[^1] == ']')
            {
                // `[length]` gives the hint `length`.
                string typeHint = Js.Slice(type.Value, 1, -1);

                /* The wildcard type accepts any arbitrary value. */
                if (typeHint == "*") return (ValueParser.Parse(value.Value), false);

                /* An explicit data type must match this type... */
                if (value.DataType != null && value.DataType == typeHint)
                    return (ValueParser.Parse(value.Value), false);

                /* ...and there's no explicit data type: infer the value type. */
                if (value.DataType == null
                    && DataTypes.Infer(value.Value, new[] { typeHint }) != null)
                    return (ValueParser.Parse(value.Value), false);
            }
        }

        return null;
    }

    /// <summary>The hint shape the validator accepts: `-*` suffix, valid base name.</summary>
    private static bool IsValidFunctionalUtilityName(string name)
    {
        if (!name.EndsWith("-*", StringComparison.Ordinal)) return false;
        name = name[..^2];
        Match m = s_leadingIdent.Match(name);
        // The regex is anchored only at the start, so the match must also span the whole base:
        // `Tab-*` and `a.b-*` are rejected.
        return m.Success && m.Index == 0 && m.Length == name.Length;
    }

    /// <summary>
    /// An optional leading hyphen, then a lowercase letter. The greedy tail takes every following
    /// letter, digit, `_` and `-`.
    /// </summary>
    private static readonly Regex s_leadingIdent = new(@"^-?[a-z][a-zA-Z0-9_-]*", RegexOptions.CultureInvariant);

    /// <summary>Checks a static utility name: a leading identifier followed by allowed characters.</summary>
    private static bool IsValidStaticUtilityName(string name)
    {
        Match m = s_leadingIdent.Match(name);
        if (!m.Success || m.Index != 0) return false;
        // The greedy base stops at the first other character, e.g. `w-1.5` gives base `w-1` and
        // rest `.5`.
        string baseName = m.Value;
        string rest = name[baseName.Length..];

        static bool Digit(char ch) => ch >= '0' && ch <= '9';
        static bool Lower(char ch) => ch >= 'a' && ch <= 'z';
        static bool Upper(char ch) => ch >= 'A' && ch <= 'Z';

        if (rest.Length == 0)
        {
            /* `blur` is fine, `blur-` is not: hyphen followed by nothing. */
            return !baseName.EndsWith("-", StringComparison.Ordinal);
        }

        bool slashSeen = false;
        for (int i = 0; i < rest.Length; i++)
        {
            char ch = rest[i];
            if (ch == '-' || ch == '_') continue;

            if (ch == '%')
            {
                /* `%` must be the final character and must follow a digit. */
                if (i != rest.Length - 1) return false;
                // When `%` opens the rest, the base name supplies the preceding digit: `w-50%` has
                // base `w-50` and rest `%`.
                char prev = i > 0 ? rest[i - 1] : baseName[^1];
                if (!Digit(prev)) return false;
                continue;
            }

            if (ch == '/')
            {
                /* Single occurrence, not at the end. */
                if (i == rest.Length - 1 || slashSeen) return false;
                slashSeen = true;
                continue;
            }

            if (ch == '.')
            {
                /* Between two digits (base name counts for the first). */
                char prev = i > 0 ? rest[i - 1] : baseName[^1];
                if (!Digit(prev)) return false;
                // The `'\0'` sentinel is not a digit, so a trailing `.` is rejected.
                char next = i + 1 < rest.Length ? rest[i + 1] : '\0';
                if (!Digit(next)) return false;
                continue;
            }

            if (Lower(ch) || Upper(ch) || Digit(ch)) continue;

            return false;
        }

        return true;
    }

    /// <summary>
    /// The `--value()` / `--modifier()` argument taken from a candidate value or modifier,
    /// including its fraction where there is one.
    /// </summary>
    private sealed class Arg
    {
        public readonly bool IsArbitrary;
        public readonly string Value;
        public readonly string? Fraction;
        public readonly bool HasFraction;
        public readonly string? DataType;

        public Arg(CandidateValue v)
        {
            IsArbitrary = v.IsArbitrary;
            Value = v.Value;
            Fraction = v.Fraction;
            // HasFraction is true for every non-arbitrary value, whether or not Fraction is set.
            HasFraction = !v.IsArbitrary;
            DataType = v.DataType;
        }

        public Arg(CandidateModifier m)
        {
            IsArbitrary = m.IsArbitrary;
            Value = m.Value;
            // Modifiers carry no fraction or data type, so `[type]` hints match a modifier only by
            // inference.
            Fraction = null;
            HasFraction = false;
            DataType = null;
        }
    }
}
