/*
 * Routes additive and interpolating animation steps to a routine chosen by the CSS property id and
 * the kind of value that property holds. The object overload of TryInterpolate wraps both inputs
 * as AnimatedValue, calls the AnimatedValue overload and unwraps the blend. TryAdd picks one of
 * several NoInlining helpers by the id's group of sixteen. Each helper switches on the id, reads
 * both operands through the accessor for that property's value kind, calls the matching
 * CssInterpolation routine and rewraps its out value. A refused step returns false, with b as the
 * result in the add helpers and a in the interpolate helpers.
 */
using System.Runtime.CompilerServices;

using JalleDor.Css.Values;
using JalleDor.Foundation;

namespace JalleDor.Css.Animation;

internal static partial class AnimationDispatch
{
    /// <summary>
    /// Object-typed entry point. It wraps both values as AnimatedValue, blends them at progress p
    /// and unwraps the blend back to an object.
    /// </summary>
    public static bool TryInterpolate(CssPropertyId id, object? a, object? b, double p, out object? result)
    {
        // p is passed through as given, and nothing in this method clamps or checks it.
        if (TryInterpolate(id, AnimatedValue.FromObject(a), AnimatedValue.FromObject(b), p, out AnimatedValue value))
        {
            // value.Value is the blend as an object, so the caller never sees the AnimatedValue
            // wrapper.
            result = value.Value;
            return true;
        }

        // On failure the result is the caller's own a, not a value rebuilt from the wrapper, so
        // the property keeps exactly its current value.
        result = a;
        return false;
    }

