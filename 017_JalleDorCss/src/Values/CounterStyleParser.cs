using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// <c>@counter-style</c> descriptor parsing (§10.2.2).
///
/// A declaration whose value fails to parse is ignored with <c>AW2003</c>;
/// an unknown descriptor is ignored with <c>AW2009</c>. A definition that
/// misses its system's symbol minimum, or an extends system that gives
/// symbols, is dropped whole with <c>AW2009</c>.
/// </summary>
internal static class CounterStyleParser
{
    /// <summary>Cap on the entries of one symbol or range list.</summary>
    private const int MaxSymbols = 1024;

    /// <summary>True for the predefined names an <c>@counter-style</c> rule
    /// may not redefine.</summary>
    public static bool IsNonOverridable(string lowerName)
    {
        // Matches lowercase only, so a mixed-case name must be lowered first.
        return lowerName is "decimal" or "disc" or "square" or "circle" or "disclosure-open" or "disclosure-closed";
    }

    /// <summary>The §10.2.2 <c>&lt;counter-style-name&gt;</c>, one and the same
    /// position everywhere it occurs; <c>none</c>, <c>default</c> and a CSS-wide
    /// keyword are invalid there.</summary>
    public static string? CounterStyleName(CssComponentValue? v)
    {
        // Only an ident names a style; strings and other tokens give null.
        if (v is not CssToken t || t.Type != CssTokenType.Ident)
        {
            return null;
        }
        string lower = CssSerializer.ToAsciiLower(t.Value);
        // none, default and the CSS-wide keywords name no style.
        if (lower is "none" or "default" || CssWideKeywordValue.TryParse(lower, out _))
        {
            return null;
        }
        // The authored spelling is the name — the counter-style name is
        // the used, escaped or as authored, spelling, so an all-uppercase stays.
        return CssCounterStyleRegistry.NormalizeName(t.Value);
    }

    /// <returns>The definition, or null if the descriptors made it invalid.</returns>
    public static CssCounterStyle? Parse(string name, IReadOnlyList<CssDeclaration> declarations, List<CssDiagnostic>? diagnostics, SourceRange range)
    {
        // Declarations apply in order, so a later valid declaration of a descriptor overrides an
        // earlier one.
        CssCounterStyle style = new(name);
        foreach (CssDeclaration decl in declarations)
        {
            // Each declaration gets its own reader over its value tokens.
            ValueReader r = new(decl.Value);
            bool ok;
            switch (decl.Name)
            {
                case "system": ok = ParseSystem(ref r, style); break;
                case "symbols": ok = ParseSymbols(ref r, style); break;
                case "additive-symbols": ok = ParseAdditive(ref r, style); break;
                case "negative": ok = ParseNegative(ref r, style); break;
                // Set runs only after the value parsed, so a Specified flag marks only descriptors
                // that hold an authored value.
                case "prefix": ok = ParseSingle(ref r, out string? pre) && Set(style, CounterDescriptors.Prefix, () => style.Prefix = pre!); break;
                case "suffix": ok = ParseSingle(ref r, out string? suf) && Set(style, CounterDescriptors.Suffix, () => style.Suffix = suf!); break;
                case "range": ok = ParseRange(ref r, style); break;
                case "pad": ok = ParsePad(ref r, style); break;
                case "fallback":
                    string? fb = CounterStyleName(r.Next());
                    // Exactly one valid style name is allowed, and a second token fails the
                    // declaration.
                    ok = fb is not null && r.AtEnd && Set(style, CounterDescriptors.Fallback, () => style.Fallback = fb);
                    break;
                case "speak-as": ok = ParseSpeakAs(ref r, style); break;
                default: ok = Unknown(decl, diagnostics); break;
            }
            // Unknown descriptors were already reported by Unknown and return true, so only a
            // known descriptor with a bad value gets AW2003.
            if (!ok && IsKnown(decl.Name))
            {
                diagnostics?.Add(new CssDiagnostic("AW2003", CssDiagnosticSeverity.Warning,
                    $"@counter-style {name} 的描述符 {decl.Name} 的值“{decl.ValueText}”无效，已忽略。", decl.Range));
            }
        }
        // Checked after every declaration, so the order of system and symbols within the rule does
        // not matter.
        string? invalid = Validate(style);
        if (invalid is not null)
        {
            diagnostics?.Add(new CssDiagnostic("AW2009", CssDiagnosticSeverity.Error,
                $"@counter-style {name} 无效（{invalid}），不定义计数器样式。", range));
            return null;
        }
        return style;
    }

