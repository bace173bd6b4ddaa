using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using JalleDor.Css.Cascade;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// The <c>@counter-style</c> registry for one sheet set.
///
/// Holds the predefined styles and, when the sheet set declared any, its
/// <c>@counter-style</c> rules. For one name, the active candidate whose
/// <c>(origin, layer, at-rule order)</c> key is greatest wins whole.
///
/// Derived styles resolve on read against the <b>winning</b> definition
/// only; results are cached until the rules' generation changes.
/// </summary>
public sealed class CssCounterStyleRegistry
{
    /// <summary>The predefined styles — the one shared instance when this sheet set
    /// declared no <c>@counter-style</c>.</summary>
    public static CssCounterStyleRegistry Predefined { get; } = new CssCounterStyleRegistry(PredefinedCounterStyles.Create(), null);

    /// <summary>
    /// Null in a registry built by WithRules. Reads go through PredefinedStyles, which then uses
    /// the shared instance's table.
    /// </summary>
    private readonly Dictionary<string, CssCounterStyle> _predefined;
    private readonly CounterStyleRules? _rules;
    private readonly Dictionary<string, CssCounterStyle> _resolved = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1 so that a first Get under generation 0 still takes the reset path.
    /// </summary>
    private int _resolvedGeneration = -1;
    private const int MaxExtendsDepth = 32;
    /// <summary>
    /// Names found on an extends cycle. The set lives as long as the resolved cache and is cleared
    /// with it.
    /// </summary>
    private HashSet<string>? _cycle;

    private CssCounterStyleRegistry(Dictionary<string, CssCounterStyle> predefined, CounterStyleRules? rules)
    {
        _predefined = predefined;
        _rules = rules;
    }

    /// <summary>
    /// Shares the predefined table of Predefined instead of building a copy.
    /// </summary>
    internal static CssCounterStyleRegistry WithRules(CounterStyleRules rules) => new(null!, rules);

    private Dictionary<string, CssCounterStyle> PredefinedStyles => _predefined ?? Predefined._predefined;

    /// <summary>Whether any <c>@counter-style</c> was declared.</summary>
    public bool HasDefinedStyles => _rules is not null;

    /// <summary>
    /// Normalise a counter-style name: names are compared ASCII
    /// case-insensitively. A <b>predefined</b> name maps to its canonical
    /// lowercase spelling; any other name keeps its author spelling <i>as is</i>
    /// — the <c>@counter-style</c> name must match the used, escaped or 
    /// authored, spelling, so an all-uppercase custom name stays all-uppercase. 
    /// </summary>
    public static string NormalizeName(string name)
    {
        string lower = CssSerializer.ToAsciiLower(name);
        return Predefined._predefined.ContainsKey(lower) ? lower : name;
    }

    /// <summary>True if <paramref name="name"/> names a predefined style.</summary>
    public static bool IsPredefined(string name) => Predefined._predefined.ContainsKey(CssSerializer.ToAsciiLower(name));

    /// <summary>
    /// The style of that name, or null if there is none. A derived style is
    /// resolved against the <b>winning</b> definition only; results are cached
    /// until a rule edit bumps the generation.
    /// </summary>
    public CssCounterStyle? Get(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        name = NormalizeName(name);
        if (_rules is null)
        {
            return PredefinedStyles.TryGetValue(name, out CssCounterStyle? s) ? s : null;
        }
        int generation = _rules!.Generation;
        if (generation != _resolvedGeneration)
        {
            _resolved.Clear();
            _cycle?.Clear();
            _resolvedGeneration = generation;
        }
        if (_resolved.TryGetValue(name, out CssCounterStyle? cached))
        {
            return cached;
        }
        return Resolve(name, new List<string>());
    }

    private CssCounterStyle? Resolve(string name, List<string> resolving)
    {
        if (_resolved.TryGetValue(name, out CssCounterStyle? cached))
        {
            return cached;
        }
        // The name is already on the stack, so every name from its first occurrence to the top
        // extends itself, directly or not.
        int cycleAt = resolving.IndexOf(name);
        if (cycleAt >= 0)
        {
            // A cycle: every name on it is marked so that it extends decimal
            // instead.
            _cycle ??= new HashSet<string>(StringComparer.Ordinal);
            for (int i = cycleAt; i < resolving.Count; i++)
            {
                _cycle.Add(resolving[i]);
            }
            // Null tells the extending frame that its base failed, and the marks make frames
            // further out drop their own bases too. Example: A extends B, B extends A. Get(A)
            // reaches A again with the stack at [A, B]. B gets decimal as its base, and A also
            // gets decimal even though B did resolve.
            return null;
        }
        CssCounterStyle? active = _rules!.Active(name);
        CssCounterStyle? result;
        if (active is null)
        {
            // With no active candidate (none declared, or every one gated off by media), the
            // predefined style of that name is used.
            result = PredefinedStyles.TryGetValue(name, out CssCounterStyle? predefined) ? predefined : null;
        }
        else if (active.System != CssCounterSystem.Extends)
        {
            result = active;
        }
        else
        {
            resolving.Add(name);
            // More than 32 names on the stack counts as a failed base rather than recursing
            // further.
            CssCounterStyle? baseStyle = resolving.Count > MaxExtendsDepth ? null : Resolve(NormalizeName(active.Extends!), resolving);
            // Popped before caching, so the stack only ever holds the chain above the current
            // frame.
            resolving.RemoveAt(resolving.Count - 1);
            // A chain that fails, runs too deep or is cyclic extends decimal.
            if (baseStyle is null || (_cycle is not null && _cycle.Contains(name)))
            {
                baseStyle = PredefinedStyles["decimal"];
            }
            result = Merge(active, baseStyle);
        }
        // Null results are stored too, so an unknown name is not searched again until the
        // generation changes.
        _resolved[name] = result!;
        return result;
    }

