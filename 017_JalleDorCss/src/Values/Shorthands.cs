/*
 * Expands CSS shorthand declarations into their longhand values. Each public expander takes the
 * declaration's component values, an output list and the shorthand's longhand ids, and returns
 * false to reject the declaration. On success it appends one PropertyValue per longhand, in the
 * fixed index order of the longhands array. Every expander runs all of its checks before it
 * appends anything, so a rejected declaration leaves output untouched. Most expanders step through
 * a ValueReader and try each component kind in turn; a slot that is already filled is skipped, and
 * slots that are never filled fall back to defaults or CssWideKeywordValue.Initial. Transition,
 * animation, background and mask build parallel per-layer lists split on commas, and the shared
 * helpers Parse, LineParts, RadiusList, Fallback and LineValue serve several expanders.
 */
using System.Collections.Immutable;

using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Multi-valued shorthand expanders: <c>background</c>,
/// <c>background-position</c>, <c>place-items/content/self</c>.
/// </summary>
internal static class Shorthands
{
    // ---- transition / animation (CSS Transitions 1 § 2 / CSS Animations 1 § 3) -

    public static bool Transition(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Five parallel lists hold one entry per comma-separated layer. They all grow together at
        // the end of each layer, so index i of every list describes layer i.
        var r = new ValueReader(value);
        var property = new List<string>();
        var duration = new List<float>();
        var timing = new List<CssEasingFunction>();
        var delay = new List<float>();
        var behavior = new List<CssTransitionBehavior>();
        // Becomes true if any layer used the `none` keyword. It is checked only once every layer
        // has been read, because one `none` layer is fine but `none` in a list of several is not.
        bool hasNone = false;
        int layers = 0;

        for (; ; )
        {
            // Per-layer slots. Null (or false) means the slot has not been seen yet, which lets
            // each kind of component appear at most once in a layer.
            string prop = null;
            bool noneLayer = false;
            float? dur = null;
            float? dly = null;
            CssEasingFunction easing = null;
            CssTransitionBehavior? beh = null;
            bool any = false;
            // Reads components until a comma or the end. Each branch fills one empty slot and
            // continues. A component that fits no empty slot rejects the whole declaration, not
            // just the layer.
            while (!r.AtEnd)
            {
                if (r.Peek() is CssToken { Type: CssTokenType.Comma })
                {
                    break;
                }

                any = true;

                // Both time branches call the same TryTime, so order decides the meaning: the
                // first time is the duration and the second is the delay. For "opacity 1s ease
                // 2s", dur is 1 and dly is 2. A third time matches neither branch and falls
                // through to the later checks.
                if (dur == null && AnimationParsers.TryTime(ref r, nonNegative: true, allowAuto: false, out var t))
                {
                    dur = t;
                    continue;
                }

                if (dur != null && dly == null && AnimationParsers.TryTime(ref r, nonNegative: true, allowAuto: false, out t))
                {
                    dly = t;
                    continue;
                }

                var c = r.Peek();
                // Easing is read from the current component alone, so the reader is advanced by
                // hand once it matches.
                if (easing == null && AnimationParsers.Easing(c) is { } eg)
                {
                    r.Advance();
                    easing = eg;
                    continue;
                }

                // The behavior keyword table gives an int that is cast straight to the enum.
                if (beh == null && c is CssToken { Type: CssTokenType.Ident } bt && KeywordTables.CssTransitionBehavior.TryGet(bt.Value, out int bk))
                {
                    r.Advance();
                    beh = (CssTransitionBehavior)bk;
                    continue;
                }

                // `none` is checked before the property-name branch, so it is never stored as a
                // property name. It is also refused once a name is present, and a name is refused
                // after `none`.
                if (prop == null && !noneLayer && c is CssToken ident && ident.IsIdent("none"))
                {
                    r.Advance();
                    noneLayer = true;
                    continue;
                }

                if (prop == null && !noneLayer && AnimationParsers.TransitionPropertyName(c) is { } pn)
                {
                    r.Advance();
                    prop = pn;
                    continue;
                }

                return false; // unrecognized component
            }

            // A layer with no components rejects the declaration. This covers empty input (the
            // inner loop never runs), a leading comma and "a,,b".
            if (!any)
            {
                return false;
            }

            layers++;
            hasNone |= noneLayer;
            // A missing property name becomes "all". A `none` layer stores an empty-string
            // placeholder, which is dropped in favour of the empty list further down.
            property.Add(prop ?? (noneLayer ? string.Empty : "all"));
            duration.Add(dur ?? 0f);
            timing.Add(easing ?? CssEasingFunction.Ease);
            delay.Add(dly ?? 0f);
            // Behavior, like the other enum slots in these expanders, falls back to the enum's
            // default (zero) value.
            behavior.Add(beh ?? default);

            // If the reader is not at the end, the inner loop stopped at a comma. It is consumed
            // here before the next layer starts.
            if (r.AtEnd)
            {
                break;
            }

            if (!r.TryComma())
            {
                return false;
            }
        }

        // `none` is only valid when the entire declaration is `none` (§ 2).
        if (hasNone && layers > 1)
        {
            // For example "none, opacity 1s" has two layers and one of them is `none`, so it is
            // rejected.
            return false;
        }

        // A lone `none` gives an empty property list, while the duration, timing, delay and
        // behavior lists still hold one entry each.
        var p = hasNone ? CssList<string>.Empty : new CssList<string>(property.ToArray(), ", ");

        // Longhand order is property, duration, timing function, delay, behavior.
        output.Add(new PropertyValue(longhands[0], new PrecomputedValue<CssList<string>>(p)));
        output.Add(new PropertyValue(longhands[1], new PrecomputedValue<CssList<float>>(new CssList<float>(duration.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[2], new PrecomputedValue<CssList<CssEasingFunction>>(new CssList<CssEasingFunction>(timing.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[3], new PrecomputedValue<CssList<float>>(new CssList<float>(delay.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[4], new PrecomputedValue<CssList<CssTransitionBehavior>>(new CssList<CssTransitionBehavior>(behavior.ToArray(), ", "))));
        return true;
    }

    public static bool Animation(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Nine parallel lists, one entry per layer, filled in step at the end of each layer, as in
        // Transition.
        var r = new ValueReader(value);
        var name = new List<string>();
        var duration = new List<float>();
        var timing = new List<CssEasingFunction>();
        var delay = new List<float>();
        var count = new List<float>();
        var direction = new List<CssAnimationDirection>();
        var fill = new List<CssAnimationFillMode>();
        var playState = new List<CssAnimationPlayState>();
        var composition = new List<CssAnimationComposition>();

        for (; ; )
        {
            string nm = null;
            float? dur = null;
            float? dly = null;
            float? ic = null;
            CssEasingFunction easing = null;
            CssAnimationDirection? dir = null;
            CssAnimationFillMode? fm = null;
            CssAnimationPlayState? ps = null;
            bool any = false;
            while (!r.AtEnd)
            {
                if (r.Peek() is CssToken { Type: CssTokenType.Comma })
                {
                    break;
                }

                any = true;
                // The Transition calls name these TryTime flags nonNegative and allowAuto. So the
                // duration here must be non-negative and may be `auto`, while the delay may be
                // negative and may not be `auto`.
                if (dur == null && AnimationParsers.TryTime(ref r, true, true, out var t))
                {
                    dur = t;
                    continue;
                }

                if (dur != null && dly == null && AnimationParsers.TryTime(ref r, false, false, out t))
                {
                    dly = t;
                    continue;
                }

                // The easing, iteration-count, keyword and name checks all run on the same current
                // component, so the order of the tests decides which slot an ambiguous component
                // fills.
                var c = r.Peek();
                if (easing == null && AnimationParsers.Easing(c) is { } eg)
                {
                    r.Advance();
                    easing = eg;
                    continue;
                }

                // The iteration count is tried after easing and before the keyword tables.
                // TryIterationCount advances the reader itself when it matches.
                if (ic == null && AnimationParsers.TryIterationCount(ref r, out var v))
                {
                    ic = v;
                    continue;
                }

                // Direction, fill mode and play state are looked up in that order. An ident that
                // matches a table whose slot is already filled falls through to the next table,
                // and then to the keyframes-name check.
                if (c is CssToken cid && cid.Type == CssTokenType.Ident)
                {
                    if (dir == null && KeywordTables.CssAnimationDirection.TryGet(cid.Value, out int dk))
                    {
                        r.Advance();
                        dir = (CssAnimationDirection)dk;
                        continue;
                    }

                    if (fm == null && KeywordTables.CssAnimationFillMode.TryGet(cid.Value, out int fk))
                    {
                        r.Advance();
                        fm = (CssAnimationFillMode)fk;
                        continue;
                    }

                    if (ps == null && KeywordTables.CssAnimationPlayState.TryGet(cid.Value, out int pk))
                    {
                        r.Advance();
                        ps = (CssAnimationPlayState)pk;
                        continue;
                    }
                }

                // The keyframes name is tried last, so an ident that fits a keyword table with an
                // open slot is taken as that keyword, not as a name.
                if (nm == null && AnimationParsers.KeyframesName(c) is { } kn)
                {
                    r.Advance();
                    nm = kn;
                    continue;
                }

                return false;
            }

            if (!any)
            {
                return false;
            }

            // Defaults: a missing name is an empty string, duration and delay are 0 and the
            // iteration count is 1. Composition is never read from the value, so every layer gets
            // the enum default.
            name.Add(nm ?? string.Empty);
            duration.Add(dur ?? 0f);
            timing.Add(easing ?? CssEasingFunction.Ease);
            delay.Add(dly ?? 0f);
            count.Add(ic ?? 1f);
            direction.Add(dir ?? default);
            fill.Add(fm ?? default);
            playState.Add(ps ?? default);
            composition.Add(default);

            // As in Transition, a layer ends either at the end of input or at a comma, which must
            // then be consumed.
            if (r.AtEnd)
            {
                break;
            }

            if (!r.TryComma())
            {
                return false;
            }
        }

        // Longhand order is name, duration, timing, delay, iteration count, direction, fill mode,
        // play state, composition.
        output.Add(new PropertyValue(longhands[0], new PrecomputedValue<CssList<string>>(new CssList<string>(name.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[1], new PrecomputedValue<CssList<float>>(new CssList<float>(duration.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[2], new PrecomputedValue<CssList<CssEasingFunction>>(new CssList<CssEasingFunction>(timing.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[3], new PrecomputedValue<CssList<float>>(new CssList<float>(delay.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[4], new PrecomputedValue<CssList<float>>(new CssList<float>(count.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[5], new PrecomputedValue<CssList<CssAnimationDirection>>(new CssList<CssAnimationDirection>(direction.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[6], new PrecomputedValue<CssList<CssAnimationFillMode>>(new CssList<CssAnimationFillMode>(fill.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[7], new PrecomputedValue<CssList<CssAnimationPlayState>>(new CssList<CssAnimationPlayState>(playState.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[8], new PrecomputedValue<CssList<CssAnimationComposition>>(new CssList<CssAnimationComposition>(composition.ToArray(), ", "))));
        return true;
    }

    // ---- background ----

    public static bool BackgroundPosition(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Each comma-separated item is one full position, split into an x node and a y node that
        // go to separate longhands.
        var r = new ValueReader(value);
        var xs = new List<CalcNode>();
        var ys = new List<CalcNode>();
        for (; ; )
        {
            // The count check runs before the item is added, so 1024 positions are accepted and a
            // 1025th rejects the declaration.
            if (!BackgroundParsers.Position(ref r, out var px, out var py) || xs.Count >= 1024)
            {
                return false;
            }

            xs.Add(px);
            ys.Add(py);
            if (r.AtEnd)
            {
                break;
            }

            if (!r.TryComma())
            {
                return false;
            }
        }

        // Index 0 receives every x and index 1 every y, in layer order.
        output.Add(new PropertyValue(longhands[0], new BackgroundPositionListValue(xs.ToArray())));
        output.Add(new PropertyValue(longhands[1], new BackgroundPositionListValue(ys.ToArray())));
        return true;
    }

    // colour | bg-image | position [/ size] | repeat | attachment |
    // box [ / box ]. The trailing colour belongs to the last layer (§ prop
    // background); only the last layer may have one. Box keywords set both
    // origin and clip, except `text` clip pairs with the default origin.
    // Longhands: color, image, position-x/y, size, repeat, attachment,
    // origin, clip.
    public static bool Background(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Parallel per-layer lists, plus two values shared by the whole declaration: tail, the
        // single colour, and context, which is set when any layer's image is context dependent.
        var r = new ValueReader(value);
        var layers = new List<SpecifiedImage>();
        var xs = new List<CalcNode>();
        var ys = new List<CalcNode>();
        var sizes = new List<SpecifiedBackgroundSize>();
        var reps = new List<CssBackgroundRepeat>();
        var atts = new List<CssBackgroundAttachment>();
        var orgs = new List<CssBackgroundOrigin>();
        var cips = new List<CssBackgroundClip>();
        // The colour slot is shared by all layers, not reset per layer. Once it is set, a further
        // comma rejects the declaration, so only the final layer can carry a colour.
        CssColor? tail = null;
        bool context = false;

        do
        {
            // noneImg marks the image slot as taken, whether by `none` (img stays null) or by a
            // real image.
            SpecifiedImage img = null;
            bool noneImg = false;
            bool any = false;
            CalcNode lx = null;
            CalcNode ly = null;
            var size = SpecifiedBackgroundSize.Auto;
            CssBackgroundRepeat? rep = null;
            CssBackgroundAttachment? att = null;
            CssBackgroundClip? box = null;
            CssBackgroundClip? box2 = null;

            while (!r.AtEnd && r.Peek() is not CssToken { Type: CssTokenType.Comma })
            {
                var c = r.Peek();
                // `none` and an image are tried first so that they claim the component before the
                // colour and keyword parsers see it.
                if (!noneImg && c is CssToken none && none.IsIdent("none"))
                {
                    r.Advance();
                    noneImg = any = true;
                    continue;
                }

                if (!noneImg && ValueParsers.Image(c) is { } g)
                {
                    r.Advance();
                    img = g;
                    noneImg = any = true;
                    continue;
                }

                // The colour is tried before the repeat, box and position keywords, and only while
                // no colour has been seen anywhere in the declaration.
                if (tail == null && CssColorParser.TryParse(c, out var cc))
                {
                    r.Advance();
                    tail = cc;
                    any = true;
                    continue;
                }

                // The lowercased ident is read once for the keyword lookups. Repeat reads from the
                // reader and advances it itself, while Attachment and Box only inspect ks, so
                // their branches call Advance.
                string ks = r.PeekIdentLower();
                if (rep == null && BackgroundParsers.Repeat(ref r, out var rp))
                {
                    rep = rp;
                    any = true;
                    continue;
                }

                if (att == null && BackgroundParsers.Attachment(ks) is { } attachment)
                {
                    r.Advance();
                    att = attachment;
                    any = true;
                    continue;
                }

                // The first box keyword goes to box and the second to box2. A third fails this
                // check and rejects the declaration.
                if (box2 == null && BackgroundParsers.Box(ks) is { } bx)
                {
                    r.Advance();
                    if (box == null)
                    {
                        box = bx;
                    }
                    else
                    {
                        box2 = bx;
                    }

                    any = true;
                    continue;
                }

                // Position is tried last. If it fails, the reader is rewound to mark so that no
                // partly consumed position is left behind before the declaration is rejected.
                if (lx == null)
                {
                    int mark = r.Position;
                    if (BackgroundParsers.Position(ref r, out var px, out var py))
                    {
                        lx = px;
                        ly = py;
                        any = true;
                        // A size is only possible straight after a position and a '/'. Once the
                        // '/' is consumed, a bad size rejects the declaration; without a '/', size
                        // stays Auto.
                        if (r.TryDelim('/') && !BackgroundParsers.Size(ref r, out size))
                        {
                            return false;
                        }

                        continue;
                    }

                    r.Position = mark;
                }

                return false;
            }

            // An empty layer, for example one produced by a trailing comma, is rejected, and the
            // layer count is capped at 1024 as in BackgroundPosition.
            if (!any || layers.Count >= 1024)
            {
                return false;
            }

            // Box resolution starts from a padding-box origin and a border-box clip. With two
            // keywords the first is the origin and the second is the clip, and a first `text` is
            // refused because text is not an origin. With one keyword both are set, except that
            // `text` only sets the clip. For example "content-box" gives content/content, and
            // "text" gives padding-box/text.
            var origin = CssBackgroundOrigin.PaddingBox;
            var clip = CssBackgroundClip.BorderBox;
            if (box is { } cfirst)
            {
                if (box2 is { } csecond)
                {
                    if (cfirst == CssBackgroundClip.Text)
                    {
                        return false;
                    }

                    // The cast from clip to origin relies on the box values they share having the
                    // same numeric values in both enums.
                    origin = (CssBackgroundOrigin)cfirst;
                    clip = csecond;
                }
                else
                {
                    if (cfirst != CssBackgroundClip.Text)
                    {
                        origin = (CssBackgroundOrigin)cfirst;
                    }

                    clip = cfirst;
                }
            }

            // A single context-dependent image is enough to stop the whole image list from being
            // precomputed further down.
            context |= img is { IsContextDependent: true };
            layers.Add(img);
            // Defaults for a missing part: position 0% 0%, repeat Repeat, attachment the enum
            // default.
            xs.Add(lx ?? CalcLeaf.Percent(0));
            ys.Add(ly ?? CalcLeaf.Percent(0));
            sizes.Add(size);
            reps.Add(rep ?? CssBackgroundRepeat.Repeat);
            atts.Add(att ?? default);
            orgs.Add(origin);
            cips.Add(clip);

            if (r.AtEnd)
            {
                break;
            }

            // The colour check stops a comma from following a layer that already set the colour,
            // because the colour must belong to the last layer.
            if (!r.TryComma() || tail != null)
            {
                return false;
            }
        }
        while (true);

        // Context-dependent images leave the precomputed list null so the
        // image is computed per pass.
        ImageList t = null;
        if (!context)
        {
            // Each image is computed against a neutral context. A `none` layer has a null image,
            // which stays null in the array.
            var o = new CssImage[layers.Count];
            var nc = BackgroundParsers.NeutralContext;
            for (int i = 0; i < o.Length; i++)
            {
                o[i] = layers[i]?.Compute(in nc);
            }

            // A declaration of a single `none` layer maps to ImageList.None instead of a
            // one-element list holding null.
            t = o.Length == 1 && o[0] == null ? ImageList.None : new ImageList(o);
        }

        // Without a colour, background-color is reset to initial, not left unchanged.
        output.Add(new PropertyValue(longhands[0], tail is { } c2 ? new ColorValue(c2) : CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[1], new ImageListValue(layers.ToArray(), t)));
        output.Add(new PropertyValue(longhands[2], new BackgroundPositionListValue(xs.ToArray())));
        output.Add(new PropertyValue(longhands[3], new BackgroundPositionListValue(ys.ToArray())));
        output.Add(new PropertyValue(longhands[4], new BackgroundSizeListValue(sizes.ToArray())));
        output.Add(new PropertyValue(longhands[5], new PrecomputedValue<CssList<CssBackgroundRepeat>>(new CssList<CssBackgroundRepeat>(reps.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[6], new PrecomputedValue<CssList<CssBackgroundAttachment>>(new CssList<CssBackgroundAttachment>(atts.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[7], new PrecomputedValue<CssList<CssBackgroundOrigin>>(new CssList<CssBackgroundOrigin>(orgs.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[8], new PrecomputedValue<CssList<CssBackgroundClip>>(new CssList<CssBackgroundClip>(cips.ToArray(), ", "))));
        return true;
    }

    // container: first part [/ second part]; the second resets to initial
    // when absent.
    public static bool Container(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Only the first '/' counts as the split. A later '/' stays in the name part and is left
        // for the name longhand's parser to accept or reject.
        int slash = -1;
        for (int i = 0; i < value.Count; i++)
        {
            if (value[i] is CssToken token && token.IsDelim('/'))
            {
                slash = i;
                break;
            }
        }

        var typeList = new List<CssComponentValue>();
        var nameList = new List<CssComponentValue>();
        // Components before the slash go to the type part and components after it go to the name
        // part, and the slash itself is dropped. Without a slash, everything goes to the type
        // part.
        for (int i = 0; i < value.Count; i++)
        {
            if (i == slash)
            {
                continue;
            }

            (slash >= 0 && i > slash ? nameList : typeList).Add(value[i]);
        }

        // The type part is parsed as a complete value of the first longhand, and that longhand
        // decides whether the part is valid.
        var t = PropertyParsers.ParseLonghand(longhands[0], typeList);
        if (t == null)
        {
            return false;
        }

        CssValue n = CssWideKeywordValue.Initial;
        // A trailing '/' with nothing after it passes an empty list to the name longhand, which
        // decides whether that is valid.
        if (slash >= 0)
        {
            var nv = PropertyParsers.ParseLonghand(longhands[1], nameList);
            if (nv == null)
            {
                return false;
            }

            n = nv;
        }

        output.Add(new PropertyValue(longhands[0], t));
        output.Add(new PropertyValue(longhands[1], n));
        return true;
    }

    // line keywords | color | style | thickness in any order. Resets every
    // longhand.
    public static bool TextDecoration(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Line keywords are gathered into their own component list. Colour, style and thickness
        // each take a single component.
        var r = new ValueReader(value);
        var lines = new List<CssComponentValue>();
        CssValue color = null;
        CssValue style = null;
        CssValue gthick = null;
        if (r.AtEnd)
        {
            return false;
        }

        while (!r.AtEnd)
        {
            var c = r.Peek();
            // Line keywords may repeat here. They are stored with a whitespace token after each,
            // so the line longhand at the end re-parses them as one value and enforces combination
            // rules such as `none` standing alone.
            if (c is CssToken { Type: CssTokenType.Ident } ident
                && CssSerializer.ToAsciiLower(ident.Value) is "none" or "underline" or "overline" or "line-through" or "blink")
            {
                r.Advance();
                lines.Add(c);
                lines.Add(CssToken.CreateWhitespace());
                continue;
            }

            // Colour, style and thickness are each tried once, in that order. A component that one
            // of them accepts is not offered to the ones after it.
            if (color == null && Parse(longhands[1], ref r) is { } g1)
            {
                color = g1;
                continue;
            }

            if (style == null && Parse(longhands[2], ref r) is { } g2)
            {
                style = g2;
                continue;
            }

            if (gthick == null && Parse(longhands[3], ref r) is { } g3)
            {
                gthick = g3;
                continue;
            }

            return false;
        }

        CssValue line = CssWideKeywordValue.Initial;
        if (lines.Count > 0)
        {
            // The collected line keywords are parsed as a whole value of longhands[0]. If that
            // parser refuses the combination, the declaration is rejected.
            if (PropertyParsers.ParseLonghand(longhands[0], lines) is not { } line1)
            {
                return false;
            }

            line = line1;
        }

        output.Add(new PropertyValue(longhands[0], line));
        output.Add(new PropertyValue(longhands[1], color ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[2], style ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[3], gthick ?? CssWideKeywordValue.Initial));
        return true;
    }

    // Two longhands given in either order; a missing one resets to initial.
    public static bool AnyOrderPair(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // The first longhand is always tried before the second, so a component that both grammars
        // accept goes to the first.
        var r = new ValueReader(value);
        CssValue first = null;
        CssValue second = null;
        // An empty value is rejected, not treated as resetting both longhands.
        if (r.AtEnd)
        {
            return false;
        }

        while (!r.AtEnd)
        {
            if (first == null && Parse(longhands[0], ref r) is { } a)
            {
                first = a;
                continue;
            }

            if (second == null && Parse(longhands[1], ref r) is { } b)
            {
                second = b;
                continue;
            }

            return false;
        }

        output.Add(new PropertyValue(longhands[0], first ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[1], second ?? CssWideKeywordValue.Initial));
        return true;
    }

    // border-image: § 6.3 — any order of source, slice[/width[/outset]], repeat.
    public static bool BorderImage(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        return BorderImageCore(value, output, longhands, defaultFill: false);
    }

    // -webkit-border-image: same grammar, fill defaults to filled.
    public static bool WebkitBorderImage(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        return BorderImageCore(value, output, longhands, defaultFill: true);
    }

    /// <summary>
    /// Source, slice (with optional width and outset) and repeat may come in any order, each at
    /// most once. defaultFill decides whether the slice's fill flag is forced on.
    /// </summary>
    private static bool BorderImageCore(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands, bool defaultFill)
    {
        var r = new ValueReader(value);
        CssValue source = null;
        CssValue slice = null;
        CssValue width = null;
        CssValue outset = null;
        CssValue repeat = null;
        if (r.AtEnd)
        {
            return false;
        }

        while (!r.AtEnd)
        {
            // The image source is tried first. SingleImage moves the reader itself when it
            // matches.
            if (source == null && BorderImageParsers.SingleImage(ref r) is { } s)
            {
                source = s;
                continue;
            }

            if (slice == null)
            {
                // The slice is tried at a mark and rewound on failure, so its partial consumption
                // does not hide the repeat keywords from the next check.
                int mark = r.Position;
                if (BorderImageParsers.Slice(ref r) is { } sv)
                {
                    slice = sv;
                    // After "slice /", the width may be empty only if a second '/' follows with an
                    // outset. "10 / / 5" sets only the outset, while "10 /" alone is rejected
                    // because the width is null and there is no second '/'.
                    if (r.TryDelim('/'))
                    {
                        width = BorderImageParsers.Width(ref r);
                        if (r.TryDelim('/'))
                        {
                            // After a second '/', the outset is required.
                            if ((outset = BorderImageParsers.Outset(ref r)) == null)
                            {
                                return false;
                            }
                        }
                        else if (width == null)
                        {
                            return false;
                        }
                    }

                    continue;
                }

                r.Position = mark;
            }

            if (repeat == null && BorderImageParsers.Repeat(ref r) is { } rv)
            {
                repeat = rv;
                continue;
            }

            return false;
        }

        if (defaultFill)
        {
            // A slice parsed as a PrecomputedValue keeps its four sides and mask. Otherwise a
            // fixed slice of 100 on each side is used. In both cases fill is set true.
            var sl = slice is PrecomputedValue<CssBorderImageSlice> sv2
                ? sv2.Value
                : new CssBorderImageSlice(100f, 100f, 100f, 100f, 15, false);
            slice = new PrecomputedValue<CssBorderImageSlice>(
                new CssBorderImageSlice(sl.Top, sl.Right, sl.Bottom, sl.Left, sl.PercentMask, fill: true));
        }

        output.Add(new PropertyValue(longhands[0], source ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[1], slice ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[2], width ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[3], outset ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[4], repeat ?? CssWideKeywordValue.Initial));
        return true;
    }

    // list-style: § 4.1 — `[ <keyword> || <position> || <image> ]` with type
    // and image mutually exclusive: `none` alone sets the type, twice sets
    // both (to `none`).
    public static bool ListStyle(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Slots for type, position and image, plus a count of `none` keywords. Each none is
        // assigned after the loop, because it may stand for either the type or the image.
        var r = new ValueReader(value);
        CssValue type = null;
        CssValue position = null;
        CssValue image = null;
        int nones = 0;
        if (r.AtEnd)
        {
            return false;
        }

        while (!r.AtEnd)
        {
            // `none` is consumed before any longhand parser runs, so it never fills a slot
            // directly, however many times it appears.
            if (r.TryIdent("none"))
            {
                nones++;
                continue;
            }

            // Position is tried first, then image, then type.
            if (position == null && Parse(longhands[1], ref r) is { } g1)
            {
                position = g1;
                continue;
            }

            if (image == null && Parse(longhands[2], ref r) is { } g2)
            {
                image = g2;
                continue;
            }

            if (type == null && Parse(longhands[0], ref r) is { } g0)
            {
                type = g0;
                continue;
            }

            return false;
        }

        var none = new PrecomputedValue<CssListStyleType>(CssListStyleType.None);
        // The image's `none` value comes from parsing the literal "none" with the image longhand,
        // so it matches what that longhand produces for `none` on its own.
        var noneImage = PropertyParsers.ParseLonghand(longhands[2], CssComponentValue.ParseList("none"));
        // Resolving the nones: with neither type nor image set, one or two nones set both to none
        // and three reject. With only the image set, a single none becomes the type. With only the
        // type set, a single none becomes the image. With both set, any none rejects. For example
        // "disc none" gives type disc and image none.
        if (nones > 0)
        {
            if (type == null && image == null)
            {
                if (nones > 2)
                {
                    return false;
                }

                type = none;
                image = noneImage;
            }
            else if (type == null)
            {
                if (nones > 1)
                {
                    return false;
                }

                type = none;
            }
            else if (image == null)
            {
                if (nones > 1)
                {
                    return false;
                }

                image = noneImage;
            }
            else
            {
                return false;
            }
        }

        output.Add(new PropertyValue(longhands[0], type ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[1], position ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[2], image ?? CssWideKeywordValue.Initial));
        return true;
    }

    // grid-row/column[/-start/-end]: two lines split by `/`; the end defaults
    // to the start's name, so `grid-column: footer` spans that one line.
    private static CssValue LineValue(CssGridLine l) => l.IsAuto ? GridLineSpecifiedValue.Auto : new GridLineSpecifiedValue(l);

    /// <summary>
    /// An end line that is a bare identifier copies the start line, and any other start gives an
    /// auto end. For example "footer" pairs with "footer", while "2" or "span 2" pairs with auto.
    /// </summary>
    private static CssGridLine Fallback(CssGridLine other) => other.IsIdentOnly ? other : CssGridLine.Auto;

    public static bool GridLinePair(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // The value is split on '/'. More than two parts rejects the declaration.
        var parts = GridParsers.SplitSlash(value);
        if (parts.Count > 2)
        {
            return false;
        }

        // The start line must parse. LineOf returns null for an invalid part.
        var a = GridParsers.LineOf(parts[0]);
        if (a == null)
        {
            return false;
        }

        // With a second part, the end is parsed from it. Otherwise it is derived from the start
        // through Fallback.
        var b = parts.Count > 1 ? GridParsers.LineOf(parts[1]) : Fallback(a.Value);
        if (b == null)
        {
            return false;
        }

        // An auto line is stored as the shared Auto value, and any other line is wrapped.
        output.Add(new PropertyValue(longhands[0], LineValue(a.Value)));
        output.Add(new PropertyValue(longhands[1], LineValue(b.Value)));
        return true;
    }

    // grid-area: § 9.4 — one to four lines, missing edges from the first
    // present one (so `grid-area: header` names all four lines).
    public static bool GridArea(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var parts = GridParsers.SplitSlash(value);
        if (parts.Count > 4)
        {
            return false;
        }

        // The parsed parts fill l from index 0. The missing edges are then derived in a set order.
        var l = new CssGridLine[4];
        for (int i = 0; i < parts.Count; i++)
        {
            if (GridParsers.LineOf(parts[i]) is not { } x)
            {
                return false;
            }

            l[i] = x;
        }

        // Missing edges: the second and third take Fallback of the first, and the fourth takes
        // Fallback of the second. For example "a / b" gives [a, b, a, b], and "2" gives [2, auto,
        // auto, auto]. l[3] is derived from l[1] after l[1] itself may have been filled.
        if (parts.Count < 2)
        {
            l[1] = Fallback(l[0]);
        }

        if (parts.Count < 3)
        {
            l[2] = Fallback(l[0]);
        }

        if (parts.Count < 4)
        {
            l[3] = Fallback(l[1]);
        }

        for (int i = 0; i < 4; i++)
        {
            // Output follows the array order directly, so longhands[i] receives l[i].
            output.Add(new PropertyValue(longhands[i], LineValue(l[i])));
        }

        return true;
    }

    // grid-template: § 7.6 — the area form (rows / columns with template-area
    // strings between the named lines), or the two-axis form (rows / columns).
    public static bool GridTemplate(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // ParseTemplate fills all three values before any of them is appended, so a failure leaves
        // output untouched.
        if (!ParseTemplate(value, out var rows, out var cols, out var areas))
        {
            return false;
        }

        output.Add(new PropertyValue(longhands[0], rows));
        output.Add(new PropertyValue(longhands[1], cols));
        output.Add(new PropertyValue(longhands[2], areas));
        return true;
    }

    private static bool ParseTemplate(IReadOnlyList<CssComponentValue> value, out CssValue rows, out CssValue cols, out CssValue areas)
    {
        // Defaults are none for rows, columns and areas. The `none` form and the columns of an
        // area form with no second part keep them.
        rows = cols = GridTrackListValue.None;
        areas = GridAreasSpecifiedValue.None;
        var r = new ValueReader(value);
        // `none` is accepted only if nothing follows it.
        if (r.TryIdent("none"))
        {
            return r.AtEnd;
        }

        r.Position = 0;
        bool hasAreas = false;
        // Only the components before the first '/' are scanned. A string token there selects the
        // area form; otherwise the two-axis form is used.
        foreach (var c in value)
        {
            if (c is CssToken delim && delim.IsDelim('/'))
            {
                break;
            }

            if (c is CssToken { Type: CssTokenType.String })
            {
                hasAreas = true;
            }
        }

        var parts = GridParsers.SplitSlash(value);
        // The two-axis form needs exactly two parts, and each must be used up completely by
        // TrackList.
        if (!hasAreas)
        {
            if (parts.Count != 2)
            {
                return false;
            }

            var ra = new ValueReader(parts[0]);
            var rowsI = GridParsers.TrackList(ref ra);
            var ca = new ValueReader(parts[1]);
            var colsI = GridParsers.TrackList(ref ca);
            if (rowsI == null || colsI == null || !ra.AtEnd || !ca.AtEnd)
            {
                return false;
            }

            rows = rowsI;
            cols = colsI;
            return true;
        }

        // The area form allows at most one '/', separating the rows-with-strings from an optional
        // column list.
        if (parts.Count > 2)
        {
            return false;
        }

        // § 7.6.4: the area grammar — alternating bracketed name lists and
        // string+size pairs, where each string is one row of the grid.
        var rList = new List<GridComponentSpec>();
        var rows_ = new List<string>();
        var pr = new ValueReader(parts[0]);
        // namesRun counts the bracketed lists since the last string. Before the first string only
        // one is allowed. After a string two are allowed: one closing the previous row and one
        // opening the next. The second is merged into the first's entry.
        int namesRun = 0;
        while (!pr.AtEnd)
        {
            var c = pr.Next();
            if (c is CssSimpleBlock { Open: '[' } block)
            {
                // Adjacent bracketed lists concatenate their names.
                var list = GridParsers.ParseNames(block);
                if (list == null)
                {
                    return false;
                }

                // For example, in `[a] "x" [b] [c] "y"` the lists [b] and [c] give a single
                // line-names entry holding b and c.
                if (++namesRun > (rows_.Count == 0 ? 1 : 2))
                {
                    return false;
                }

                if (namesRun == 2)
                {
                    var prev = rList[rList.Count - 1];
                    var names = new string[prev.Names.Length + list.Length];
                    prev.Names.CopyTo(names, 0);
                    list.CopyTo(names, prev.Names.Length);
                    prev.Names = names;
                }
                else
                {
                    rList.Add(new GridComponentSpec { Kind = CssGridComponentKind.LineNames, Names = list });
                }

                continue;
            }

            // Apart from bracketed lists, every component in the rows part must be a row string.
            if (c is not CssToken { Type: CssTokenType.String } s)
            {
                return false;
            }

            rows_.Add(s.Value);
            namesRun = 0;
            // An optional track size may follow each string. A following string or block cannot be
            // a size, and when there is no size the reader is rewound so that component is read
            // again by the loop.
            int mark = pr.Position;
            var next = pr.Next();
            GridTrackSpec? size =
                next is CssToken { Type: CssTokenType.String }
                    ? null
                    : (next is CssSimpleBlock ? null : GridParsers.ParseTrackSize(next));
            if (size == null)
            {
                pr.Position = mark;
            }

            // A row without a size takes the default track.
            rList.Add(new GridComponentSpec { Kind = CssGridComponentKind.Track, Track = size ?? default });
        }

        // At least one row string is needed. More than one trailing list after the last string is
        // rejected.
        if (rows_.Count == 0 || namesRun > 1)
        {
            return false;
        }

        // BuildAreas turns the row strings into the area map. A null result, meaning an unusable
        // grid shape, rejects the declaration.
        var map = GridParsers.BuildAreas(rows_);
        if (map == null)
        {
            return false;
        }

        areas = new GridAreasSpecifiedValue(map);
        rows = new GridTrackListValue(rList.ToArray(), false);
        // The optional columns part must be a plain track list that uses up all of its components,
        // and `none` is refused there.
        if (parts.Count == 2)
        {
            var cr = new ValueReader(parts[1]);
            if (cr.TryIdent("none"))
            {
                return false;
            }

            if (GridParsers.ParseTrackList(ref cr, false) is not { } cd || !cr.AtEnd)
            {
                return false;
            }

            cols = new GridTrackListValue(cd, false);
        }

        return true;
    }

    // grid: § 7.6.6 — the template form, or `<rows> / auto-flow dense?
    // <auto-size>?`, or `auto-flow dense? <auto-size>? / <cols>`.
    public static bool Grid(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Looks for `auto-flow` in the two slash-separated parts. flowSide is the index of the
        // part that holds it, with part 0 checked first, or -1 when there is none or the value
        // does not have exactly two parts.
        var parts = GridParsers.SplitSlash(value);
        int flowSide = -1;
        if (parts.Count == 2)
        {
            for (int i = 0; i < 2 && flowSide < 0; i++)
            {
                foreach (var c in parts[i])
                {
                    if (c is CssToken t && t.IsIdent("auto-flow"))
                    {
                        flowSide = i;
                        break;
                    }
                }
            }
        }

        CssValue rows = GridTrackListValue.None;
        CssValue cols = GridTrackListValue.None;
        CssValue areas = GridAreasSpecifiedValue.None;
        CssValue autoRows = CssWideKeywordValue.Initial;
        CssValue autoCols = CssWideKeywordValue.Initial;
        CssValue flow = CssWideKeywordValue.Initial;
        // Without auto-flow the value must be a grid-template form. The auto-rows, auto-columns
        // and auto-flow longhands then reset to initial.
        if (flowSide < 0)
        {
            if (!ParseTemplate(value, out rows, out cols, out areas))
            {
                return false;
            }
        }
        else
        {
            var fr = new ValueReader(parts[flowSide]);
            bool dense = false;
            bool flowed = false;
            // `auto-flow` and `dense` may appear in either order, each once. The loop stops at the
            // first other component, which must begin the auto track sizes.
            while (!fr.AtEnd)
            {
                if (!flowed && fr.TryIdent("auto-flow"))
                {
                    flowed = true;
                    continue;
                }

                if (!dense && fr.TryIdent("dense"))
                {
                    dense = true;
                    continue;
                }

                break;
            }

            if (!flowed)
            {
                return false;
            }

            // An optional list of implicit track sizes follows the keywords and must use up the
            // rest of that part.
            CssValue auto = null;
            if (!fr.AtEnd)
            {
                if ((auto = GridParsers.TrackSizes(ref fr)) == null || !fr.AtEnd)
                {
                    return false;
                }
            }

            var tr = new ValueReader(parts[1 - flowSide]);
            // The other part must be a complete, non-subgrid track list.
            if (GridParsers.TrackList(ref tr) is not { } tracks || tracks is GridTrackListValue { IsSubgrid: true } || !tr.AtEnd)
            {
                return false;
            }

            // auto-flow after the slash means column flow: the other part gives the rows and the
            // sizes go to auto columns. Before the slash it means row flow: columns and auto rows.
            bool columnFlow = flowSide == 1;
            // The flow keyword index adds 1 for column flow and 2 for dense, giving 0 row, 1
            // column, 2 row dense and 3 column dense.
            flow = KeywordValue.Of((columnFlow ? 1 : 0) + (dense ? 2 : 0));
            if (columnFlow)
            {
                rows = tracks;
                if (auto != null)
                {
                    autoCols = auto;
                }
            }
            else
            {
                cols = tracks;
                if (auto != null)
                {
                    autoRows = auto;
                }
            }
        }

        // In the auto-flow forms the areas stay none, and the axis not given stays none.
        output.Add(new PropertyValue(longhands[0], rows));
        output.Add(new PropertyValue(longhands[1], cols));
        output.Add(new PropertyValue(longhands[2], areas));
        output.Add(new PropertyValue(longhands[3], autoRows));
        output.Add(new PropertyValue(longhands[4], autoCols));
        output.Add(new PropertyValue(longhands[5], flow));
        return true;
    }

    public static bool PlacePair(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var r = new ValueReader(value);
        int mark = r.Position;
        // The first alignment value is parsed from the start. The reader may stop partway, leaving
        // the rest for the second value.
        var first = AlignmentParsers.ParseProperty(longhands[0], ref r);
        if (first == null)
        {
            return false;
        }

        CssValue second;
        // If the first value used up everything, the reader goes back to the start and the same
        // components are parsed again with the second longhand's grammar. A single value therefore
        // sets both longhands, each validated by its own parser.
        if (r.AtEnd)
        {
            r.Position = mark;
            if ((second = AlignmentParsers.ParseProperty(longhands[1], ref r)) == null || !r.AtEnd)
            {
                return false;
            }
        }
        else if ((second = AlignmentParsers.ParseProperty(longhands[1], ref r)) == null || !r.AtEnd)
        {
            return false;
        }

        output.Add(new PropertyValue(longhands[0], first));
        output.Add(new PropertyValue(longhands[1], second));
        return true;
    }

    // Alias shorthand: one longhand, all-or-nothing; an invalid value drops
    // the declaration.
    public static bool Alias(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // The entire value is handed to the single longhand's parser, which decides on its own
        // whether it is valid.
        var v = PropertyParsers.ParseLonghand(longhands[0], value);
        if (v == null)
        {
            return false;
        }

        output.Add(new PropertyValue(longhands[0], v));
        return true;
    }

    // border-block/-inline: the either-order width|style|color triple, per side.
    public static bool BorderSidePair(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // The value is parsed with the first three longhands' grammars. The array therefore holds
        // width, style and colour for one side, then the same three for the other side.
        if (!LineParts(value, longhands[0], longhands[1], longhands[2], out var w, out var st, out var c))
        {
            return false;
        }

        for (int i = 0; i < 2; i++)
        {
            // Both sides receive the same three CssValue instances.
            output.Add(new PropertyValue(longhands[i * 3], w));
            output.Add(new PropertyValue(longhands[i * 3 + 1], st));
            output.Add(new PropertyValue(longhands[i * 3 + 2], c));
        }

        return true;
    }

    // One component parsed as the given longhand; restores the position on
    // failure.
    private static CssValue Parse(CssPropertyId id, ref ValueReader r)
    {
        int mark = r.Position;
        // Exactly one component is consumed and parsed on its own, so this helper cannot match a
        // longhand value that spans several components. Next returns null at the end, which gives
        // a null result.
        var item = r.Next();
        if (item == null)
        {
            return null;
        }

        // On success the reader stays past the component. On failure it is rewound so the caller
        // can offer the same component to the next parser.
        var v = PropertyParsers.ParseLonghand(id, item);
        if (v == null)
        {
            r.Position = mark;
        }

        return v;
    }

    // padding / margin / scroll-margin / inset / scroll-padding: the CSS 1/2
    // box pattern — one to four components in top/right/bottom/left order;
    // later sides take the value of the opposite side they are missing.
    public static bool Box4(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var r = new ValueReader(value);
        var sides = new CssValue[4];
        int n = 0;
        while (!r.AtEnd)
        {
            // Each position is parsed with its own side's longhand, in top, right, bottom, left
            // order. A fifth component rejects the declaration.
            if (n == 4 || Parse(longhands[n], ref r) is not { } v)
            {
                return false;
            }

            sides[n++] = v;
        }

        // An empty value is rejected.
        if (n == 0)
        {
            return false;
        }

        // For example "1px 2px 3px" gives top 1px, right 2px, bottom 3px and left 2px (copied from
        // right). A single value sets all four sides.
        var top = sides[0];
        var right = n > 1 ? sides[1] : top;
        var bottom = n > 2 ? sides[2] : top;
        var left = n > 3 ? sides[3] : right;
        output.Add(new PropertyValue(longhands[0], top));
        output.Add(new PropertyValue(longhands[1], right));
        output.Add(new PropertyValue(longhands[2], bottom));
        output.Add(new PropertyValue(longhands[3], left));
        return true;
    }

    // A two-longhand list property: one value sets both (row-gap/column-gap).
    public static bool Pair(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var r = new ValueReader(value);
        // The first component must parse as the first longhand.
        if (Parse(longhands[0], ref r) is not { } a)
        {
            return false;
        }

        // A single value is reused as the second longhand. A second component must parse with the
        // second longhand's grammar, and a third rejects the declaration.
        CssValue b = a;
        if (!r.AtEnd)
        {
            if ((b = Parse(longhands[1], ref r)) == null || !r.AtEnd)
            {
                return false;
            }
        }

        output.Add(new PropertyValue(longhands[0], a));
        output.Add(new PropertyValue(longhands[1], b));
        return true;
    }

    // width | style | color in any order; missing parts take the longhand's
    // initial value.
    private static bool LineParts(IReadOnlyList<CssComponentValue> value, CssPropertyId widthId, CssPropertyId styleId, CssPropertyId colorId, out CssValue width, out CssValue style, out CssValue color)
    {
        // Width is tried first, then style, then colour, each at most once. A component that an
        // earlier parser accepts is never offered to a later one.
        var r = new ValueReader(value);
        CssValue w = null;
        CssValue s = null;
        CssValue c = null;
        // The out values are set to Initial before the early return so every path assigns them.
        // They are only meaningful when the result is true.
        width = style = color = CssWideKeywordValue.Initial;
        // An empty value is rejected.
        if (r.AtEnd)
        {
            return false;
        }

        while (!r.AtEnd)
        {
            if (w == null && Parse(widthId, ref r) is { } g1)
            {
                w = g1;
                continue;
            }

            if (s == null && Parse(styleId, ref r) is { } g2)
            {
                s = g2;
                continue;
            }

            if (c == null && Parse(colorId, ref r) is { } g3)
            {
                c = g3;
                continue;
            }

            return false;
        }

        width = w ?? CssWideKeywordValue.Initial;
        style = s ?? CssWideKeywordValue.Initial;
        color = c ?? CssWideKeywordValue.Initial;
        return true;
    }

    // border-left/right/top/bottom: Border's width|style|color triple for
    // one side (CSS 1 § 4.1.3, any order).
    public static bool BorderSide(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // The three longhands are in width, style, colour order, matching LineParts' parameters.
        if (!LineParts(value, longhands[0], longhands[1], longhands[2], out var w, out var st, out var c))
        {
            return false;
        }

        output.Add(new PropertyValue(longhands[0], w));
        output.Add(new PropertyValue(longhands[1], st));
        output.Add(new PropertyValue(longhands[2], c));
        return true;
    }

    // border: [width || style || color] applied to all twelve longhands
    // (CSS 1 § 4.1.3). Missing parts reset to initial.
    public static bool Border(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // The longhands are grouped as four widths (0–3), four styles (4–7) and four colours
        // (8–11). Each part is parsed with the first longhand of its group and then copied to all
        // four.
        if (!LineParts(value, longhands[0], longhands[4], longhands[8], out var w, out var st, out var c))
        {
            return false;
        }

        for (int i = 0; i < 4; i++)
        {
            output.Add(new PropertyValue(longhands[i], w));
        }

        for (int i = 4; i < 8; i++)
        {
            output.Add(new PropertyValue(longhands[i], st));
        }

        for (int i = 8; i < 12; i++)
        {
            output.Add(new PropertyValue(longhands[i], c));
        }

        return true;
    }

    // border-radius: one to four horizontal radii, then optionally
    // `/ vertical` — longhands TL TR BR BL, same four-value fill pattern.
    public static bool BorderRadius(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var r = new ValueReader(value);
        var h = new CalcNode[4];
        var v = new CalcNode[4];
        // Up to four horizontal radii are read. RadiusList stops at the first component that is
        // not a length or percentage, such as '/'.
        int n = RadiusList(ref r, h);
        if (n == 0)
        {
            return false;
        }

        int m;
        // After '/', at least one vertical radius is required. Without a '/', the vertical list
        // copies the horizontal one with the same count.
        if (r.TryDelim('/'))
        {
            m = RadiusList(ref r, v);
            if (m == 0)
            {
                return false;
            }
        }
        else
        {
            m = n;
            for (int i = 0; i < n; i++)
            {
                v[i] = h[i];
            }
        }

        // Anything left over rejects the declaration, for example a fifth horizontal radius that
        // RadiusList did not consume.
        if (!r.AtEnd)
        {
            return false;
        }

        // The 1→2→4 list pattern per axis (css-backgrounds-3 § 3.4).
        void Expand(CalcNode[] t, int count)
        {
            // Fills the corners from the count actually given. Two values [a, b] become [a, b, a,
            // b], and three values [a, b, c] become [a, b, c, b].
            if (count < 2)
            {
                t[1] = t[0];
            }

            if (count < 3)
            {
                t[2] = t[0];
            }

            if (count < 4)
            {
                t[3] = t[1];
            }
        }

        // Each axis is expanded by its own count, so "1px 2px / 3px" pairs the horizontal [1, 2,
        // 1, 2] with the vertical [3, 3, 3, 3].
        Expand(h, n);
        Expand(v, m);
        for (int i = 0; i < 4; i++)
        {
            output.Add(new PropertyValue(longhands[i], new RadiusValue(h[i], v[i])));
        }

        return true;
    }

    // flex: none | [ <number>{1,2} || <flex-basis> ] (css-flexbox-1 § 7.1):
    // grow and shrink default to 1; basis defaults to 0.
    public static bool Flex(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Builds a plain number value for the `none` form and for the grow and shrink defaults.
        CssValue Num(double v) => new NumericValue(CalcLeaf.Number(v));
        var r = new ValueReader(value);
        CssValue grow = null;
        CssValue shrink = null;
        CssValue basis = null;
        // `none` must stand alone and gives grow 0, shrink 0 and basis auto.
        if (r.TryIdent("none"))
        {
            if (!r.AtEnd)
            {
                return false;
            }

            grow = Num(0);
            shrink = Num(0);
            basis = SizeSpecifiedValue.Keyword(SizeKind.Auto);
        }
        else
        {
            // An empty value is rejected.
            if (r.AtEnd)
            {
                return false;
            }

            while (!r.AtEnd)
            {
                int mark = r.Position;
                var c = r.Next();
                // A number fills grow. If the very next component is also a number, it fills
                // shrink straight away; otherwise the reader goes back to just after grow. For
                // example, "2 3 10px" gives 2, 3, 10px, and "10px 2" gives basis 10px and grow 2.
                if (grow == null && ValueParsers.NumberNode(c, true) is { } n1)
                {
                    grow = new NumericValue(n1);
                    int m2 = r.Position;
                    if (!r.AtEnd && ValueParsers.NumberNode(r.Next(), true) is { } n2)
                    {
                        shrink = new NumericValue(n2);
                    }
                    else
                    {
                        r.Position = m2;
                    }

                    continue;
                }

                // A component that is not taken as the grow number is offered to the basis
                // longhand, at most once.
                r.Position = mark;
                if (basis == null && Parse(longhands[2], ref r) is { } b)
                {
                    basis = b;
                    continue;
                }

                return false;
            }

            // Defaults for the non-none form: grow 1, shrink 1 and a 0px length basis.
            grow ??= Num(1);
            shrink ??= Num(1);
            basis ??= SizeSpecifiedValue.Length(CalcLeaf.Length(CssLength.Px(0)), false);
        }

        output.Add(new PropertyValue(longhands[0], grow));
        output.Add(new PropertyValue(longhands[1], shrink));
        output.Add(new PropertyValue(longhands[2], basis));
        return true;
    }

    // flex-flow: direction || wrap, either order (css-flexbox-1 § 7.2).
    public static bool FlexFlow(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var r = new ValueReader(value);
        CssValue dir = null;
        CssValue wrap = null;
        // An empty value is rejected.
        if (r.AtEnd)
        {
            return false;
        }

        while (!r.AtEnd)
        {
            // Direction is tried before wrap, and each is accepted at most once.
            if (dir == null && Parse(longhands[0], ref r) is { } d)
            {
                dir = d;
                continue;
            }

            if (wrap == null && Parse(longhands[1], ref r) is { } w)
            {
                wrap = w;
                continue;
            }

            return false;
        }

        output.Add(new PropertyValue(longhands[0], dir ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[1], wrap ?? CssWideKeywordValue.Initial));
        return true;
    }

    // font: up to five unordered, optional style/weight/stretch/`normal`/
    // `small-caps` components, then size [/ line-height] and family.
    public static bool Font(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        var r = new ValueReader(value);
        CssValue style = null;
        CssValue variant = null;
        CssValue weight = null;
        int normals = 0;
        CssValue stretch = null;
        // Up to five optional components come before the size. Each `normal` is counted, and
        // `small-caps` is skipped.
        for (int i = 0; i < 5 && !r.AtEnd; i++)
        {
            int mark = r.Position;
            var c = r.Next();
            if (c is CssToken normal && normal.IsIdent("normal"))
            {
                normals++;
                continue;
            }

            if (c is CssToken sc && sc.IsIdent("small-caps"))
            {
                // Consumed without setting a longhand.
                continue;
            }

            // The reader goes back to the start of the component so that Parse can read it again
            // as a style, stretch or weight.
            r.Position = mark;
            CssValue v2;
            if (style == null && (v2 = Parse(longhands[0], ref r)) != null)
            {
                style = v2;
                continue;
            }

            // Stretch is only tried when the ident is a recognised stretch keyword. The value
            // itself comes from parsing that component with the stretch longhand.
            if (stretch == null && c is CssToken { Type: CssTokenType.Ident } st && ValueParsers.StretchKeyword(CssSerializer.ToAsciiLower(st.Value)) > 0)
            {
                stretch = Parse(longhands[2], ref r);
                continue;
            }

            // Once weight is set, the next component is treated as the size, so the prefix loop
            // ends. A component that fails as a weight also ends the loop and is left for the size
            // parser.
            if (weight != null)
            {
                break;
            }

            if ((v2 = Parse(longhands[1], ref r)) == null)
            {
                break;
            }

            weight = v2;
        }

        // The count of `normal`s plus the filled style, weight and stretch slots may not exceed
        // four.
        if (normals + (style != null ? 1 : 0) + (weight != null ? 1 : 0) + (stretch != null ? 1 : 0) > 4)
        {
            return false;
        }

        // The size is required and is parsed from the component right after the prefix.
        if (Parse(longhands[3], ref r) is not { } size)
        {
            return false;
        }

        CssValue lineHeight = CssWideKeywordValue.Initial;
        // A '/' after the size requires a line height. Without one, line-height resets to initial.
        if (r.TryDelim('/'))
        {
            if (Parse(longhands[4], ref r) is not { } lh)
            {
                return false;
            }

            lineHeight = lh;
        }

        // The family must take up the rest of the value.
        if (ValueParsers.FontFamily(ref r) is not { } family || !r.AtEnd)
        {
            return false;
        }

        output.Add(new PropertyValue(longhands[0], style ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[1], weight ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[2], stretch ?? CssWideKeywordValue.Initial));
        output.Add(new PropertyValue(longhands[3], size));
        output.Add(new PropertyValue(longhands[4], lineHeight));
        output.Add(new PropertyValue(longhands[5], family));
        return true;
    }

    // all: not expanded here.
    public static bool All(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Always rejects, so output gets no longhand values from this shorthand.
        return false;
    }

    // mask: § 5.1 — comma-separated layers, each in any order of image,
    // position [/ size], repeat, one or two box keywords, a compositing
    // operator and a mode.
    public static bool Mask(IReadOnlyList<CssComponentValue> value, List<PropertyValue> output, CssPropertyId[] longhands)
    {
        // Same layer structure as Background, but position, size and repeat are kept as normalized
        // source text slices, joined per longhand with ", ". There is no colour slot.
        var r = new ValueReader(value);
        var layers = new List<SpecifiedImage>();
        var positions = new List<string>();
        var sizes = new List<string>();
        var repeats = new List<string>();
        var origins = new List<CssMaskOrigin>();
        var clips = new List<CssMaskClip>();
        var composites = new List<CssMaskComposite>();
        var modes = new List<CssMaskMode>();
        bool context = false;
        do
        {
            SpecifiedImage img = null;
            bool noneImg = false;
            bool any = false;
            string pos = null;
            string size = null;
            string rep = null;
            CssMaskClip? box = null;
            CssMaskClip? box2 = null;
            CssMaskComposite? comp = null;
            CssMaskMode? mode = null;

            while (!r.AtEnd && r.Peek() is not CssToken { Type: CssTokenType.Comma })
            {
                var c = r.Peek();
                // `none` and an image claim the image slot first, as in Background.
                if (!noneImg && c is CssToken none && none.IsIdent("none"))
                {
                    r.Advance();
                    noneImg = any = true;
                    continue;
                }

                if (!noneImg && ValueParsers.Image(c) is { } g)
                {
                    r.Advance();
                    img = g;
                    noneImg = any = true;
                    continue;
                }

                string ks = r.PeekIdentLower();
                // Repeat is tried before the box, composite and mode keywords. On failure the
                // reader is rewound so those lookups still see the current component.
                if (rep == null)
                {
                    int mark = r.Position;
                    if (RawParsers.RepeatItem(ref r))
                    {
                        rep = RawParsers.SliceNormalized(in r, mark, r.Position);
                        any = true;
                        continue;
                    }

                    r.Position = mark;
                }

                // As in Background, the first box keyword goes to box and the second to box2, and
                // a third rejects the declaration.
                if (box2 == null && Clip(ks) is { } bx)
                {
                    r.Advance();
                    if (box == null)
                    {
                        box = bx;
                    }
                    else
                    {
                        box2 = bx;
                    }

                    any = true;
                    continue;
                }

                if (comp == null && Composite(ks) is { } co)
                {
                    r.Advance();
                    comp = co;
                    any = true;
                    continue;
                }

                if (mode == null && Mode(ks) is { } md)
                {
                    r.Advance();
                    mode = md;
                    any = true;
                    continue;
                }

                // Position is tried last and rewound on failure. Once a '/' follows it, whitespace
                // is skipped and a size is required.
                if (pos == null)
                {
                    int mark = r.Position;
                    if (RawParsers.PositionItem(ref r))
                    {
                        pos = RawParsers.SliceNormalized(in r, mark, r.Position);
                        any = true;
                        if (r.TryDelim('/'))
                        {
                            r.SkipWhitespace();
                            int smark = r.Position;
                            if (!RawParsers.SizeItem(ref r))
                            {
                                return false;
                            }

                            size = RawParsers.SliceNormalized(in r, smark, r.Position);
                            continue;
                        }

                        continue;
                    }

                    r.Position = mark;
                }

                return false;
            }

            // An empty layer is rejected, and the layer count is capped at 1024, as in Background.
            if (!any || layers.Count >= 1024)
            {
                return false;
            }

            // Both origin and clip default to border-box. With two keywords: two `no-clip`s
            // reject, one `no-clip` sets the clip while the other keyword sets the origin, and
            // otherwise the first keyword is the origin and the second the clip. With one keyword:
            // `no-clip` sets only the clip, and any other keyword sets both.
            var origin = CssMaskOrigin.BorderBox;
            var clip = CssMaskClip.BorderBox;
            if (box is { } cfirst)
            {
                if (box2 is { } csecond)
                {
                    if (cfirst == CssMaskClip.NoClip && csecond == CssMaskClip.NoClip)
                    {
                        return false;
                    }

                    if (cfirst == CssMaskClip.NoClip)
                    {
                        // The cast to CssMaskOrigin relies on the box values shared by the two
                        // enums having equal numeric values.
                        origin = (CssMaskOrigin)csecond;
                        clip = CssMaskClip.NoClip;
                    }
                    else if (csecond == CssMaskClip.NoClip)
                    {
                        origin = (CssMaskOrigin)cfirst;
                        clip = CssMaskClip.NoClip;
                    }
                    else
                    {
                        origin = (CssMaskOrigin)cfirst;
                        clip = csecond;
                    }
                }
                else
                {
                    if (cfirst != CssMaskClip.NoClip)
                    {
                        origin = (CssMaskOrigin)cfirst;
                    }

                    clip = cfirst;
                }
            }

            context |= img is { IsContextDependent: true };
            layers.Add(img);
            // Default text for the string-typed longhands of a layer that leaves them out.
            positions.Add(pos ?? "0% 0%");
            sizes.Add(size ?? "auto");
            repeats.Add(rep ?? "repeat");
            origins.Add(origin);
            clips.Add(clip);
            composites.Add(comp ?? default);
            modes.Add(mode ?? default);

            if (r.AtEnd)
            {
                break;
            }

            if (!r.TryComma())
            {
                return false;
            }
        }
        while (true);

        // Same precomputation as Background. A context-dependent image leaves the list null, and a
        // single `none` layer gives ImageList.None.
        ImageList t = null;
        if (!context)
        {
            var o = new CssImage[layers.Count];
            var nctx = BackgroundParsers.NeutralContext;
            for (int i = 0; i < o.Length; i++)
            {
                o[i] = layers[i]?.Compute(in nctx);
            }

            t = o.Length == 1 && o[0] == null ? ImageList.None : new ImageList(o);
        }

        // Longhand order is image, position, size, repeat, origin, clip, composite, mode.
        output.Add(new PropertyValue(longhands[0], new ImageListValue(layers.ToArray(), t)));
        output.Add(new PropertyValue(longhands[1], new PrecomputedValue<string>(string.Join(", ", positions))));
        output.Add(new PropertyValue(longhands[2], new PrecomputedValue<string>(string.Join(", ", sizes))));
        output.Add(new PropertyValue(longhands[3], new PrecomputedValue<string>(string.Join(", ", repeats))));
        output.Add(new PropertyValue(longhands[4], new PrecomputedValue<CssList<CssMaskOrigin>>(new CssList<CssMaskOrigin>(origins.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[5], new PrecomputedValue<CssList<CssMaskClip>>(new CssList<CssMaskClip>(clips.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[6], new PrecomputedValue<CssList<CssMaskComposite>>(new CssList<CssMaskComposite>(composites.ToArray(), ", "))));
        output.Add(new PropertyValue(longhands[7], new PrecomputedValue<CssList<CssMaskMode>>(new CssList<CssMaskMode>(modes.ToArray(), ", "))));
        return true;
    }

    internal static int RadiusList(ref ValueReader r, CalcNode[] into)
    {
        int n = 0;
        // Reads at most four length-percentage nodes and stops at the first component that is not
        // one, rewinding so the caller sees it. The return value is the count written into `into`,
        // from 0 to 4.
        while (n < 4 && !r.AtEnd)
        {
            int mark = r.Position;
            var node = ValueParsers.LengthPercentageNode(r.Next(), true, true);
            if (node == null)
            {
                r.Position = mark;
                break;
            }

            into[n++] = node;
        }

        return n;
    }

    /// <summary>
    /// Maps a lowercased box keyword to a mask clip value. Any other string, including null from a
    /// non-ident component, gives null.
    /// </summary>
    internal static CssMaskClip? Clip(string k) => k switch
    {
        "border-box" => CssMaskClip.BorderBox,
        "padding-box" => CssMaskClip.PaddingBox,
        "content-box" => CssMaskClip.ContentBox,
        "margin-box" => CssMaskClip.MarginBox,
        "fill-box" => CssMaskClip.FillBox,
        "stroke-box" => CssMaskClip.StrokeBox,
        "view-box" => CssMaskClip.ViewBox,
        "no-clip" => CssMaskClip.NoClip,
        _ => null,
    };

    /// <summary>
    /// Maps a lowercased compositing keyword. Any other string gives null.
    /// </summary>
    internal static CssMaskComposite? Composite(string k) => k switch
    {
        "add" => CssMaskComposite.Add,
        "subtract" => CssMaskComposite.Subtract,
        "intersect" => CssMaskComposite.Intersect,
        "exclude" => CssMaskComposite.Exclude,
        _ => null,
    };

    /// <summary>
    /// Maps a lowercased mask-mode keyword. Any other string gives null.
    /// </summary>
    internal static CssMaskMode? Mode(string k) => k switch
    {
        "match-source" => CssMaskMode.MatchSource,
        "alpha" => CssMaskMode.Alpha,
        "luminance" => CssMaskMode.Luminance,
        _ => null,
    };
}
