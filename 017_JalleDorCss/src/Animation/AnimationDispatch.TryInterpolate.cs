/*
 * Blends two AnimatedValue endpoints of one CSS property at progress p, by calling the
 * CssInterpolation primitive that fits that property. TryInterpolate shifts the id right by four
 * bits to get a group number and passes the call to the group method for that block of sixteen
 * ids. Each group method switches on the full id, reads both endpoints with the accessor for that
 * property's value kind, and calls one primitive with a per-property nonNegative flag. When a
 * primitive succeeds, its output is wrapped back into an AnimatedValue and the call returns true.
 * A failing primitive, an id its group does not list, or a group with no arm all end with the
 * from-value and false; no state is kept between calls.
 */
using System.Runtime.CompilerServices;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Routes every property the applicator supports for animation to a
/// primitive interpolator. Split across non-inlined methods keyed by the
/// high bits of the property id so that <see cref="TryInterpolate"/> stays
/// tight — per-arm dispatch stays a single jump-table hop.
/// </summary>
internal static partial class AnimationDispatch
{
    /// <summary>
    /// True when <paramref name="id"/> has an interpolator.
    /// </summary>
    public static bool IsInterpolable(CssPropertyId id) => id switch
    {
        CssPropertyId.Width or CssPropertyId.Height or
        CssPropertyId.MinWidth or CssPropertyId.MinHeight or
        CssPropertyId.MaxWidth or CssPropertyId.MaxHeight or
        CssPropertyId.MarginTop or CssPropertyId.MarginRight or
        CssPropertyId.MarginBottom or CssPropertyId.MarginLeft or
        CssPropertyId.PaddingTop or CssPropertyId.PaddingRight or
        CssPropertyId.PaddingBottom or CssPropertyId.PaddingLeft or
        CssPropertyId.AspectRatio or CssPropertyId.VerticalAlign or
        CssPropertyId.Top or CssPropertyId.Right or CssPropertyId.Bottom or
        CssPropertyId.Left or CssPropertyId.ZIndex or
        CssPropertyId.FlexGrow or CssPropertyId.FlexShrink or
        CssPropertyId.FlexBasis or CssPropertyId.RowGap or CssPropertyId.ColumnGap or
        CssPropertyId.Order or
        CssPropertyId.BorderTopWidth or CssPropertyId.BorderRightWidth or
        CssPropertyId.BorderBottomWidth or CssPropertyId.BorderLeftWidth or
        CssPropertyId.BorderTopColor or CssPropertyId.BorderRightColor or
        CssPropertyId.BorderBottomColor or CssPropertyId.BorderLeftColor or
        CssPropertyId.BorderTopLeftRadius or CssPropertyId.BorderTopRightRadius or
        CssPropertyId.BorderBottomRightRadius or CssPropertyId.BorderBottomLeftRadius or
        CssPropertyId.BackgroundColor or CssPropertyId.BackgroundPositionX or
        CssPropertyId.BackgroundPositionY or CssPropertyId.BackgroundSize or
        CssPropertyId.Opacity or CssPropertyId.BoxShadow or
        CssPropertyId.OutlineWidth or CssPropertyId.OutlineColor or
        CssPropertyId.OutlineOffset or CssPropertyId.ObjectPosition or
        CssPropertyId.Filter or CssPropertyId.BackdropFilter or
        CssPropertyId.ClipPath or
        CssPropertyId.TextDecorationColor or CssPropertyId.TextDecorationThickness or
        CssPropertyId.Transform or CssPropertyId.TransformOrigin or
        CssPropertyId.Translate or CssPropertyId.Rotate or CssPropertyId.Scale or
        CssPropertyId.Perspective or CssPropertyId.PerspectiveOrigin or
        CssPropertyId.ScrollMarginTop or CssPropertyId.ScrollMarginRight or
        CssPropertyId.ScrollMarginBottom or CssPropertyId.ScrollMarginLeft or
        CssPropertyId.ScrollPaddingTop or CssPropertyId.ScrollPaddingRight or
        CssPropertyId.ScrollPaddingBottom or CssPropertyId.ScrollPaddingLeft or
        CssPropertyId.FontSize or CssPropertyId.FontWeight or
        CssPropertyId.FontStretch or
        CssPropertyId.LineHeight or CssPropertyId.FontVariationSettings or
        CssPropertyId.Color or
        CssPropertyId.Visibility or
        CssPropertyId.LetterSpacing or CssPropertyId.WordSpacing or
        CssPropertyId.TextIndent or CssPropertyId.TabSize or
        CssPropertyId.TextShadow or CssPropertyId.TextUnderlineOffset or
        CssPropertyId.WebkitTextFillColor or
        CssPropertyId.BorderSpacing or CssPropertyId.CaretColor or
        CssPropertyId.AccentColor or CssPropertyId.ScrollbarColor or
        CssPropertyId.Fill or CssPropertyId.Stroke or CssPropertyId.StrokeWidth
            => true,
        _ => false,
    };