    /// <summary>Descriptors the extending definition leaves unspecified take
    /// the extended style's value; the extending name is kept.</summary>
    private static CssCounterStyle Merge(CssCounterStyle def, CssCounterStyle baseStyle)
    {
        // System, symbols and additive symbols always come from the base, because only the flagged
        // descriptors are copied. A Range flagged by range: auto copies null and so drops the
        // base's range.
        CssCounterStyle merged = baseStyle.CloneAs(def.Name);
        CounterDescriptors s = def.Specified;
        if ((s & CounterDescriptors.Negative) != 0)
        {
            merged.NegativePrefix = def.NegativePrefix;
            merged.NegativeSuffix = def.NegativeSuffix;
        }
        if ((s & CounterDescriptors.Prefix) != 0) merged.Prefix = def.Prefix!;
        if ((s & CounterDescriptors.Suffix) != 0) merged.Suffix = def.Suffix!;
        if ((s & CounterDescriptors.Range) != 0) merged.RangeArray = def.RangeArray;
        if ((s & CounterDescriptors.Pad) != 0)
        {
            merged.PadLength = def.PadLength;
            merged.PadSymbol = def.PadSymbol!;
        }
        if ((s & CounterDescriptors.Fallback) != 0) merged.Fallback = def.Fallback!;
        if ((s & CounterDescriptors.SpeakAs) != 0) merged.SpeakAs = def.SpeakAs!;
        return merged;
    }

    // ------------------------------------------------------------------
    // CSS counter representation (§10.3)
    // ------------------------------------------------------------------

    /// <summary>Render <paramref name="value"/> to text in the named style — the
    /// <c>counter(name, style)</c> argument. <c>none</c> yields the empty
    /// string; an unresolvable name yields decimal.</summary>
    public string Format(int value, string? style)
    {
        // No style argument means decimal, with no registry lookup.
        if (style is null)
        {
            return Decimal(value);
        }
        if (style.Length == 4 && CssSerializer.EqualsIgnoreAsciiCase(style, "none"))
        {
            return string.Empty;
        }
        // Unlike MarkerText, the result carries no prefix or suffix.
        CssCounterStyle s = Get(style) ?? PredefinedStyles["decimal"];
        return Represent(value, s, 0);
    }

    /// <summary>List marker text for one entry of the generated counter
    /// <c>list-item</c>.</summary>
    public string? MarkerText(CssListStyleType type, int value)
    {
        // A literal marker string bypasses counter styles.
        if (type.Text is string text)
        {
            return text;
        }
        string? name = type.CounterStyle;
        if (name is null)
        {
            return null;
        }
        if (CssSerializer.EqualsIgnoreAsciiCase(name, "none"))
        {
            return null;
        }
        CssCounterStyle s = Get(name) ?? PredefinedStyles["decimal"];
        // Prefix and suffix come from the requested style even when the value itself falls back to
        // another style.
        return s.Prefix + Represent(value, s, 0) + s.Suffix;
    }