    private static bool IsKnown(string name)
    {
        return name is "system" or "prefix" or "suffix" or "symbols" or "additive-symbols" or "negative"
            or "fallback" or "speak-as" or "range" or "pad";
    }

    /// <summary>An unknown descriptor is ignored and reported at warning
    /// level; it does not invalidate the rule.</summary>
    private static bool Unknown(CssDeclaration d, List<CssDiagnostic>? diagnostics)
    {
        diagnostics?.Add(new CssDiagnostic("AW2009", CssDiagnosticSeverity.Warning,
            "@counter-style 中未知的描述符 '" + d.Name + "'，已忽略。", d.NameRange));
        return true;
    }

    private static bool Set(CssCounterStyle s, CounterDescriptors flag, Action apply)
    {
        apply();
        s.Specified |= flag;
        return true;
    }

    /// <summary>Every system must have the symbols it needs, and an extends
    /// system may give none; <c>null</c> when valid, otherwise the failed requirement.</summary>
    private static string? Validate(CssCounterStyle s)
    {
        // The last arm covers extends. It is valid only if neither symbol descriptor was
        // specified, since the base supplies them on merge.
        return s.System switch
        {
            CssCounterSystem.Cyclic or CssCounterSystem.Symbolic or CssCounterSystem.Fixed
                => s.SymbolArray.Length >= 1 ? null : "该系统需要至少一个 symbols",
            CssCounterSystem.Numeric or CssCounterSystem.Alphabetic
                => s.SymbolArray.Length >= 2 ? null : "该系统需要至少两个 symbols",
            CssCounterSystem.Additive
                => s.AdditiveArray.Length >= 1 ? null : "additive 系统需要 additive-symbols",
            _ => (s.Specified & (CounterDescriptors.Symbols | CounterDescriptors.AdditiveSymbols)) == 0
                ? null : "extends 系统不能同时给出 symbols 或 additive-symbols",
        };
    }

    // ------------------------------------------------------------------
    // Descriptor values
    // ------------------------------------------------------------------

    private static bool ParseSystem(ref ValueReader r, CssCounterStyle s)
    {
        // The keyword is matched lowercased, so CYCLIC is accepted.
        string? word = r.PeekIdentLower();
        if (word is null)
        {
            return false;
        }
        r.Advance();
        CssCounterSystem system;
        var firstValue = s.FirstSymbolValue;
        var extendsFrom = s.Extends;
        switch (word)
        {
            case "cyclic": system = CssCounterSystem.Cyclic; break;
            case "numeric": system = CssCounterSystem.Numeric; break;
            case "alphabetic": system = CssCounterSystem.Alphabetic; break;
            case "symbolic": system = CssCounterSystem.Symbolic; break;
            case "additive": system = CssCounterSystem.Additive; break;
            case "fixed":
                system = CssCounterSystem.Fixed;
                if (!r.AtEnd)
                {
                    // The first-symbol value is optional. A huge token arrives clamped from
                    // TryInteger, so the int check rejects it instead of wrapping.
                    if (!TryInteger(r.Next(), out long fv) || fv < int.MinValue || fv > int.MaxValue)
                    {
                        return false;
                    }
                    firstValue = (int)fv;
                }
                break;
            case "extends":
                // Goes through CounterStyleName, so extends none or a CSS-wide keyword fails and a
                // predefined name is lowercased.
                string? from = CounterStyleName(r.Next());
                if (from is null)
                {
                    return false;
                }
                system = CssCounterSystem.Extends;
                extendsFrom = from;
                break;
            default:
                return false;
        }
        // Anything after the keyword and its one argument fails the whole declaration.
        if (!r.AtEnd)
        {
            return false;
        }
        s.System = system;
        s.FirstSymbolValue = firstValue;
        s.Extends = extendsFrom;
        s.Specified |= CounterDescriptors.System;
        return true;
    }