    /// <summary>
    /// Only the chain of group tests is inlined into callers. Each group's switch stays in its own
    /// helper marked NoInlining, so the inlined body stays small however many properties are added.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryAdd(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // The id's bits above the low four pick a group of sixteen ids, and each group has its own
        // helper. For example, id 37 (0x25) gives 37 >> 4 = 2 and goes to TryAdd_2. A property's
        // case must sit in the helper for its own group. A case placed in another helper is never
        // reached, and the property falls through to the not-addable result.
        if (((ushort)id >> 4) == 0)
        {
            // The tests run in order and each branch returns, so exactly one helper runs per call.
            // Ids 0..15 land here, and a group-14 id is reached only after thirteen failed
            // comparisons.
            return TryAdd_0(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 1)
        {
            // Ids 16..31 land here.
            return TryAdd_1(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 2)
        {
            // Ids 32..47 land here.
            return TryAdd_2(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 3)
        {
            // Ids 48..63 land here.
            return TryAdd_3(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 4)
        {
            // Ids 64..79 land here.
            return TryAdd_4(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 5)
        {
            // Ids 80..95 land here.
            return TryAdd_5(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 6)
        {
            // Ids 96..111 land here.
            return TryAdd_6(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 7)
        {
            // Ids 112..127 land here.
            return TryAdd_7(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 8)
        {
            // Ids 128..143 land here.
            return TryAdd_8(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 10)
        {
            // Ids 160..175 land here. There is no test for group 9, so ids 144..159 drop through
            // to the result below.
            return TryAdd_10(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 11)
        {
            return TryAdd_11(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 12)
        {
            return TryAdd_12(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 13)
        {
            return TryAdd_13(id, in a, in b, accumulate, out result);
        }

        if (((ushort)id >> 4) == 14)
        {
            // Ids 224..239 land here, and any id from 240 up matches no test.
            return TryAdd_14(id, in a, in b, accumulate, out result);
        }

        // An id whose group has no branch above is treated as not addable. Result is b unchanged
        // and false is returned, the same outcome as a refused add inside a helper.
        result = b;
        return false;
    }

    /// <summary>
    /// NoInlining keeps this switch out of TryAdd, so its size does not grow every inlined call
    /// site.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_0(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // Each case names its out variable differently (c, d, e, ...) because all sections of a
        // switch share one scope. Reusing a name from another case here would not compile.
        switch (id)
        {
            // accumulate is handed straight to each routine, and these helpers never inspect it.
            // Every routine has the same (a, b, accumulate, flag, out) shape, so a new case is a
            // copy of a neighbour with the accessor, routine, out type and variable name changed.
            case CssPropertyId.Width:
                // The fourth argument is true for properties CSS keeps non-negative (sizes,
                // paddings, gaps, border and outline widths, radii, flex factors). It is false for
                // those that may go below zero, such as margins, offsets, z-index and spacing.
                // Keep that split when adding a case.
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue c))
                {
                    // The sum is rewrapped with the AnimatedValue constructor for its own type,
                    // SizeValue, the same kind this case reads with AsSize.
                    result = new AnimatedValue(c);
                    return true;
                }
                // break rather than return, so a refused add reaches the shared fallback after the
                // switch.
                break;
            case CssPropertyId.Height:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue d))
                {
                    result = new AnimatedValue(d);
                    return true;
                }
                break;
            case CssPropertyId.MinWidth:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue e))
                {
                    result = new AnimatedValue(e);
                    return true;
                }
                break;
            case CssPropertyId.MinHeight:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue f))
                {
                    result = new AnimatedValue(f);
                    return true;
                }
                break;
            case CssPropertyId.MaxWidth:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue g))
                {
                    result = new AnimatedValue(g);
                    return true;
                }
                break;
            case CssPropertyId.MaxHeight:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue h))
                {
                    result = new AnimatedValue(h);
                    return true;
                }
                break;
            // Margins are read with AsSize and added by SizeAdd, while the paddings below read
            // AsLengthPercentage. The two groups are therefore stored as different value kinds.
            case CssPropertyId.MarginTop:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue i))
                {
                    result = new AnimatedValue(i);
                    return true;
                }
                break;
            case CssPropertyId.MarginRight:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue j))
                {
                    result = new AnimatedValue(j);
                    return true;
                }
                break;
            case CssPropertyId.MarginBottom:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue k))
                {
                    result = new AnimatedValue(k);
                    return true;
                }
                break;
            case CssPropertyId.MarginLeft:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue l))
                {
                    result = new AnimatedValue(l);
                    return true;
                }
                break;
            // All four paddings use LengthPercentageAdd. PaddingBottom and PaddingLeft are handled
            // in TryAdd_1.
            case CssPropertyId.PaddingTop:
                if (CssInterpolation.LengthPercentageAdd(a.AsLengthPercentage(), b.AsLengthPercentage(), accumulate, true, out LengthPercentage m))
                {
                    result = new AnimatedValue(m);
                    return true;
                }
                break;
            case CssPropertyId.PaddingRight:
                if (CssInterpolation.LengthPercentageAdd(a.AsLengthPercentage(), b.AsLengthPercentage(), accumulate, true, out LengthPercentage n))
                {
                    result = new AnimatedValue(n);
                    return true;
                }
                break;
        }

        // An id not listed in this switch, or an add its routine refused, gives b unchanged and
        // false. Callers therefore always get a usable value even when false is returned.
        result = b;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_1(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // From TryAdd this runs only for ids 16..31. Its two cases continue the padding cases of
        // TryAdd_0 with the same routine and flag.
        switch (id)
        {
            case CssPropertyId.PaddingBottom:
                if (CssInterpolation.LengthPercentageAdd(a.AsLengthPercentage(), b.AsLengthPercentage(), accumulate, true, out LengthPercentage o))
                {
                    result = new AnimatedValue(o);
                    return true;
                }
                break;
            case CssPropertyId.PaddingLeft:
                if (CssInterpolation.LengthPercentageAdd(a.AsLengthPercentage(), b.AsLengthPercentage(), accumulate, true, out LengthPercentage p))
                {
                    result = new AnimatedValue(p);
                    return true;
                }
                break;
        }

        result = b;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_2(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // From TryAdd this runs only for ids 32..47.
        switch (id)
        {
            case CssPropertyId.Top:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue q))
                {
                    result = new AnimatedValue(q);
                    return true;
                }
                break;
            case CssPropertyId.Right:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue r))
                {
                    result = new AnimatedValue(r);
                    return true;
                }
                break;
            case CssPropertyId.Bottom:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue s))
                {
                    result = new AnimatedValue(s);
                    return true;
                }
                break;
            case CssPropertyId.Left:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out SizeValue t))
                {
                    result = new AnimatedValue(t);
                    return true;
                }
                break;
            // ZIndex has its own IntegerOrAuto kind and routine. Order, in the next helper, reads
            // a plain int instead.
            case CssPropertyId.ZIndex:
                if (CssInterpolation.IntegerOrAutoAdd(a.AsIntegerOrAuto(), b.AsIntegerOrAuto(), accumulate, false, out IntegerOrAuto u))
                {
                    result = new AnimatedValue(u);
                    return true;
                }
                break;
        }

        result = b;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_3(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // From TryAdd this runs only for ids 48..63.
        switch (id)
        {
            // Flex factors are floats read with AsFloat and added by FloatAdd, while FlexBasis
            // below is a SizeValue.
            case CssPropertyId.FlexGrow:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float v))
                {
                    result = new AnimatedValue(v);
                    return true;
                }
                break;
            case CssPropertyId.FlexShrink:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float w))
                {
                    result = new AnimatedValue(w);
                    return true;
                }
                break;
            case CssPropertyId.FlexBasis:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue x))
                {
                    result = new AnimatedValue(x);
                    return true;
                }
                break;
            case CssPropertyId.RowGap:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue y))
                {
                    result = new AnimatedValue(y);
                    return true;
                }
                break;
            case CssPropertyId.ColumnGap:
                if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out SizeValue z))
                {
                    result = new AnimatedValue(z);
                    return true;
                }
                break;
            // Order is the only case here that is read with AsInt and stored back as an int.
            case CssPropertyId.Order:
                if (CssInterpolation.IntegerAdd(a.AsInt(), b.AsInt(), accumulate, false, out int ac))
                {
                    result = new AnimatedValue(ac);
                    return true;
                }
                break;
        }

        result = b;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_4(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // From TryAdd this runs only for ids 64..79.
        switch (id)
        {
            // Border widths are plain floats through FloatAdd, unlike paddings and margins, which
            // carry their own length types.
            case CssPropertyId.BorderTopWidth:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float aa))
                {
                    result = new AnimatedValue(aa);
                    return true;
                }
                break;
            case CssPropertyId.BorderRightWidth:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float ab))
                {
                    result = new AnimatedValue(ab);
                    return true;
                }
                break;
            case CssPropertyId.BorderBottomWidth:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float ad))
                {
                    result = new AnimatedValue(ad);
                    return true;
                }
                break;
            case CssPropertyId.BorderLeftWidth:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float af))
                {
                    result = new AnimatedValue(af);
                    return true;
                }
                break;
            // Border colors read AsColor and go through ColorAdd with false. The bottom and left
            // border colors are handled in TryAdd_5.
            case CssPropertyId.BorderTopColor:
                if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out CssColor ag))
                {
                    result = new AnimatedValue(ag);
                    return true;
                }
                break;
            case CssPropertyId.BorderRightColor:
                if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out CssColor ah))
                {
                    result = new AnimatedValue(ah);
                    return true;
                }
                break;
        }

        result = b;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_5(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // From TryAdd this runs only for ids 80..95.
        switch (id)
        {
            case CssPropertyId.BorderBottomColor:
                if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out CssColor ai))
                {
                    result = new AnimatedValue(ai);
                    return true;
                }
                break;
            case CssPropertyId.BorderLeftColor:
                if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out CssColor aj))
                {
                    result = new AnimatedValue(aj);
                    return true;
                }
                break;
            // The four corner radii have their own CornerRadius kind, read with AsCornerRadius and
            // added by RadiusAdd.
            case CssPropertyId.BorderTopLeftRadius:
                if (CssInterpolation.RadiusAdd(a.AsCornerRadius(), b.AsCornerRadius(), accumulate, true, out CornerRadius ak))
                {
                    result = new AnimatedValue(ak);
                    return true;
                }
                break;
            case CssPropertyId.BorderTopRightRadius:
                if (CssInterpolation.RadiusAdd(a.AsCornerRadius(), b.AsCornerRadius(), accumulate, true, out CornerRadius al))
                {
                    result = new AnimatedValue(al);
                    return true;
                }
                break;
            case CssPropertyId.BorderBottomRightRadius:
                if (CssInterpolation.RadiusAdd(a.AsCornerRadius(), b.AsCornerRadius(), accumulate, true, out CornerRadius am))
                {
                    result = new AnimatedValue(am);
                    return true;
                }
                break;
            case CssPropertyId.BorderBottomLeftRadius:
                if (CssInterpolation.RadiusAdd(a.AsCornerRadius(), b.AsCornerRadius(), accumulate, true, out CornerRadius an))
                {
                    result = new AnimatedValue(an);
                    return true;
                }
                break;
        }

        result = b;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryAdd_6(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        // From TryAdd this runs only for ids 96..111.
        switch (id)
        {
            case CssPropertyId.BackgroundColor:
                if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out CssColor ao))
                {
                    result = new AnimatedValue(ao);
                    return true;
                }
                break;
            case CssPropertyId.BackgroundPositionX:
                // List and shadow values are read with AsClass and written back with FromClass.
                // Enums use AsEnum/FromEnum and fallback structs use
                // AsStructFallback/FromStructFallback. Each case reads and writes through the same
                // pair; keep them matched when adding a case.
                if (CssInterpolation.LengthPercentageListAdd(a.AsClass<CssList<LengthPercentage>>(), b.AsClass<CssList<LengthPercentage>>(), accumulate, false, out CssList<LengthPercentage>? ap))
                {
                    result = AnimatedValue.FromClass(ap);
                    return true;
                }
                break;
            case CssPropertyId.BackgroundPositionY:
                if (CssInterpolation.LengthPercentageListAdd(a.AsClass<CssList<LengthPercentage>>(), b.AsClass<CssList<LengthPercentage>>(), accumulate, false, out CssList<LengthPercentage>? aq))
                {
                    result = AnimatedValue.FromClass(aq);
                    return true;
                }
                break;
            // Opacity is read with AsFloat like the widths, but it goes through AlphaAdd rather
            // than FloatAdd.
            case CssPropertyId.Opacity:
                if (CssInterpolation.AlphaAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out float ar))
                {
                    result = new AnimatedValue(ar);
                    return true;
                }
                break;
            // The out list is declared nullable and is handed to FromClass as it is, as the
            // position-list cases above also do.
            case CssPropertyId.BoxShadow:
                if (CssInterpolation.ShadowsAdd(a.AsClass<ShadowList>(), b.AsClass<ShadowList>(), accumulate, false, out ShadowList? @as))
                {
                    result = AnimatedValue.FromClass(@as);
                    return true;
                }
                break;
            // OutlineWidth follows the border widths: a float, FloatAdd and true.
            case CssPropertyId.OutlineWidth:
                if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out float at))
                {
                    result = new AnimatedValue(at);
                    return true;
                }
                break;
            case CssPropertyId.OutlineColor:
                if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out CssColor au))
                {
                    result = new AnimatedValue(au);
                    return true;
                }
                break;
        }

        result = b;
        return false;
    }

    /// <summary>
    /// Blends between two keyframe values at progress p. Scroll margins go through Float with false
    /// and scroll paddings through Size with true. This follows the same
    /// negative-versus-non-negative split as the add helpers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_10(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        // Variable names restart at c because each helper has its own scope, so names need to
        // differ only within one switch. p is handed to each routine unchanged.
        switch (id)
        {
            case CssPropertyId.ScrollMarginTop:
                // Scroll margins are read with AsFloat and stored back as float.
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, false, out float c))
                {
                    result = new AnimatedValue(c);
                    return true;
                }
                break;
            case CssPropertyId.ScrollMarginRight:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, false, out float d))
                {
                    result = new AnimatedValue(d);
                    return true;
                }
                break;
            case CssPropertyId.ScrollMarginBottom:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, false, out float e))
                {
                    result = new AnimatedValue(e);
                    return true;
                }
                break;
            case CssPropertyId.ScrollMarginLeft:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, false, out float f))
                {
                    result = new AnimatedValue(f);
                    return true;
                }
                break;
            // Scroll paddings are read with AsSize and rewrapped as SizeValue, so margins and
            // paddings are held as different value kinds.
            case CssPropertyId.ScrollPaddingTop:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, true, out SizeValue g))
                {
                    result = new AnimatedValue(g);
                    return true;
                }
                break;
            case CssPropertyId.ScrollPaddingRight:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, true, out SizeValue h))
                {
                    result = new AnimatedValue(h);
                    return true;
                }
                break;
            case CssPropertyId.ScrollPaddingBottom:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, true, out SizeValue i))
                {
                    result = new AnimatedValue(i);
                    return true;
                }
                break;
            case CssPropertyId.ScrollPaddingLeft:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, true, out SizeValue j))
                {
                    result = new AnimatedValue(j);
                    return true;
                }
                break;
        }

        // A refused blend or an unlisted id gives back a, the start value, whatever p is. Even at
        // p = 1 the property holds its current value rather than jumping to b. The add helpers
        // differ here: they fall back to b.
        result = a;
        return false;
    }

    /// <summary>
    /// Font properties. FontSize and FontStretch pass true, since neither may be negative.
    /// FontWeight and LineHeight go through their own routines instead of the plain Float blend.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_11(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.FontSize:
                // FontSize and FontStretch share the plain Float blend and differ only in which id
                // selects them.
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, true, out float l))
                {
                    result = new AnimatedValue(l);
                    return true;
                }
                break;
            case CssPropertyId.FontWeight:
                // FontWeight still reads and writes a float, and it passes false, unlike FontSize
                // and FontStretch around it.
                if (CssInterpolation.FontWeight(a.AsFloat(), b.AsFloat(), p, false, out float m))
                {
                    result = new AnimatedValue(m);
                    return true;
                }
                break;
            case CssPropertyId.FontStretch:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, true, out float n))
                {
                    result = new AnimatedValue(n);
                    return true;
                }
                break;
            case CssPropertyId.LineHeight:
                // LineHeight is the only case in this helper with its own value kind, read with
                // AsLineHeight.
                if (CssInterpolation.LineHeight(a.AsLineHeight(), b.AsLineHeight(), p, false, out LineHeight o))
                {
                    result = new AnimatedValue(o);
                    return true;
                }
                break;
            case CssPropertyId.FontVariationSettings:
                // Font variation settings are a list class read with AsClass. The nullable out
                // list goes to FromClass as it is.
                if (CssInterpolation.FontVariations(a.AsClass<CssList<CssFontVariation>>(), b.AsClass<CssList<CssFontVariation>>(), p, false, out CssList<CssFontVariation>? aq))
                {
                    result = AnimatedValue.FromClass(aq);
                    return true;
                }
                break;
        }

        // Same fallback as the other interpolation helpers: a and false.
        result = a;
        return false;
    }

    /// <summary>
    /// Text and color properties. LetterSpacing and WordSpacing pass false because CSS lets both go
    /// negative. Visibility is an enum and is read and written through AsEnum/FromEnum.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_12(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.Color:
                // The Color property uses the same Color routine on AsColor that
                // WebkitTextFillColor uses in TryInterpolate_13.
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, false, out CssColor r))
                {
                    result = new AnimatedValue(r);
                    return true;
                }
                break;
            case CssPropertyId.Visibility:
                // Visibility still passes p to its own routine, so whatever value it yields
                // between the two states comes from CssInterpolation.Visibility.
                if (CssInterpolation.Visibility(a.AsEnum<CssVisibility>(), b.AsEnum<CssVisibility>(), p, false, out CssVisibility s))
                {
                    result = AnimatedValue.FromEnum(s);
                    return true;
                }
                break;
            case CssPropertyId.LetterSpacing:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, false, out float t))
                {
                    result = new AnimatedValue(t);
                    return true;
                }
                break;
            case CssPropertyId.WordSpacing:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, false, out float u))
                {
                    result = new AnimatedValue(u);
                    return true;
                }
                break;
            case CssPropertyId.TextIndent:
                // TextIndent and TabSize each have their own kind, accessor and routine, and both
                // pass false.
                if (CssInterpolation.TextIndent(a.AsTextIndent(), b.AsTextIndent(), p, false, out CssTextIndent v))
                {
                    result = new AnimatedValue(v);
                    return true;
                }
                break;
            case CssPropertyId.TabSize:
                if (CssInterpolation.TabSize(a.AsTabSize(), b.AsTabSize(), p, false, out CssTabSize w))
                {
                    result = new AnimatedValue(w);
                    return true;
                }
                break;
        }

        result = a;
        return false;
    }

    /// <summary>
    /// Shadows, offsets and compound color values. TextShadow goes through Shadows, while BoxShadow
    /// is only reachable through the ShadowsAdd path above.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_13(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.TextShadow:
                // The blended shadow list is declared nullable and is passed to FromClass
                // unchanged.
                if (CssInterpolation.Shadows(a.AsClass<ShadowList>(), b.AsClass<ShadowList>(), p, false, out ShadowList? x))
                {
                    result = AnimatedValue.FromClass(x);
                    return true;
                }
                break;
            case CssPropertyId.TextUnderlineOffset:
                // TextUnderlineOffset reads AsSize like the scroll paddings but passes false,
                // which places it on the may-go-negative side.
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, false, out SizeValue y))
                {
                    result = new AnimatedValue(y);
                    return true;
                }
                break;
            case CssPropertyId.WebkitTextFillColor:
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, false, out CssColor z))
                {
                    result = new AnimatedValue(z);
                    return true;
                }
                break;
            case CssPropertyId.BorderSpacing:
                // BorderSpacing has its own kind, read with AsBorderSpacing, and a dedicated
                // routine.
                if (CssInterpolation.BorderSpacing(a.AsBorderSpacing(), b.AsBorderSpacing(), p, false, out CssBorderSpacing aa))
                {
                    result = new AnimatedValue(aa);
                    return true;
                }
                break;
            case CssPropertyId.CaretColor:
                // CaretColor and AccentColor share the AutoColor routine and read AsAutoColor
                // rather than AsColor.
                if (CssInterpolation.AutoColor(a.AsAutoColor(), b.AsAutoColor(), p, false, out CssAutoColor ab))
                {
                    result = new AnimatedValue(ab);
                    return true;
                }
                break;
            case CssPropertyId.AccentColor:
                if (CssInterpolation.AutoColor(a.AsAutoColor(), b.AsAutoColor(), p, false, out CssAutoColor ac))
                {
                    result = new AnimatedValue(ac);
                    return true;
                }
                break;
            case CssPropertyId.ScrollbarColor:
                // Scrollbar colors are read and rewritten through the struct-fallback accessors,
                // the same pair used for SVG paint below.
                if (CssInterpolation.ScrollbarColor(a.AsStructFallback<CssScrollbarColor>(), b.AsStructFallback<CssScrollbarColor>(), p, false, out CssScrollbarColor ad))
                {
                    // The result is passed to FromStructFallback by in reference, as the SvgPaint
                    // cases below also do.
                    result = AnimatedValue.FromStructFallback(in ad);
                    return true;
                }
                break;
        }

        result = a;
        return false;
    }

    /// <summary>
    /// SVG paint and stroke. StrokeWidth passes true because a stroke width may not be negative,
    /// matching the border and outline widths in the add helpers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_14(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.Fill:
                // Fill and Stroke share one SvgPaint routine and the struct-fallback read/write
                // pair.
                if (CssInterpolation.SvgPaint(a.AsStructFallback<CssSvgPaint>(), b.AsStructFallback<CssSvgPaint>(), p, false, out CssSvgPaint ae))
                {
                    result = AnimatedValue.FromStructFallback(in ae);
                    return true;
                }
                break;
            case CssPropertyId.Stroke:
                if (CssInterpolation.SvgPaint(a.AsStructFallback<CssSvgPaint>(), b.AsStructFallback<CssSvgPaint>(), p, false, out CssSvgPaint af))
                {
                    result = AnimatedValue.FromStructFallback(in af);
                    return true;
                }
                break;
            case CssPropertyId.StrokeWidth:
                // StrokeWidth reads AsLengthPercentage, the same kind the paddings use in the add
                // helpers.
                if (CssInterpolation.LengthPercentage(a.AsLengthPercentage(), b.AsLengthPercentage(), p, true, out LengthPercentage ag))
                {
                    result = new AnimatedValue(ag);
                    return true;
                }
                break;
        }

        // Same fallback as the other interpolation helpers: a unchanged and false.
        result = a;
        return false;
    }
}