    /// <summary>One representation attempt: range check, render, pad; out of
    /// range or unrepresentable takes the style's <c>fallback</c>, which
    /// bottoms out at <c>decimal</c>; a fallback cycle is caught by
    /// <paramref name="depth"/> and also yields decimal. Local, because it
    /// consults the <i>current</i> resolution of the style.</summary>
    private string Represent(int value, CssCounterStyle style, int depth)
    {
        // Up to eight fallback hops are tried. A fallback cycle such as A to B to A ends here as
        // decimal.
        if (depth > 8)
        {
            return Decimal(value);
        }
        if (!style.InRange(value))
        {
            return Represent(value, FallbackOf(style), depth + 1);
        }
        // A style that does not use a negative sign gets the value as is, negative or not.
        bool negative = value < 0 && style.UsesNegativeSign;
        // Widened before negation: -(long)int.MinValue is 2147483648, which an int negation would
        // overflow.
        long magnitude = negative ? -(long)value : value;
        // Null means this style cannot render the value, which also triggers fallback.
        string? core = style.Algorithm(magnitude);
        if (core is null)
        {
            return Represent(value, FallbackOf(style), depth + 1);
        }
        if (style.PadLength > 0 && style.PadSymbol.Length > 0)
        {
            // Width is counted in grapheme clusters, and the negative sign counts toward it.
            // Example: pad 3 with symbol 0 and negative prefix - renders -5 as -05, since need is
            // 3 - 1 - 1 = 1.
            int need = style.PadLength - Graphemes(core);
            if (negative)
            {
                need -= Graphemes(style.NegativePrefix) + Graphemes(style.NegativeSuffix);
            }
            if (need > 0)
            {
                const int maxPadding = 1000;
                // Same cap of 1000 that the parser applies to the pad length.
                need = Math.Min(need, maxPadding);
                StringBuilder pad = new(style.PadSymbol.Length * need + core.Length);
                for (int i = 0; i < need; i++)
                {
                    pad.Append(style.PadSymbol);
                }
                core = pad.Append(core).ToString();
            }
        }
        // The sign wraps the padded text, so pad symbols sit between the sign and the digits.
        return negative ? style.NegativePrefix + core + style.NegativeSuffix : core;
    }

    /// <summary>Resolve a style's fallback, or decimal.</summary>
    private CssCounterStyle FallbackOf(CssCounterStyle style)
    {
        // Goes through Get, so the fallback name uses the current winning definition and the
        // cache.
        return Get(style.Fallback) ?? PredefinedStyles["decimal"];
    }

    /// <summary>Length of the string in grapheme clusters.</summary>
    private static int Graphemes(string s) => s.Length <= 1 ? s.Length : new StringInfo(s).LengthInTextElements;

    /// <summary>The decimal bottom of every fallback chain and the result of every
    /// unknown reference.</summary>
    private static string Decimal(int value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The at-rule candidate set and its resolution — one per sheet set that
/// declared an <c>@counter-style</c>.
/// </summary>
internal sealed class CounterStyleRules
{
    private readonly Dictionary<string, List<Candidate>> _byName = new(StringComparer.Ordinal);
    private readonly Func<MediaGate, bool> _isActive;
    private readonly Func<int> _generation;
    private bool _hasMedia;

    public CounterStyleRules(Func<MediaGate, bool> isActive, Func<int> generation)
    {
        _isActive = isActive;
        _generation = generation;
    }

    public int Count => _byName.Count;

    /// <summary>
    /// 0 when no candidate is media-gated, because the winners then depend on no media state. The
    /// external counter is never consulted, and the cache holds for the registry's life.
    /// </summary>
    public int Generation => _hasMedia ? _generation() : 0;

    public void Add(Candidate c)
    {
        if (!_byName.TryGetValue(c.Style.Name, out List<Candidate>? list))
        {
            _byName[c.Style.Name] = list = new List<Candidate>(1);
        }
        list.Add(c);
        if (c.Media is not null)
        {
            _hasMedia = true;
        }
    }

    /// <summary>The winning <i>definition</i> — the last active candidate in
    /// <c>(origin, layer, at-rule order)</c>.</summary>
    public CssCounterStyle? Active(string name)
    {
        if (!_byName.TryGetValue(name, out List<Candidate>? list))
        {
            return null;
        }
        // Origin, then layer rank, then order decide, and the greater value wins. On a full tie
        // the candidate met first stays, since only a strictly greater one replaces it.
        static int Compare(Candidate f, Candidate g)
        {
            if (f.Origin != g.Origin)
            {
                return f.Origin.CompareTo(g.Origin);
            }
            if (f.Layer.Rank != g.Layer.Rank)
            {
                return f.Layer.Rank.CompareTo(g.Layer.Rank);
            }
            return f.Order.CompareTo(g.Order);
        }
        Candidate? best = null;
        foreach (Candidate c in list)
        {
            // A gated candidate whose media does not currently match takes no part. If every
            // candidate is skipped, the name has no definition.
            if (c.Media is not null && !_isActive(c.Media))
            {
                continue;
            }
            if (best is null || Compare(c, best) > 0)
            {
                best = c;
            }
        }
        return best?.Style;
    }

    /// <param name="Media">Null when the rule does not depend on a media
    /// query; such a candidate is always active.</param>
    internal sealed class Candidate(CssCounterStyle style, CascadeOrigin origin, LayerNode layer, MediaGate? media, int order)
    {
        public CssCounterStyle Style { get; } = style;
        public CascadeOrigin Origin { get; } = origin;
        public LayerNode Layer { get; } = layer;
        public MediaGate? Media { get; } = media;
        public int Order { get; } = order;
    }
}
