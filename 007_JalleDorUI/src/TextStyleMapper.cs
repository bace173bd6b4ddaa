using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Text;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.UI;

/// <summary>Maps CSS font / paint longhands to layout's <see cref="TextStyle"/>.</summary>
internal sealed partial class TextStyleMapper
{
    /// <summary>
    /// When the dictionary reaches this many entries it is emptied entirely rather than trimmed, so
    /// this bounds memory but not how often styles are rebuilt.
    /// </summary>
    private const int MaxCacheEntries = 512;

    /// <summary>
    /// The key holds only style groups, so two distinct computed styles with equal groups,
    /// decoration and shift share one TextStyle instance.
    /// </summary>
    private readonly Dictionary<(FontStyleGroup, TextStyleGroup, DecorationInfo, float, string?), TextStyle> _cache = new();

    // One value for the process; TextStyle equality and hashing include Locale, so shaping
    // never crosses cultures through the cache either.
    private static readonly string? s_locale = System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } n ? n : null;

    /// <summary>
    /// Caps both the OpenType feature list and the variation axis list. Entries past the cap are
    /// dropped silently.
    /// </summary>
    private const int MaxFeatures = 64;
    // Power of two — the set index is a mask. Must comfortably exceed anything painted in one
    // frame, or an unrelated part of the tree evicts text that is on screen: a colliding pair
    // then alternates ways every paint, and both slots stop helping.
    private const int TextStyleSets = 64;
    /// <summary>
    /// Also a power of two, because the paragraph set index is masked the same way.
    /// </summary>
    private const int ParagraphStyleSets = 64;

    /// <summary>
    /// Two-way front cache in front of <see cref="GetShared"/>'s dictionary lookup,
    /// set-associated on the computed style's identity. Two ways rather than one because so
    /// much text draws more than one style per element — an input cycles every glyph to the
    /// masking style, selection to its own, decoration to its own — and with a single way each
    /// of those evicts the others on every frame, so the common case would cost no better than
    /// what it replaces. Indexed on the computed style's identity hash, not its fields. Sized
    /// past the painted set: a colliding pair alternating degrades to <see cref="GetShared"/>,
    /// not to a miss.
    /// </summary>
    private readonly (ComputedStyle, DecorationInfo, float, TextStyle)[] _textStyleFront = new (ComputedStyle, DecorationInfo, float, TextStyle)[TextStyleSets * 2];

    /// <summary>
    /// Keyed on the reference identity of both the computed style and the TextStyle, plus the
    /// single-line flag.
    /// </summary>
    private readonly (ComputedStyle, TextStyle, bool, ParagraphStyle)[] _paragraphStyles = new (ComputedStyle, TextStyle, bool, ParagraphStyle)[ParagraphStyleSets * 2];

    // Animation samples are derived copies with their own identity. Build directly rather than
    // evicting a stable style's slot on every frame of the animation.
    public TextStyle Get(ComputedStyle s, float alphaFactor = 1f, DecorationInfo inherited = default, float baselineShift = 0f)
    {
        // Neither cache key includes alpha, so a faded style would be served at the wrong opacity
        // if it went through them.
        if (alphaFactor != 1f || s.IsAnimatedSample)
            return Create(s, alphaFactor, DecorationInfo.Combine(DecorationInfo.Of(s), inherited), baselineShift);

        // Worked example: an identity hash of 0x1234 masks to 52, which selects slots 104 (first
        // way) and 105 (second way).
        int set = (RuntimeHelpers.GetHashCode(s) & (TextStyleSets - 1)) * 2;
        ref var first = ref _textStyleFront[set];
        // float.Equals treats NaN as equal to NaN, unlike ==, so a NaN shift can still hit.
        if (ReferenceEquals(first.Item1, s) && first.Item2.Equals(inherited) && first.Item3.Equals(baselineShift))
            return first.Item4;

        // Not a hit in the first way: the found or newly built entry moves there and the
        // previous first entry drops to the second way.
        ref var alt = ref _textStyleFront[set + 1];
        var cur = alt;
        if (!ReferenceEquals(cur.Item1, s) || !cur.Item2.Equals(inherited) || !cur.Item3.Equals(baselineShift))
            cur = (s, inherited, baselineShift, GetShared(s, in inherited, baselineShift));
        // The second way must take the old first entry before the first way is overwritten; in the
        // other order, both ways would hold cur.
        alt = first;
        first = cur;
        return cur.Item4;
    }

    private TextStyle GetShared(ComputedStyle s, in DecorationInfo inherited, float baselineShift)
    {
        // A changed author colour (inline state, keyframes) is a different computed style and
        // keys differently below; a `currentColor` / WebkitTextFillColor referent changes the
        // computed colour for the same reason. Indirect references that do NOT change their
        // computed value (a custom property in an author-colour chain) are the inherent risk of
        // keying a layout-level cache on computed style only — accepted, like the rest of layout.
        var own = DecorationInfo.Of(s);
        var decoration = DecorationInfo.Combine(own, inherited);
        // The locale is constant for the process but stays in the key so it matches the Locale
        // stored on each TextStyle.
        var key = (s.FontGroup, s.TextGroup, decoration, baselineShift, s_locale);
        if (_cache.TryGetValue(key, out var hit)) return hit;
        var style = Create(s, 1f, in decoration, baselineShift);
        // When full, the whole dictionary is cleared and the next misses rebuild from empty.
        if (_cache.Count >= MaxCacheEntries) _cache.Clear();
        _cache[key] = style;
        return style;
    }

    /// <summary>
    /// Drops every cached <see cref="TextStyle"/>. Font face resolution
    /// (<c>ITextSystem.GetFont</c>) is memoised per <see cref="TextStyle"/> by the
    /// shaping cache, so loading a web font must invalidate this cache — otherwise
    /// text re-laid-out with an unchanged style would keep the pre-load (fallback)
    /// face. The cache rebuilds naturally as text lays out.
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
        // The front arrays hold references to TextStyles built before the clear. Leaving them
        // would keep serving styles with the old font resolution.
        System.Array.Clear(_textStyleFront);
        System.Array.Clear(_paragraphStyles);
    }

    /// <summary>Paint-time <c>vertical-align</c> offset: how far above the (unshifted)
    /// baseline the glyphs sit with this longhand. Inline frames only.</summary>
    /// <remarks>
    /// Length percentage resolves against line-height, as css-inline-3 defines for
    /// <c>vertical-align</c>. Non-finite results are treated as no shift.
    /// </remarks>
    public static float BaselineShiftOf(ComputedStyle s, ComputedStyle? parent)
    {
        var va = s.VerticalAlign;
        // `sub` / `super` shift by a fraction of the parent's font size (the element's own
        // when there is no parent).
        float fontSize = parent?.FontSize ?? s.FontSize;
        // Positive means above the baseline. With a 20px parent, sub gives -4 and super gives 6.8.
        float shift = va.Kind switch
        {
            CssVerticalAlignKind.Sub    => -0.2f * fontSize,
            CssVerticalAlignKind.Super  => 0.34f * fontSize,
            CssVerticalAlignKind.Length => va.Length.Resolve(LineHeightPx(s)),
            _ => 0f,
        };
        // Finite results are clamped to ±100000px.
        return float.IsNaN(shift) || float.IsInfinity(shift) ? 0f : Math.Max(-100000f, Math.Min(100000f, shift));
    }

    /// <summary>
    /// Line-height `normal` is taken as 1.2× font size, so 16px gives 19.2. A multiple of 1.5 at
    /// 16px gives 24.
    /// </summary>
    private static float LineHeightPx(ComputedStyle s) => s.LineHeight.Kind switch
    {
        LineHeightKind.Number => s.LineHeight.Value * s.FontSize,
        LineHeightKind.Length => s.LineHeight.Value,
        _ => 1.2f * s.FontSize,
    };

    private static TextStyle Create(ComputedStyle s, float alphaFactor, in DecorationInfo deco, float baselineShift)
    {
        // A WebkitTextFillColor referent resolves to the element's OWN computed color.
        var color = s.ResolveColor(s.WebkitTextFillColor);
        // Only the alpha channel is scaled. A factor of 0.5 on alpha 0.8 gives 0.4.
        if (alphaFactor != 1f) color = color.WithAlpha(color.A * alphaFactor);
        // Clamp weights into the valid range before building the FontWeight.
        var style = new TextStyle
        {
            FontFamilies = MapFamilies(s.FontFamily),
            FontSize = s.FontSize,
            FontWeight = new JalleDor.Graphics.Text.FontWeight((int)Math.Round((double)Math.Max(1f, Math.Min(1000f, s.FontWeight)))),
            FontStyle = s.FontStyle switch { CssFontStyle.Italic => JalleDor.Graphics.Text.FontStyle.Italic, CssFontStyle.Oblique => JalleDor.Graphics.Text.FontStyle.Oblique, _ => JalleDor.Graphics.Text.FontStyle.Normal },
            FontStretch = MapStretch(s.FontStretch),
            Color = color,
            LetterSpacing = Finite(s.LetterSpacing),
            WordSpacing = Finite(s.WordSpacing),
            TextTransform = s.TextTransform switch { CssTextTransform.Uppercase => TextTransform.Uppercase,
                                                     CssTextTransform.Lowercase => TextTransform.Lowercase,
                                                     CssTextTransform.Capitalize => TextTransform.Capitalize, _ => TextTransform.None },
            // `none` paints no `DecorationColor` override, so a `text-decoration-color` on it
            // is — correctly — not applied. Gated on the resolved lines, not the style member:
            // a member alone would repaint `none` text the moment anything else supplies lines.
            Decoration = deco.Lines,
            DecorationStyle = deco.Style,
            DecorationColor = deco.IsNone ? null
                : (alphaFactor == 1f ? deco.Color : deco.Color.WithAlpha(deco.Color.A * alphaFactor)),
            DecorationThickness = deco.IsNone ? float.NaN : deco.Thickness,
            UnderlineOffset = s.TextUnderlineOffset.Kind == SizeKind.LengthPercentage
                ? Finite(s.TextUnderlineOffset.Value.Resolve(s.FontSize))
                : float.NaN,
            // No UA stylesheet gives vertical-text elements `under left`, so `auto`'s
            // "UA default" preference can never select Under, and the orientation operand is
            // accepted but has no observable effect.
            UnderlinePosition = (s.TextUnderlinePosition & CssTextUnderlinePosition.Under) != 0
                ? UnderlinePosition.Under : UnderlinePosition.Auto,
            Shadows = MapShadows(s, alphaFactor),
            Features = MapFeatures(s),
            Variation = MapVariation(s.FontVariationSettings),
            BaselineShift = baselineShift,
            Locale = s_locale,
        };
        return style;
    }

    /// <summary>
    /// Turns NaN and ±Infinity into 0 so layout arithmetic never sees non-finite spacing.
    /// </summary>
    /// <summary>
    /// font-stretch is a percentage; it maps to the nearest of the nine named widths (50%
    /// ultra-condensed to 200% ultra-expanded), halfway values going to the wider one.
    /// </summary>
    private static JalleDor.Graphics.Text.FontStretch MapStretch(float percent)
    {
        ReadOnlySpan<float> named = [50f, 62.5f, 75f, 87.5f, 100f, 112.5f, 125f, 150f, 200f];
        if (float.IsNaN(percent)) return JalleDor.Graphics.Text.FontStretch.Normal;
        int best = 0;
        for (int i = 1; i < named.Length; i++)
            if (MathF.Abs(named[i] - percent) <= MathF.Abs(named[best] - percent)) best = i;
        return (JalleDor.Graphics.Text.FontStretch)(best + 1);
    }

    private static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;

    /// <summary>CSS text-shadow onto layout's TextStyle (device px), at most 16 entries;
    /// null for none.</summary>
    private static IReadOnlyList<TextShadow>? MapShadows(ComputedStyle s, float alphaFactor)
    {
        var list = s.TextShadow;
        if (list.IsNone) return null;
        // Shadows beyond the sixteenth are dropped.
        int n = Math.Min(list.Shadows.Count, 16);
        var arr = new TextShadow[n];
        for (int i = 0; i < n; i++)
        {
            var sh = list.Shadows[i];
            var col = s.ResolveColor(sh.Color);
            if (alphaFactor != 1f) col = col.WithAlpha(col.A * alphaFactor);
            // Offsets and blur are passed through unscaled. Only the colour's alpha follows
            // alphaFactor.
            arr[i] = new TextShadow(sh.OffsetX, sh.OffsetY, sh.Blur, col);
        }
        return arr;
    }

    private static IReadOnlyList<FontFeature>? MapFeatures(ComputedStyle s)
    {
        List<FontFeature>? list = null;
        // The list is created on the first Add, so the method returns null when nothing applies.
        // Built-in tags are added before author feature settings, so author entries are the ones
        // lost at the cap.
        void Add(string tag, uint value = 1) { if ((list ??= new List<FontFeature>()).Count < MaxFeatures) list.Add(new FontFeature(tag, value)); }
        var n = s.FontVariantNumeric;
        if (n != CssFontVariantNumeric.Normal)
        {
            if ((n & CssFontVariantNumeric.LiningNums) != 0) Add("lnum");
            if ((n & CssFontVariantNumeric.OldstyleNums) != 0) Add("onum");
            if ((n & CssFontVariantNumeric.ProportionalNums) != 0) Add("pnum");
            if ((n & CssFontVariantNumeric.TabularNums) != 0) Add("tnum");
            if ((n & CssFontVariantNumeric.DiagonalFractions) != 0) Add("frac");
            if ((n & CssFontVariantNumeric.StackedFractions) != 0) Add("afrc");
            if ((n & CssFontVariantNumeric.Ordinal) != 0) Add("ordn");
            if ((n & CssFontVariantNumeric.SlashedZero) != 0) Add("zero");
        }
        switch (s.FontVariantCaps)
        {
            case CssFontVariantCaps.SmallCaps: Add("smcp"); break;
            // `all-small-caps` needs both features so that capitals shrink as well as lowercase.
            case CssFontVariantCaps.AllSmallCaps: Add("c2sc"); Add("smcp"); break;
            case CssFontVariantCaps.PetiteCaps: Add("pcap"); break;
            case CssFontVariantCaps.AllPetiteCaps: Add("c2pc"); Add("pcap"); break;
            case CssFontVariantCaps.Unicase: Add("unic"); break;
            case CssFontVariantCaps.TitlingCaps: Add("titl"); break;
        }
        // Only `none` emits a feature, and it turns kerning off. Other values leave the font's
        // default.
        if (s.FontKerning == CssFontKerning.None) Add("kern", 0);
        foreach (var fs in s.FontFeatureSettings)
        {
            // Tags that are not exactly four characters are skipped, and negative values are
            // clamped to 0.
            if (fs.Tag is { Length: 4 } t) Add(t, (uint)Math.Max(0, fs.Value));
        }
        return list;
    }

    /// <summary>Author variation settings → `FontVariation`, capped; empty when none / malformed.</summary>
    private static JalleDor.Graphics.Text.FontVariation MapVariation(CssList<CssFontVariation> settings)
    {
        if (settings.Count == 0) return default;
        var list = new List<JalleDor.Graphics.Text.VariationSetting>(Math.Min(settings.Count, MaxFeatures));
        foreach (var v in settings)
        {
            if (list.Count >= MaxFeatures) break;
            // Skipped entries do not count toward the cap.
            if (v.Tag is not { Length: 4 } t || float.IsNaN(v.Value) || float.IsInfinity(v.Value)) continue;
            // Packs the tag big-endian: "wght" becomes 0x77676874.
            uint unit = ((uint)t[0] << 24) | ((uint)t[1] << 16) | ((uint)t[2] << 8) | (uint)t[3];
            list.Add(new JalleDor.Graphics.Text.VariationSetting(unit, v.Value));
        }
        // All-invalid input yields default, the same as an empty list.
        return list.Count == 0 ? default : new JalleDor.Graphics.Text.FontVariation(list.ToArray());
    }

    private static IReadOnlyList<string> MapFamilies(FontFamilyList list)
    {
        var fams = list.Families;
        if (fams.Count == 0) return Array.Empty<string>();
        var arr = new string[fams.Count];
        for (int i = 0; i < arr.Length; i++) arr[i] = fams[i].Name;
        return arr;
    }

    public ParagraphStyle GetParagraphStyle(ComputedStyle s, TextStyle textStyle, bool singleLine)
    {
        // Animated samples have their own identity each frame and would only evict stable entries.
        if (s.IsAnimatedSample) return CreateParagraphStyle(s, textStyle, singleLine);

        // Unchecked int overflow wraps, and the mask still yields 0..63 for negative sums.
        int set = (RuntimeHelpers.GetHashCode(s) * 31 + RuntimeHelpers.GetHashCode(textStyle)) & (ParagraphStyleSets - 1);
        set *= 2;
        ref var first = ref _paragraphStyles[set];
        // Reference comparison: an equal but distinct TextStyle misses. Passing instances from Get
        // keeps hits likely.
        if (ReferenceEquals(first.Item1, s) && ReferenceEquals(first.Item2, textStyle) && first.Item3 == singleLine)
            return first.Item4;

        ref var alt = ref _paragraphStyles[set + 1];
        var cur = alt;
        if (!ReferenceEquals(cur.Item1, s) || !ReferenceEquals(cur.Item2, textStyle) || cur.Item3 != singleLine)
            cur = (s, textStyle, singleLine, CreateParagraphStyle(s, textStyle, singleLine));
        // Same ordering rule as the text-style front: demote first, then promote.
        alt = first;
        first = cur;
        return cur.Item4;
    }

    public ParagraphStyle CreateParagraphStyle(ComputedStyle s, TextStyle textStyle, bool singleLine)
    {
        var ws = s.WhiteSpace switch
        {
            CssWhiteSpace.Pre => WhiteSpace.Pre,
            CssWhiteSpace.Nowrap => WhiteSpace.NoWrap,
            CssWhiteSpace.PreWrap => WhiteSpace.PreWrap,
            CssWhiteSpace.BreakSpaces => WhiteSpace.BreakSpaces,
            CssWhiteSpace.PreLine => WhiteSpace.PreLine,
            _ => WhiteSpace.Normal,
        };

        // A single line never wraps: space-collapsing modes become nowrap, preserving ones pre.
        if (singleLine && ws is WhiteSpace.Normal or WhiteSpace.PreWrap or WhiteSpace.PreLine or WhiteSpace.BreakSpaces)
            ws = ws is WhiteSpace.Normal or WhiteSpace.PreLine ? WhiteSpace.NoWrap : WhiteSpace.Pre;

        var ob = s.OverflowWrap switch
        {
            CssOverflowWrap.Anywhere => OverflowWrap.Anywhere,
            CssOverflowWrap.BreakWord => OverflowWrap.BreakWord,
            _ => OverflowWrap.Normal
        };

        var wordBreak = WordBreak.Normal;
        switch (s.WordBreak)
        {
            case CssWordBreak.BreakAll: wordBreak = WordBreak.BreakAll; break;
            case CssWordBreak.KeepAll: wordBreak = WordBreak.KeepAll; break;
            // Overrides the overflow-wrap mapped above and leaves wordBreak Normal, so this switch
            // must run after ob is set.
            case CssWordBreak.BreakWord: ob = OverflowWrap.Anywhere; break; // non-standard word-break:break-word
        }

        // `text-wrap-mode: nowrap` suppresses soft wrapping: preserving modes become pre,
        // the rest nowrap.
        if (s.TextWrapMode == CssTextWrapMode.Nowrap)
            ws = ws is WhiteSpace.Pre or WhiteSpace.PreWrap or WhiteSpace.PreLine or WhiteSpace.BreakSpaces
                ? WhiteSpace.Pre : WhiteSpace.NoWrap;

        var lh = s.LineHeight switch
        {
            { Kind: LineHeightKind.Number, Value: var mv } => JalleDor.Text.LineHeight.Multiple(mv),
            { Kind: LineHeightKind.Length, Value: var lv } => JalleDor.Text.LineHeight.Pixels(lv),
            _ => JalleDor.Text.LineHeight.Normal,
        };

        // `-webkit-line-clamp` only applies with `display: -webkit-box` / `-webkit-inline-box`
        // and a vertical box orientation; it always brings the ellipsis along.
        bool ellipsisEnabled = s.TextOverflow == CssTextOverflow.Ellipsis && s.OverflowX != CssOverflow.Visible;
        // Stays 0 unless the line clamp conditions below all hold.
        int maxLines = 0;
        if (s.WebkitLineClamp > 0 &&
            s.Display is CssDisplay.WebkitBox or CssDisplay.WebkitInlineBox &&
            s.WebkitBoxOrient is CssBoxOrient.Vertical or CssBoxOrient.BlockAxis)
        {
            maxLines = s.WebkitLineClamp;
            ellipsisEnabled = true;
        }

        var ti = s.TextIndent;
        var tab = s.TabSize;
        return new ParagraphStyle
        {
            TextStyle = textStyle,
            TextAlign = s.TextAlign switch
            {
                CssTextAlign.Left => TextAlign.Left,
                CssTextAlign.Right => TextAlign.Right,
                CssTextAlign.Center => TextAlign.Center,
                CssTextAlign.Justify => TextAlign.Justify,
                CssTextAlign.End => TextAlign.End,
                _ => TextAlign.Start
            },
            Direction = s.Direction == CssDirection.Rtl
                ? JalleDor.Text.ParagraphDirection.RightToLeft : JalleDor.Text.ParagraphDirection.LeftToRight,
            LineHeight = lh,
            WhiteSpace = ws,
            WordBreak = wordBreak,
            OverflowWrap = ob,
            Ellipsis = ellipsisEnabled ? "…" : null,
            MaxLines = maxLines,
            TextIndent = ti.Length.Calc is null ? Finite(ti.Length.Length) : 0f,
            TextIndentPercent = ti.Length.Calc is null && ti.Length.HasPercentage ? Finite(ti.Length.Percentage) / 100f : 0f,
            HangingIndent = ti.Hanging,
            IndentEachLine = ti.EachLine,
            TabSize = Finite(tab.Value),
            TabSizeIsLength = tab.IsLength,
            TextWrapStyle = s.TextWrapStyle switch
            {
                CssTextWrapStyle.Balance => TextWrapStyle.Balance,
                CssTextWrapStyle.Pretty or CssTextWrapStyle.Stable => TextWrapStyle.Stable,
                _ => TextWrapStyle.Auto,
            },
        };
    }
}
