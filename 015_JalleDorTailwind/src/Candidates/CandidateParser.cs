/*
 * Turns a class-name string into candidates and variants, checked against a DesignSystem's
 * registered utilities and variants. Parse removes the prefix, splits off the variants and has the
 * design system parse each one, and strips the important marker. It then matches the utility part
 * as a static name, an arbitrary property, or a functional root with an optional value and
 * modifier. FindRoots supplies the possible root and value splits, and compound variants recurse
 * through the design system under a depth limit. Malformed input yields an empty list or null.
 */
using JalleDor.Tailwind.Compilation;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Candidates;

// The candidate/variant grammar, ported from tailwindcss's candidate.ts.
//
// The grammar is ambiguous (`bg-red-500` may split into more than one root and
// value), so each layer reports every parse whose root exists.
internal static class CandidateParser
{
    // A named, non-arbitrary value: letters, digits, `_`, `.`, `-` and `%`.
    private static bool IsNamedValue(string s) =>
        s.Length > 0
        && s.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
            or '_' or '.' or '%' or '-');

    public static List<Candidate> Parse(string input, DesignSystem ds)
    {
        var candidates = new List<Candidate>();
        // Inputs that are empty or longer than 1024 characters yield no candidates.
        if (input.Length == 0 || input.Length > 1024) return candidates;

        var segments = Js.Segment(input, ':');
        // With a theme prefix, the first segment must equal the prefix exactly and something must
        // follow it. With prefix `tw`, `tw:flex` goes on with `flex`, while plain `flex` is
        // rejected.
        if (ds.Theme.Prefix is string prefix) {
            if (segments.Count == 1 || segments[0] != prefix) return candidates;
            segments.RemoveAt(0);
        }

        // More than 32 variant segments yields nothing.
        if (segments.Count - 1 > 32) return candidates;

        var rawCandidate = segments[^1];
        segments.RemoveAt(segments.Count - 1);

        var variants = new List<Variant>();
        // Variants are parsed from the one nearest the utility outwards, so `md:hover:flex` stores
        // hover first, then md. One unknown variant rejects the whole input.
        for (int i = segments.Count - 1; i >= 0; i--) {
            var variant = ds.ParseVariant(segments[i]);
            if (variant is null) return candidates;
            variants.Add(variant);
        }

        bool important = false;
        // Only one marker is removed, and a trailing `!` is checked before a leading one.
        if (rawCandidate.Length > 0 && rawCandidate[^1] == '!') {
            important = true;
            rawCandidate = rawCandidate[..^1];
        } else if (rawCandidate.Length > 0 && rawCandidate[0] == '!') {
            important = true;
            rawCandidate = rawCandidate[1..];
        }
        if (rawCandidate.Length == 0) return candidates;

        // A static utility takes the raw input, prefix and important included.
        if (ds.Utilities.Has(rawCandidate, UtilityKind.Static)
            && rawCandidate.IndexOf('[') < 0) {
            candidates.Add(new Candidate {
                Kind = CandidateKind.Static, Root = rawCandidate,
                Variants = variants, Important = important, Raw = input,
            });
        }

        // A static match does not end the search; the functional forms below are still tried.
        // Every later early return hands back the list with the static candidate already in it.
        var naive = Js.Segment(rawCandidate, '/');
        // More than one modifier split yields nothing, and so does a modifier that ParseModifier
        // rejects.
        if (naive.Count > 2) return candidates;

        var baseCandidate = naive[0];
        string? modifier = naive.Count > 1 ? naive[1] : null;
        var modifierKind = modifier is null ? (CandidateModifier?)null : ParseModifier(modifier);
        if (modifier is not null && modifierKind is null) return candidates;

        if (baseCandidate.Length > 0 && baseCandidate[0] == '[') {
            // An arbitrary property, `[color:red]`.
            if (baseCandidate[^1] != ']') return candidates;
            var second = Js.CharAt(baseCandidate, 1);
            // The bracket content must begin with `-` or a lowercase letter, and its first colon
            // needs text on both sides. `[color:red]` gives property `color` and the decoded value
            // of `red`.
            if (second != '-' && second is < 'a' or > 'z') return candidates;
            var arbitrary = baseCandidate[1..^1];
            int colon = arbitrary.IndexOf(':');
            if (colon == -1 || colon == 0 || colon == arbitrary.Length - 1) return candidates;
            var property = arbitrary[..colon];
            var value = ArbitraryValue.DecodeChecked(arbitrary[(colon + 1)..]);
            if (value is null) return candidates;
            candidates.Add(new Candidate {
                Kind = CandidateKind.Arbitrary, Property = property, ArbitraryValue = value,
                Modifier = modifierKind, Variants = variants, Important = important, Raw = input,
            });
            return candidates;
        }

        List<(string Root, string? Value)> roots;
        if (baseCandidate.Length > 0 && baseCandidate[^1] == ']') {
            // The split is at the first `-[`, and only that root is tried. `bg-[#fff]` gives root
            // `bg` and value `[#fff]`, with the brackets kept for the loop below.
            int arbitraryIdx = baseCandidate.IndexOf("-[", StringComparison.Ordinal);
            if (arbitraryIdx == -1) return candidates;

            var root = baseCandidate[..arbitraryIdx];
            if (!ds.Utilities.Has(root, UtilityKind.Functional)) return candidates;

            var value = baseCandidate[(arbitraryIdx + 1)..];
            roots = new List<(string Root, string? Value)> { (root, value) };
        }
        else if (baseCandidate.Length > 0 && baseCandidate[^1] == ')') {
            // A CSS-variable value becomes an arbitrary `var(...)` value.
            int arbitraryIdx = baseCandidate.IndexOf("-(", StringComparison.Ordinal);
            if (arbitraryIdx == -1) return candidates;

            var root = baseCandidate[..arbitraryIdx];
            if (!ds.Utilities.Has(root, UtilityKind.Functional)) return candidates;

            // Takes the text between `-(` and the final `)`, so `bg-(--x)` leaves `--x`.
            var value = Js.Slice(baseCandidate, arbitraryIdx + 2, -1);
            // A data type, `bg-(length:--x)`.
            var syntax = Js.Segment(value, ':');
            string? dataType = null;
            if (syntax.Count == 2) {
                dataType = syntax[0];
                value = syntax[1];
            }

            // The value must be a custom property name. It is rewritten as a bracketed `var()`
            // value, with any data type before it, and handled by the bracket branch below:
            // `bg-(length:--x)` becomes `[length:var(--x)]`.
            if (value.Length < 2 || value[0] != '-' || value[1] != '-'
                || !ArbitraryValue.IsValid(value)) return candidates;

            roots = new List<(string Root, string? Value)> {
                (root, dataType is null ? $"[var({value})]" : $"[{dataType}:var({value})]"),
            };
        }
        else {
            roots = FindRoots(baseCandidate,
                r => ds.Utilities.Has(r, UtilityKind.Functional));
        }

        foreach (var (root, value) in roots) {
            var fnCandidate = new Candidate {
                Kind = CandidateKind.Functional, Root = root, Modifier = modifierKind,
                Variants = variants, Important = important, Raw = input,
            };
            // A root that matches the whole base yields a candidate with no value.
            if (value is null) {
                candidates.Add(fnCandidate);
                continue;
            }

            int idx = value.IndexOf('[');
            if (idx != -1) {
                // `text-[length:var(--x)]` passes its own type.
                if (value[^1] != ']') return candidates;
                var arb = ArbitraryValue.DecodeChecked(value[(idx + 1)..^1]);
                if (arb is null) continue;

                string? dataType = null;
                // A data type is a leading run of `-` and lowercase letters ended by `:`. In
                // `length:var(--x)` the type is `length`. In `url(a:b)` the `(` stops the scan, so
                // there is no type.
                for (int j = 0; j < arb.Length; j++) {
                    char c = arb[j];
                    if (c == ':') {
                        dataType = arb[..j];
                        arb = arb[(j + 1)..];
                        break;
                    }
                    // Stop at the first character that cannot start the type.
                    if (c is not '-' and not (>= 'a' and <= 'z')) break;
                }

                // A blank value, or a colon with no type before it, discards only this root.
                if (arb.Length == 0 || arb.Trim().Length == 0 || dataType == "") continue;
                fnCandidate.Value = new CandidateValue {
                    IsArbitrary = true, DataType = dataType, Value = arb,
                };
            }
            else {
                // A fraction belongs to the named value, on the root found.
                var fraction = modifier is null || fnCandidate.Modifier?.IsArbitrary == true
                    ? null : value + '/' + modifier;
                // `w-1/2` gives value `1` with fraction `1/2`, alongside the modifier `2`. A value
                // with characters outside the named set discards only this root.
                if (!IsNamedValue(value)) continue;
                fnCandidate.Value = new CandidateValue {
                    IsArbitrary = false, Value = value, Fraction = fraction,
                };
            }

            candidates.Add(fnCandidate);
        }

        return candidates;
    }

    /// <summary>
    /// Accepts three forms. A `[...]` value is decoded and must not be blank. `(--x)` becomes the
    /// arbitrary value `var(--x)`. Anything else must be a named value such as `50`.
    /// </summary>
    public static CandidateModifier? ParseModifier(string modifier)
    {
        if (modifier.Length >= 2 && modifier[0] == '[' && modifier[^1] == ']') {
            var value = ArbitraryValue.DecodeChecked(Js.Slice(modifier, 1, -1));
            if (value is null || value.Length == 0 || value.Trim().Length == 0) return null;
            return new CandidateModifier { IsArbitrary = true, Value = value };
        }
        if (modifier.Length >= 2 && modifier[0] == '(' && modifier[^1] == ')') {
            modifier = Js.Slice(modifier, 1, -1);
            if (modifier.Length < 2 || modifier[0] != '-' || modifier[1] != '-'
                || !ArbitraryValue.IsValid(modifier)) return null;
            modifier = $"var({modifier})";
            return new CandidateModifier {
                IsArbitrary = true, Value = ArbitraryValue.Decode(modifier),
            };
        }
        if (!IsNamedValue(modifier)) return null;
        return new CandidateModifier { IsArbitrary = false, Value = modifier };
    }

    public static Variant? ParseVariant(string variant, DesignSystem ds, int depth = 0)
    {
        // The depth bound stops runaway nesting of compound variants, which call back through the
        // design system with depth + 1.
        if (depth > 16 || variant.Length == 0) return null;

        if (variant[0] == '[' && variant[^1] == ']') {
            // A bracketed at-rule that contains `&` is rejected.
            if (variant.Length > 1 && variant[1] == '@' && variant.IndexOf('&') >= 0) return null;
            var selector = ArbitraryValue.DecodeChecked(Js.Slice(variant, 1, -1));
            if (selector is null || selector.Length == 0 || selector.Trim().Length == 0) return null;

            bool relative = selector[0] is '>' or '+' or '~';
            // A plain selector is tied to the element, so a decoded `.dark` becomes `&:is(.dark)`.
            // A selector starting with a combinator is marked Relative and left as written, as are
            // at-rules and selectors already using `&`.
            if (!relative && selector[0] != '@' && selector.IndexOf('&') < 0) selector = $"&:is({selector})";

            return new Variant { Kind = VariantKind.Arbitrary, Selector = selector, Relative = relative };
        }

        var segments = Js.Segment(variant, '/');
        if (segments.Count > 2) return null;
        var baseVariant = segments[0];
        string? modifier = segments.Count > 1 ? segments[1] : null;

        // Roots are tried longest first. An unknown kind, or a functional value in the wrong
        // bracket shape, moves on to the next root. Most other failures return null at once.
        foreach (var (root, value) in FindRoots(baseVariant, ds.Variants.Has)) {
            var kind = ds.Variants.Kind(root);
            if (kind is null) continue;

            switch (kind) {
                case VariantKind.Static:
                    // A static variant takes neither a value nor a modifier.
                    if (value is not null || modifier is not null) return null;
                    return new Variant { Kind = VariantKind.Static, Root = root };

                case VariantKind.Functional: {
                    var mod = modifier is null ? null : ParseModifier(modifier);
                    if (modifier is not null && mod is null) return null;

                    if (value is null) {
                        return new Variant { Kind = VariantKind.Functional, Root = root, Modifier = mod };
                    }
                    if (value[^1] == ']') {
                        // A value ending in `]` that does not start with `[` falls back to the
                        // next root; the same holds for `)` and `(` below.
                        if (value[0] != '[') break;
                        var arb = ArbitraryValue.DecodeChecked(Js.Slice(value, 1, -1));
                        if (arb is null || arb.Length == 0 || arb.Trim().Length == 0) return null;
                        return new Variant {
                            Kind = VariantKind.Functional, Root = root, Modifier = mod,
                            Value = new CandidateValue { IsArbitrary = true, Value = arb },
                        };
                    }
                    if (value[^1] == ')') {
                        if (value[0] != '(') break;
                        var inner = ArbitraryValue.DecodeChecked(Js.Slice(value, 1, -1));
                        if (inner is null || inner.Length < 2 || inner.Trim().Length == 0 || inner[0] != '-' || inner[1] != '-')
                            return null;
                        return new Variant {
                            Kind = VariantKind.Functional, Root = root, Modifier = mod,
                            Value = new CandidateValue { IsArbitrary = true, Value = $"var({inner})" },
                        };
                    }
                    if (IsNamedValue(value)) {
                        return new Variant {
                            Kind = VariantKind.Functional, Root = root, Modifier = mod,
                            Value = new CandidateValue { IsArbitrary = false, Value = value },
                        };
                    }
                    break;
                }

                case VariantKind.Compound: {
                    // For `not`, `has` and `in` the modifier belongs to the inner variant.
                    if (value is null) return null;
                    var innerVariant = value;
                    if (modifier is not null && root is "not" or "has" or "in") {
                        innerVariant = innerVariant + '/' + modifier;
                        modifier = null;
                    }

                    // The inner variant must parse and be accepted by CompoundsWith for this root;
                    // `group-hover`, for example, parses `hover` and checks it against `group`.
                    var v = ds.ParseVariant(innerVariant, depth + 1);
                    if (v is null) return null;
                    if (!ds.Variants.CompoundsWith(root, v)) return null;

                    // For other compound roots the modifier stays on the outer variant.
                    var mod = modifier is null ? null : ParseModifier(modifier);
                    if (modifier is not null && mod is null) return null;
                    return new Variant { Kind = VariantKind.Compound, Root = root, Modifier = mod, Inner = v };
                }
            }
        }

        return null;
    }

    // Every way to split an input into a root and a value. Longest root first.
    // `@` is special: it is a variant prefix, so `@-lg` splits at '@', not at '-'.
    public static List<(string Root, string? Value)> FindRoots(string input, Func<string, bool> exists)
    {
        // If the whole input is a root, it comes first with a null value. With roots `bg` and
        // `bg-red`, `bg-red-500` then gives (`bg-red`, `500`) and (`bg`, `red-500`).
        var roots = new List<(string Root, string? Value)>();
        if (exists(input)) roots.Add((input, null));

        // i > 0 keeps the root non-empty.
        for (int i = input.LastIndexOf('-'); i > 0; i = input.LastIndexOf('-', i - 1)) {
            var root = input[..i];
            if (!exists(root)) continue;
            var value = input[(i + 1)..];
            // An empty value, from a trailing `-`, ends the search for every shorter root. When
            // `@` is a root, the split just after it is refused, so `@-lg` is handled below as
            // root `@` with value `-lg`.
            if (value.Length == 0 || (root == "@" && exists("@") && input[i] == '-')) break;
            roots.Add((root, value));
        }

        if (input.Length > 0 && input[0] == '@' && exists("@")) {
            roots.Add(("@", input[1..]));
        }
        return roots;
    }
}