    /// <summary>A symbol is a string or an ident; an ident that is a CSS-wide
    /// keyword (in any capitalization) is not a symbol.</summary>
    private static bool TrySymbol(CssComponentValue? v, out string symbol)
    {
        symbol = string.Empty;
        if (v is CssToken t)
        {
            switch (t.Type)
            {
                case CssTokenType.String:
                    symbol = t.Value;
                    return true;
                case CssTokenType.Ident:
                    if (!CssWideKeywordValue.TryParse(CssSerializer.ToAsciiLower(t.Value), out _))
                    {
                        symbol = t.Value;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    private static bool ParseSingle(ref ValueReader r, out string? symbol)
    {
        symbol = null;
        if (!TrySymbol(r.Next(), out string s) || !r.AtEnd)
        {
            return false;
        }
        symbol = s;
        return true;
    }

    private static bool ParseSymbols(ref ValueReader r, CssCounterStyle s)
    {
        List<string> list = new();
        while (!r.AtEnd)
        {
            // The cap is checked before each read, so a 1025th symbol fails the whole declaration
            // rather than being cut off.
            if (list.Count >= MaxSymbols || !TrySymbol(r.Next(), out string sym))
            {
                return false;
            }
            list.Add(sym);
        }
        // An empty value is invalid.
        if (list.Count == 0)
        {
            return false;
        }
        s.SymbolArray = list.ToArray();
        s.Specified |= CounterDescriptors.Symbols;
        return true;
    }

    private static bool ParseAdditive(ref ValueReader r, CssCounterStyle s)
    {
        List<CssAdditiveSymbol> list = new();
        while (true)
        {
            if (list.Count >= MaxSymbols)
            {
                return false;
            }
            // integer-then-symbol or symbol-then-integer (§10.2.2).
            CssComponentValue? first = r.Next(), second = r.Next();
            if (!(TryInteger(first, out long weight) && TrySymbol(second, out string sym))
                && !(TrySymbol(first, out sym) && TryInteger(second, out weight)))
            {
                return false;
            }
            // Weights must fit an int, be non-negative and strictly decrease. Example: 10 x, 5 v,
            // 1 i passes; 5 v, 10 x and 5 v, 5 w fail.
            if (weight is < 0 or > int.MaxValue
                || (list.Count > 0 && weight >= list[^1].Weight))
            {
                return false;
            }
            list.Add(new CssAdditiveSymbol((int)weight, sym));
            if (!r.AtEnd)
            {
                // Pairs are comma-separated. A trailing comma leaves a missing pair and fails the
                // declaration.
                if (!r.TryComma())
                {
                    return false;
                }
                continue;
            }
            break;
        }
        s.AdditiveArray = list.ToArray();
        s.Specified |= CounterDescriptors.AdditiveSymbols;
        return true;
    }

    /// <summary>One symbol or two; a lone symbol leaves the suffix empty.</summary>
    private static bool ParseNegative(ref ValueReader r, CssCounterStyle s)
    {
        if (!TrySymbol(r.Next(), out string negPrefix))
        {
            return false;
        }
        string negSuffix = string.Empty;
        // The second symbol is optional and becomes the suffix.
        if (!r.AtEnd && !TrySymbol(r.Next(), out negSuffix))
        {
            return false;
        }
        if (!r.AtEnd)
        {
            return false;
        }
        s.NegativePrefix = negPrefix;
        s.NegativeSuffix = negSuffix;
        s.Specified |= CounterDescriptors.Negative;
        return true;
    }

    /// <summary><c>auto</c>, or comma-separated bound pairs where <c>infinite</c>
    /// stands for an open end (§10.2.2); a pair whose lower bound exceeds its
    /// upper bound is invalid.</summary>
    private static bool ParseRange(ref ValueReader r, CssCounterStyle s)
    {
        if (r.TryIdent("auto"))
        {
            if (!r.AtEnd)
            {
                return false;
            }
            // auto still sets the Range flag, so an extending style that says auto discards its
            // base's range on merge.
            s.RangeArray = null;
            s.Specified |= CounterDescriptors.Range;
            return true;
        }
        List<CssCounterRange> list = new();
        while (true)
        {
            if (list.Count >= MaxSymbols)
            {
                return false;
            }
            // infinite means long.MinValue as a lower bound and long.MaxValue as an upper one.
            // Equal bounds form a one-value range.
            if (!TryBound(r.Next(), long.MinValue, out long from)
                || !TryBound(r.Next(), long.MaxValue, out long to)
                || from > to)
            {
                return false;
            }
            list.Add(new CssCounterRange(from, to));
            if (!r.AtEnd)
            {
                if (!r.TryComma())
                {
                    return false;
                }
                continue;
            }
            break;
        }
        s.RangeArray = list.ToArray();
        s.Specified |= CounterDescriptors.Range;
        return true;
    }

    /// <summary>Integer then symbol or symbol then integer. The bound caps the
    /// padding a style can ask for.</summary>
    private static bool ParsePad(ref ValueReader r, CssCounterStyle s)
    {
        const long padMax = 1000;
        CssComponentValue? first = r.Next(), second = r.Next();
        if (!(TryInteger(first, out long len) && TrySymbol(second, out string sym))
            && !(TrySymbol(first, out sym) && TryInteger(second, out len)))
        {
            return false;
        }
        // A negative length fails, while zero is accepted and leaves the value unpadded.
        if (!r.AtEnd || len < 0)
        {
            return false;
        }
        // Lengths above 1000 are clamped, not rejected: pad 5000 0 keeps 1000.
        s.PadLength = (int)Math.Min(len, padMax);
        s.PadSymbol = sym;
        s.Specified |= CounterDescriptors.Pad;
        return true;
    }

    /// <summary>A <c>speak-as</c> keyword, or a counter style name.</summary>
    private static bool ParseSpeakAs(ref ValueReader r, CssCounterStyle s)
    {
        CssComponentValue? v = r.Next();
        if (v is null || !r.AtEnd)
        {
            return false;
        }
        // A keyword wins over a style of the same name.
        string? name = v is CssToken t
                && CssSerializer.ToAsciiLower(t.Value) is "auto" or "bullets" or "numbers" or "words" or "spell-out"
            ? CssSerializer.ToAsciiLower(t.Value)
            : CounterStyleName(v);
        if (name is null)
        {
            return false;
        }
        s.SpeakAs = name;
        s.Specified |= CounterDescriptors.SpeakAs;
        return true;
    }

    /// <summary>An integer token; its value is clamped to ±2^62, since the
    /// callers range-check it afterwards.</summary>
    private static bool TryInteger(CssComponentValue? v, out long value)
    {
        value = 0;
        if (v is not CssToken t || t.Type != CssTokenType.Number || t.NumberType != CssNumberType.Integer)
        {
            return false;
        }
        double d = t.Number;
        if (double.IsNaN(d))
        {
            return false;
        }
        // The double is clamped to ±2^62 before the cast, so no finite or infinite input overflows
        // it. Callers that need an int then reject anything past the int range.
        value = (long)Math.Max(long.MinValue / 2.0, Math.Min(long.MaxValue / 2.0, d));
        return true;
    }

    /// <summary>An integer, or <c>infinite</c> at the given infinity.</summary>
    internal static bool TryBound(CssComponentValue? v, long infinite, out long value)
    {
        // infinite takes the caller's open end, so one bound parser serves both sides of a range.
        if (v is CssToken t && t.IsIdent("infinite"))
        {
            value = infinite;
            return true;
        }
        return TryInteger(v, out value);
    }
}