    /// <summary>
    /// Route an ordered pair of endpoint values + eased progress into the
    /// primitive interpolator matching <paramref name="id"/>. Returns false
    /// when the property has no interpolator — the result is then the
    /// from-value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryInterpolate(
        CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p,
        out AnimatedValue result)
    {
        // The group number is the id's ushort value divided by 16, rounded down. For example, an
        // id of 37 gives 37 >> 4 = 2 and goes to TryInterpolate_2, and ids 0 through 15 all go to
        // TryInterpolate_0. If a property's id moves into another block of sixteen, its case must
        // move to that group method's switch too. Otherwise the old group no longer sees it, and
        // it falls through to a from-value result.
        switch ((ushort)id >> 4)
        {
            case 0:
                return TryInterpolate_0(id, in a, in b, p, out result);
            case 1:
                return TryInterpolate_1(id, in a, in b, p, out result);
            case 2:
                return TryInterpolate_2(id, in a, in b, p, out result);
            case 3:
                return TryInterpolate_3(id, in a, in b, p, out result);
            case 4:
                return TryInterpolate_4(id, in a, in b, p, out result);
            case 5:
                return TryInterpolate_5(id, in a, in b, p, out result);
            case 6:
                return TryInterpolate_6(id, in a, in b, p, out result);
            case 7:
                return TryInterpolate_7(id, in a, in b, p, out result);
            case 8:
                return TryInterpolate_8(id, in a, in b, p, out result);
            // Group 9 has no arm, so ids 144 through 159 skip from case 8 straight to the default
            // arm below.
            case 10:
                return TryInterpolate_10(id, in a, in b, p, out result);
            case 11:
                return TryInterpolate_11(id, in a, in b, p, out result);
            case 12:
                return TryInterpolate_12(id, in a, in b, p, out result);
            case 13:
                return TryInterpolate_13(id, in a, in b, p, out result);
            case 14:
                return TryInterpolate_14(id, in a, in b, p, out result);
            // Groups with no arm end here. The caller gets the from-value a and false, the same
            // result a group method gives for an id it does not list.
            default:
                result = a;
                return false;
        }
    }

    /// <summary>
    /// Group 0 (ids 0–15). The accessor on each case must match the kind of value the endpoints
    /// hold. Margins and box sizes read AsSize and go through Size, while PaddingTop and
    /// PaddingRight read AsLengthPercentage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_0(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        // Out variables declared in unbraced case sections share the scope of the whole switch
        // block. That is why each case gives its output its own name (size0, size1, lp0 …);
        // reusing a name in two sections would not compile.
        switch (id)
        {
            // Width, Height and the four min/max sizes pass nonNegative: true. The four margins
            // below pass false, even though they use the same Size primitive and accessor.
            case CssPropertyId.Width:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size0)) { result = new AnimatedValue(size0); return true; }
                break;
            case CssPropertyId.Height:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size1)) { result = new AnimatedValue(size1); return true; }
                break;
            case CssPropertyId.MinWidth:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size2)) { result = new AnimatedValue(size2); return true; }
                break;
            case CssPropertyId.MinHeight:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size3)) { result = new AnimatedValue(size3); return true; }
                break;
            case CssPropertyId.MaxWidth:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size4)) { result = new AnimatedValue(size4); return true; }
                break;
            case CssPropertyId.MaxHeight:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size5)) { result = new AnimatedValue(size5); return true; }
                break;
            case CssPropertyId.MarginTop:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size6)) { result = new AnimatedValue(size6); return true; }
                break;
            case CssPropertyId.MarginRight:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size7)) { result = new AnimatedValue(size7); return true; }
                break;
            case CssPropertyId.MarginBottom:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size8)) { result = new AnimatedValue(size8); return true; }
                break;
            case CssPropertyId.MarginLeft:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size9)) { result = new AnimatedValue(size9); return true; }
                break;
            // The four padding sides are split by id range. Top and right fall in group 0, and
            // bottom and left in group 1, so changing how padding interpolates means editing both
            // methods. Both halves use LengthPercentage with nonNegative: true.
            case CssPropertyId.PaddingTop:
                if (CssInterpolation.LengthPercentage(a.AsLengthPercentage(), b.AsLengthPercentage(), p, nonNegative: true, out var lp0)) { result = new AnimatedValue(lp0); return true; }
                break;
            case CssPropertyId.PaddingRight:
                if (CssInterpolation.LengthPercentage(a.AsLengthPercentage(), b.AsLengthPercentage(), p, nonNegative: true, out var lp1)) { result = new AnimatedValue(lp1); return true; }
                break;
        }
        // Reached when the id is not one of this group's cases, or when the primitive returned
        // false, for example because it could not blend the two endpoints. The from-value is
        // returned unchanged.
        result = a; return false;
    }

    /// <summary>
    /// Group 1 (ids 16–31) finishes the paddings. AspectRatio and VerticalAlign each get a
    /// dedicated primitive and accessor rather than the shared Size path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_1(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.PaddingBottom:
                if (CssInterpolation.LengthPercentage(a.AsLengthPercentage(), b.AsLengthPercentage(), p, nonNegative: true, out var lp0)) { result = new AnimatedValue(lp0); return true; }
                break;
            case CssPropertyId.PaddingLeft:
                if (CssInterpolation.LengthPercentage(a.AsLengthPercentage(), b.AsLengthPercentage(), p, nonNegative: true, out var lp1)) { result = new AnimatedValue(lp1); return true; }
                break;
            // AspectRatio and VerticalAlign both pass nonNegative: false, unlike the padding cases
            // just above.
            case CssPropertyId.AspectRatio:
                if (CssInterpolation.AspectRatio(a.AsAspectRatio(), b.AsAspectRatio(), p, nonNegative: false, out var ar)) { result = new AnimatedValue(ar); return true; }
                break;
            case CssPropertyId.VerticalAlign:
                if (CssInterpolation.VerticalAlign(a.AsVerticalAlign(), b.AsVerticalAlign(), p, nonNegative: false, out var va)) { result = new AnimatedValue(va); return true; }
                break;
        }
        result = a; return false;
    }

    /// <summary>
    /// Group 2 (ids 32–47). The four inset offsets use Size with nonNegative: false, the same flag
    /// as margins, and ZIndex has its own integer-or-auto path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_2(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.Top:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size0)) { result = new AnimatedValue(size0); return true; }
                break;
            case CssPropertyId.Right:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size1)) { result = new AnimatedValue(size1); return true; }
                break;
            case CssPropertyId.Bottom:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size2)) { result = new AnimatedValue(size2); return true; }
                break;
            case CssPropertyId.Left:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: false, out SizeValue size3)) { result = new AnimatedValue(size3); return true; }
                break;
            // ZIndex and Order (group 3) both carry integers but use different primitives and
            // accessors. This one is IntegerOrAuto on AsIntegerOrAuto; Order uses Integer on
            // AsInt. Keep each accessor paired with its primitive when editing either case.
            case CssPropertyId.ZIndex:
                if (CssInterpolation.IntegerOrAuto(a.AsIntegerOrAuto(), b.AsIntegerOrAuto(), p, nonNegative: false, out var ioa)) { result = new AnimatedValue(ioa); return true; }
                break;
        }
        result = a; return false;
    }

    /// <summary>
    /// Group 3 (ids 48–63). The flex factors are floats, flex-basis and the two gaps are sizes, and
    /// order is an integer. Order is the only case here that passes nonNegative: false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_3(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            // FlexGrow and FlexShrink read AsFloat and go through Float, not Size, so their
            // endpoints are plain numbers rather than length values.
            case CssPropertyId.FlexGrow:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var fl0)) { result = new AnimatedValue(fl0); return true; }
                break;
            case CssPropertyId.FlexShrink:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var fl1)) { result = new AnimatedValue(fl1); return true; }
                break;
            case CssPropertyId.FlexBasis:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size2)) { result = new AnimatedValue(size2); return true; }
                break;
            case CssPropertyId.RowGap:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size3)) { result = new AnimatedValue(size3); return true; }
                break;
            case CssPropertyId.ColumnGap:
                if (CssInterpolation.Size(a.AsSize(), b.AsSize(), p, nonNegative: true, out SizeValue size4)) { result = new AnimatedValue(size4); return true; }
                break;
            // Order is the only case in these groups that reads AsInt, so its endpoints must have
            // been stored as ints for the accessor to match.
            case CssPropertyId.Order:
                if (CssInterpolation.Integer(a.AsInt(), b.AsInt(), p, nonNegative: false, out var i)) { result = new AnimatedValue(i); return true; }
                break;
        }
        result = a; return false;
    }

    /// <summary>
    /// Group 4 (ids 64–79). The border widths read AsFloat and use Float with nonNegative: true.
    /// Only the top and right border colours are here; bottom and left fall in group 5 because of
    /// their id range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_4(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.BorderTopWidth:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var fl0)) { result = new AnimatedValue(fl0); return true; }
                break;
            case CssPropertyId.BorderRightWidth:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var fl1)) { result = new AnimatedValue(fl1); return true; }
                break;
            case CssPropertyId.BorderBottomWidth:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var fl2)) { result = new AnimatedValue(fl2); return true; }
                break;
            case CssPropertyId.BorderLeftWidth:
                if (CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var fl3)) { result = new AnimatedValue(fl3); return true; }
                break;
            // Colour cases pass nonNegative: false and wrap the CssColor result with the
            // AnimatedValue constructor. All five groups that hold colours use this same shape.
            case CssPropertyId.BorderTopColor:
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor c0)) { result = new AnimatedValue(c0); return true; }
                break;
            case CssPropertyId.BorderRightColor:
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor c1)) { result = new AnimatedValue(c1); return true; }
                break;
        }
        result = a; return false;
    }

    /// <summary>
    /// Group 5 (ids 80–95) holds the remaining two border colours and the four corner radii.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_5(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.BorderBottomColor:
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor c0)) { result = new AnimatedValue(c0); return true; }
                break;
            case CssPropertyId.BorderLeftColor:
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor c1)) { result = new AnimatedValue(c1); return true; }
                break;
            // Each corner radius reads AsCornerRadius and goes through Radius with nonNegative:
            // true. This is the same flag as the border widths, and the opposite of the colours
            // just above.
            case CssPropertyId.BorderTopLeftRadius:
                if (CssInterpolation.Radius(a.AsCornerRadius(), b.AsCornerRadius(), p, nonNegative: true, out var cr0)) { result = new AnimatedValue(cr0); return true; }
                break;
            case CssPropertyId.BorderTopRightRadius:
                if (CssInterpolation.Radius(a.AsCornerRadius(), b.AsCornerRadius(), p, nonNegative: true, out var cr1)) { result = new AnimatedValue(cr1); return true; }
                break;
            case CssPropertyId.BorderBottomRightRadius:
                if (CssInterpolation.Radius(a.AsCornerRadius(), b.AsCornerRadius(), p, nonNegative: true, out var cr2)) { result = new AnimatedValue(cr2); return true; }
                break;
            case CssPropertyId.BorderBottomLeftRadius:
                if (CssInterpolation.Radius(a.AsCornerRadius(), b.AsCornerRadius(), p, nonNegative: true, out var cr3)) { result = new AnimatedValue(cr3); return true; }
                break;
        }
        result = a; return false;
    }

    /// <summary>
    /// Group 6 (ids 96–111) writes each case as if (!…) break followed by the success path. This
    /// behaves the same as the positive form in the other groups: a failed primitive leaves the
    /// switch and reaches the from-value fallback.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_6(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.BackgroundColor:
                if (!CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor c)) break;
                result = new AnimatedValue(c); return true;
            // List-valued properties read their endpoints with AsClass<T> and wrap the output with
            // AnimatedValue.FromClass, not the constructor used for colours and floats. The braces
            // give each case its own block, so the output can be named l in all three list cases
            // without a clash.
            case CssPropertyId.BackgroundPositionX:
            {
                if (!CssInterpolation.LengthPercentageList(a.AsClass<CssList<LengthPercentage>>(), b.AsClass<CssList<LengthPercentage>>(), p, nonNegative: false, out var l)) break;
                result = AnimatedValue.FromClass(l); return true;
            }
            case CssPropertyId.BackgroundPositionY:
            {
                if (!CssInterpolation.LengthPercentageList(a.AsClass<CssList<LengthPercentage>>(), b.AsClass<CssList<LengthPercentage>>(), p, nonNegative: false, out var l)) break;
                result = AnimatedValue.FromClass(l); return true;
            }
            // BackgroundSize reads a CssList of CssBackgroundSize through BackgroundSizeList and
            // passes nonNegative: true. The two position lists above pass false.
            case CssPropertyId.BackgroundSize:
            {
                if (!CssInterpolation.BackgroundSizeList(a.AsClass<CssList<CssBackgroundSize>>(), b.AsClass<CssList<CssBackgroundSize>>(), p, nonNegative: true, out var l)) break;
                result = AnimatedValue.FromClass(l); return true;
            }
            // Opacity reads AsFloat like OutlineWidth, but goes through the Alpha primitive
            // instead of Float. The two cases are not interchangeable just because they share an
            // accessor.
            case CssPropertyId.Opacity:
                if (!CssInterpolation.Alpha(a.AsFloat(), b.AsFloat(), p, nonNegative: false, out var alpha)) break;
                result = new AnimatedValue(alpha); return true;
            // BoxShadow treats the whole ShadowList as one class value. The Shadows primitive
            // receives both lists as given and returns a new list, which FromClass wraps.
            case CssPropertyId.BoxShadow:
            {
                if (!CssInterpolation.Shadows(a.AsClass<ShadowList>(), b.AsClass<ShadowList>(), p, nonNegative: false, out var s)) break;
                result = AnimatedValue.FromClass(s); return true;
            }
            case CssPropertyId.OutlineWidth:
                if (!CssInterpolation.Float(a.AsFloat(), b.AsFloat(), p, nonNegative: true, out var ow)) break;
                result = new AnimatedValue(ow); return true;
            case CssPropertyId.OutlineColor:
                if (!CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor oc)) break;
                result = new AnimatedValue(oc); return true;
        }
        // Also reached for ids 96–111 that have no case here; for those, IsInterpolable and this
        // switch disagree on nothing the caller can see beyond the false return.
        result = a; return false;
    }

    /// <summary>
    /// Group 7 (ids 112–127) covers outline offset, object position, the two filter lists, clip
    /// path and text decoration. Filter and BackdropFilter share the Filters primitive and the
    /// CssFilterList type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_7(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            // OutlineOffset uses LengthPercentage with nonNegative: false. OutlineWidth in group 6
            // goes through Float with true, so the two outline lengths are read as different value
            // kinds.
            case CssPropertyId.OutlineOffset:
                if (CssInterpolation.LengthPercentage(a.AsLengthPercentage(), b.AsLengthPercentage(), p, nonNegative: false, out var lp)) { result = new AnimatedValue(lp); return true; }
                break;
            // ObjectPosition and PerspectiveOrigin (group 8) both use the Position primitive on
            // AsPosition endpoints and wrap a PositionValue.
            case CssPropertyId.ObjectPosition:
                if (CssInterpolation.Position(a.AsPosition(), b.AsPosition(), p, nonNegative: false, out PositionValue pv0)) { result = new AnimatedValue(pv0); return true; }
                break;
            case CssPropertyId.Filter:
                if (CssInterpolation.Filters(a.AsClass<CssFilterList>(), b.AsClass<CssFilterList>(), p, nonNegative: false, out var fl0)) { result = AnimatedValue.FromClass(fl0); return true; }
                break;
            case CssPropertyId.BackdropFilter:
                if (CssInterpolation.Filters(a.AsClass<CssFilterList>(), b.AsClass<CssFilterList>(), p, nonNegative: false, out var fl1)) { result = AnimatedValue.FromClass(fl1); return true; }
                break;
            // ClipPath is class-valued, like the filter lists. It uses AsClass<CssClipPath> for
            // both endpoints and FromClass for the result.
            case CssPropertyId.ClipPath:
                if (CssInterpolation.ClipPath(a.AsClass<CssClipPath>(), b.AsClass<CssClipPath>(), p, nonNegative: false, out var cp0)) { result = AnimatedValue.FromClass(cp0); return true; }
                break;
            case CssPropertyId.TextDecorationColor:
                if (CssInterpolation.Color(a.AsColor(), b.AsColor(), p, nonNegative: false, out CssColor c0)) { result = new AnimatedValue(c0); return true; }
                break;
            case CssPropertyId.TextDecorationThickness:
                // TextDecorationThickness has its own accessor and primitive, DecorationThickness,
                // and passes nonNegative: false.
                if (CssInterpolation.DecorationThickness(a.AsDecorationThickness(), b.AsDecorationThickness(), p, nonNegative: false, out var dt)) { result = new AnimatedValue(dt); return true; }
                break;
        }
        result = a; return false;
    }

    /// <summary>
    /// Group 8 (ids 128–143) holds the transform family and perspective.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryInterpolate_8(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, double p, out AnimatedValue result)
    {
        switch (id)
        {
            // The Transform list is class-valued (AsClass<CssTransformList> and FromClass). The
            // separate Translate, Rotate and Scale properties below use their own accessors and
            // the AnimatedValue constructor.
            case CssPropertyId.Transform:
                if (CssInterpolation.Transform(a.AsClass<CssTransformList>(), b.AsClass<CssTransformList>(), p, nonNegative: false, out var tx0)) { result = AnimatedValue.FromClass(tx0); return true; }
                break;
            // TransformOrigin has a dedicated CssTransformOrigin type and primitive, separate from
            // the PositionValue path that PerspectiveOrigin uses.
            case CssPropertyId.TransformOrigin:
                if (CssInterpolation.TransformOrigin(a.AsTransformOrigin(), b.AsTransformOrigin(), p, nonNegative: false, out CssTransformOrigin to)) { result = new AnimatedValue(to); return true; }
                break;
            case CssPropertyId.Translate:
                if (CssInterpolation.Translate(a.AsTranslate(), b.AsTranslate(), p, nonNegative: false, out var tl)) { result = new AnimatedValue(tl); return true; }
                break;
            case CssPropertyId.Rotate:
                if (CssInterpolation.Rotate(a.AsRotate(), b.AsRotate(), p, nonNegative: false, out var rot)) { result = new AnimatedValue(rot); return true; }
                break;
            case CssPropertyId.Scale:
                if (CssInterpolation.Scale(a.AsScale(), b.AsScale(), p, nonNegative: false, out var sc)) { result = new AnimatedValue(sc); return true; }
                break;
            // Perspective reads plain floats like the border widths, but goes through its own
            // Perspective primitive rather than Float.
            case CssPropertyId.Perspective:
                if (CssInterpolation.Perspective(a.AsFloat(), b.AsFloat(), p, nonNegative: false, out var pf)) { result = new AnimatedValue(pf); return true; }
                break;
            case CssPropertyId.PerspectiveOrigin:
                if (CssInterpolation.Position(a.AsPosition(), b.AsPosition(), p, nonNegative: false, out PositionValue pv)) { result = new AnimatedValue(pv); return true; }
                break;
        }
        // Same fallback as the other groups: an unlisted id or a failed primitive yields the
        // from-value a and false.
        result = a; return false;
    }
}
