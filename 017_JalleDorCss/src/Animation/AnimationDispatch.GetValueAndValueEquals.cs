/*
 * Reads one CSS property out of a ComputedStyle, either wrapping it as an AnimatedValue or
 * comparing it between two styles, chosen by a CssPropertyId. ValueEquals shifts the id's numeric
 * value right by four bits to pick a group method. Each group method then switches on the exact id
 * and reads the matching field from one of the style's sub-objects, such as AnimationGroup,
 * BehaviorGroup, FontGroup, TextGroup, BoxGroup, PositionGroup or FlexGroup. Reads choose
 * FromEnum, FromClass, FromStructFallback or the plain AnimatedValue constructor by the kind of
 * value, and comparisons choose ==, instance Equals or static Equals the same way. In every group
 * method here, an id with no matching case ends in ArgumentOutOfRangeException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Exhaustive property dispatch for the animation pipeline.
///
/// Partitions the <see cref="CssPropertyId"/> values into groups of 16
/// contiguous discriminants. Each group is one <c>switch</c> with constant
/// labels in its own non-inlined method.
///
/// <see cref="GetValue"/> returns the boxed value of one property;
/// <see cref="ValueEquals"/> compares one property of two computed styles.
/// </summary>
internal static partial class AnimationDispatch
{
    // Enum properties go through <c>FromEnum</c>, list and other reference
    // values through <c>FromClass</c>. The remaining composite structs ride
    // <see cref="AnimatedValue.FromStructFallback{T}"/>.

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_9(ComputedStyle s, CssPropertyId id)
    {
        // Group 9 covers the transition and animation longhands and the first BehaviorGroup
        // properties; each case reads exactly one field of the style and wraps it, with no
        // conversion or defaulting in between.
        switch (id)
        {
            // All transition and animation longhands are read from AnimationGroup and take the
            // FromClass path, so they are wrapped as reference-typed values, not through FromEnum
            // or FromStructFallback.
            case CssPropertyId.TransitionTimingFunction:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.TransitionTimingFunction);
            }
            case CssPropertyId.TransitionDelay:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.TransitionDelay);
            }
            case CssPropertyId.TransitionBehavior:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.TransitionBehavior);
            }
            case CssPropertyId.AnimationName:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationName);
            }
            case CssPropertyId.AnimationDuration:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationDuration);
            }
            case CssPropertyId.AnimationTimingFunction:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationTimingFunction);
            }
            case CssPropertyId.AnimationDelay:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationDelay);
            }
            case CssPropertyId.AnimationIterationCount:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationIterationCount);
            }
            case CssPropertyId.AnimationDirection:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationDirection);
            }
            case CssPropertyId.AnimationFillMode:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationFillMode);
            }
            case CssPropertyId.AnimationPlayState:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationPlayState);
            }
            case CssPropertyId.AnimationComposition:
            {
                return AnimatedValue.FromClass(s.AnimationGroup.AnimationComposition);
            }
            // The switch moves to BehaviorGroup here. UserSelect and TouchAction are enum fields
            // and go through FromEnum with the enum type named, while WillChange between them is a
            // reference value and goes through FromClass.
            case CssPropertyId.UserSelect:
            {
                return AnimatedValue.FromEnum<CssUserSelect>(s.BehaviorGroup.UserSelect);
            }
            case CssPropertyId.TouchAction:
            {
                return AnimatedValue.FromEnum<CssTouchAction>(s.BehaviorGroup.TouchAction);
            }
            case CssPropertyId.WillChange:
            {
                return AnimatedValue.FromClass(s.BehaviorGroup.WillChange);
            }
            case CssPropertyId.ScrollBehavior:
            {
                return AnimatedValue.FromEnum<CssScrollBehavior>(s.BehaviorGroup.ScrollBehavior);
            }
            // Reached by any id outside the sixteen cases above, including an id that belongs to a
            // different group; the exception names the id parameter.
            default:
                throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_10(ComputedStyle s, CssPropertyId id)
    {
        // Group 10 reads only BehaviorGroup: overscroll and scroll-snap settings first, then the
        // eight scroll-margin and scroll-padding sides.
        switch (id)
        {
            case CssPropertyId.OverscrollBehaviorX:
            {
                return AnimatedValue.FromEnum<CssOverscrollBehavior>(s.BehaviorGroup.OverscrollBehaviorX);
            }
            case CssPropertyId.OverscrollBehaviorY:
            {
                return AnimatedValue.FromEnum<CssOverscrollBehavior>(s.BehaviorGroup.OverscrollBehaviorY);
            }
            case CssPropertyId.ScrollSnapType:
            {
                // FromStructFallback takes its argument by in-reference, and an explicit in
                // argument must be a variable, not a property read, so the field is first copied
                // into the local v and that local is passed.
                CssScrollSnapType v = s.BehaviorGroup.ScrollSnapType;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.ScrollSnapAlign:
            {
                // Same copy-to-local step as ScrollSnapType; the local can reuse the name v
                // because each case body is its own braced block.
                CssScrollSnapAlign v = s.BehaviorGroup.ScrollSnapAlign;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.ScrollSnapStop:
            {
                return AnimatedValue.FromEnum<CssScrollSnapStop>(s.BehaviorGroup.ScrollSnapStop);
            }
            case CssPropertyId.ScrollMarginTop:
            {
                // The margin and padding sides skip all three factory helpers and use the
                // target-typed AnimatedValue constructor, whose overload is chosen by the field's
                // declared type.
                return new(s.BehaviorGroup.ScrollMarginTop);
            }
            case CssPropertyId.ScrollMarginRight:
            {
                return new(s.BehaviorGroup.ScrollMarginRight);
            }
            case CssPropertyId.ScrollMarginBottom:
            {
                return new(s.BehaviorGroup.ScrollMarginBottom);
            }
            case CssPropertyId.ScrollMarginLeft:
            {
                return new(s.BehaviorGroup.ScrollMarginLeft);
            }
            case CssPropertyId.ScrollPaddingTop:
            {
                return new(s.BehaviorGroup.ScrollPaddingTop);
            }
            case CssPropertyId.ScrollPaddingRight:
            {
                return new(s.BehaviorGroup.ScrollPaddingRight);
            }
            case CssPropertyId.ScrollPaddingBottom:
            {
                return new(s.BehaviorGroup.ScrollPaddingBottom);
            }
            case CssPropertyId.ScrollPaddingLeft:
            {
                return new(s.BehaviorGroup.ScrollPaddingLeft);
            }
            default:
                // Thirteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_11(ComputedStyle s, CssPropertyId id)
    {
        switch (id)
        {
            // Group 11 finishes the scrollbar keywords from BehaviorGroup and then covers
            // FontGroup.
            case CssPropertyId.ScrollbarWidth:
            {
                return AnimatedValue.FromEnum<CssScrollbarWidth>(s.BehaviorGroup.ScrollbarWidth);
            }
            case CssPropertyId.ScrollbarGutter:
            {
                return AnimatedValue.FromEnum<CssScrollbarGutter>(s.BehaviorGroup.ScrollbarGutter);
            }
            case CssPropertyId.FontFamily:
            {
                // FontFamily, FontFeatureSettings and FontVariationSettings are reference values
                // and use FromClass, while FontSize, FontWeight, FontStretch and LineHeight below
                // go straight to the constructor.
                return AnimatedValue.FromClass(s.FontGroup.FontFamily);
            }
            case CssPropertyId.FontSize:
            {
                return new(s.FontGroup.FontSize);
            }
            case CssPropertyId.FontWeight:
            {
                return new(s.FontGroup.FontWeight);
            }
            case CssPropertyId.FontStyle:
            {
                return AnimatedValue.FromEnum<CssFontStyle>(s.FontGroup.FontStyle);
            }
            case CssPropertyId.FontStretch:
            {
                return new(s.FontGroup.FontStretch);
            }
            case CssPropertyId.LineHeight:
            {
                return new(s.FontGroup.LineHeight);
            }
            case CssPropertyId.FontFeatureSettings:
            {
                return AnimatedValue.FromClass(s.FontGroup.FontFeatureSettings);
            }
            case CssPropertyId.FontVariationSettings:
            {
                return AnimatedValue.FromClass(s.FontGroup.FontVariationSettings);
            }
            case CssPropertyId.FontVariantNumeric:
            {
                return AnimatedValue.FromEnum<CssFontVariantNumeric>(s.FontGroup.FontVariantNumeric);
            }
            case CssPropertyId.FontVariantCaps:
            {
                return AnimatedValue.FromEnum<CssFontVariantCaps>(s.FontGroup.FontVariantCaps);
            }
            case CssPropertyId.FontKerning:
            {
                return AnimatedValue.FromEnum<CssFontKerning>(s.FontGroup.FontKerning);
            }
            case CssPropertyId.FontOpticalSizing:
            {
                return AnimatedValue.FromEnum<CssFontOpticalSizing>(s.FontGroup.FontOpticalSizing);
            }
            case CssPropertyId.WebkitFontSmoothing:
            {
                // WebkitFontSmoothing is the last case of this group; its FontGroup neighbour
                // MozOsxFontSmoothing opens group 12, because groups follow the id's numeric value
                // and not the sub-object a property lives in.
                return AnimatedValue.FromEnum<CssFontSmoothing>(s.FontGroup.WebkitFontSmoothing);
            }
            default:
                // Fifteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_12(ComputedStyle s, CssPropertyId id)
    {
        // Group 12 holds the last FontGroup property and the start of TextGroup, mostly keyword
        // enums plus a few numeric or color values.
        switch (id)
        {
            case CssPropertyId.MozOsxFontSmoothing:
            {
                return AnimatedValue.FromEnum<CssOsxFontSmoothing>(s.FontGroup.MozOsxFontSmoothing);
            }
            case CssPropertyId.Color:
            {
                // Color uses the constructor, as do the other colors read in this dispatch:
                // WebkitTextFillColor, CaretColor and AccentColor.
                return new(s.TextGroup.Color);
            }
            case CssPropertyId.TextAlign:
            {
                return AnimatedValue.FromEnum<CssTextAlign>(s.TextGroup.TextAlign);
            }
            case CssPropertyId.Direction:
            {
                return AnimatedValue.FromEnum<CssDirection>(s.TextGroup.Direction);
            }
            case CssPropertyId.WhiteSpace:
            {
                return AnimatedValue.FromEnum<CssWhiteSpace>(s.TextGroup.WhiteSpace);
            }
            case CssPropertyId.WordBreak:
            {
                return AnimatedValue.FromEnum<CssWordBreak>(s.TextGroup.WordBreak);
            }
            case CssPropertyId.OverflowWrap:
            {
                return AnimatedValue.FromEnum<CssOverflowWrap>(s.TextGroup.OverflowWrap);
            }
            case CssPropertyId.Visibility:
            {
                return AnimatedValue.FromEnum<CssVisibility>(s.TextGroup.Visibility);
            }
            case CssPropertyId.ImageRendering:
            {
                return AnimatedValue.FromEnum<CssImageRendering>(s.TextGroup.ImageRendering);
            }
            case CssPropertyId.LetterSpacing:
            {
                // LetterSpacing, WordSpacing, TextIndent and TabSize are built through the
                // constructor, unlike the keyword properties around them, which all use FromEnum.
                return new(s.TextGroup.LetterSpacing);
            }
            case CssPropertyId.WordSpacing:
            {
                return new(s.TextGroup.WordSpacing);
            }
            case CssPropertyId.TextIndent:
            {
                return new(s.TextGroup.TextIndent);
            }
            case CssPropertyId.TabSize:
            {
                return new(s.TextGroup.TabSize);
            }
            case CssPropertyId.TextWrapMode:
            {
                return AnimatedValue.FromEnum<CssTextWrapMode>(s.TextGroup.TextWrapMode);
            }
            case CssPropertyId.TextWrapStyle:
            {
                return AnimatedValue.FromEnum<CssTextWrapStyle>(s.TextGroup.TextWrapStyle);
            }
            case CssPropertyId.TextTransform:
            {
                return AnimatedValue.FromEnum<CssTextTransform>(s.TextGroup.TextTransform);
            }
            default:
                // Sixteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_13(ComputedStyle s, CssPropertyId id)
    {
        // Group 13 reads only TextGroup and uses all four construction paths: text decoration,
        // list-style and table properties, and two colors.
        switch (id)
        {
            case CssPropertyId.TextShadow:
            {
                // TextShadow and Quotes are reference values and go through FromClass.
                return AnimatedValue.FromClass(s.TextGroup.TextShadow);
            }
            case CssPropertyId.TextUnderlineOffset:
            {
                return new(s.TextGroup.TextUnderlineOffset);
            }
            case CssPropertyId.TextUnderlinePosition:
            {
                return AnimatedValue.FromEnum<CssTextUnderlinePosition>(s.TextGroup.TextUnderlinePosition);
            }
            case CssPropertyId.Hyphens:
            {
                return AnimatedValue.FromEnum<CssHyphens>(s.TextGroup.Hyphens);
            }
            case CssPropertyId.WebkitTextFillColor:
            {
                return new(s.TextGroup.WebkitTextFillColor);
            }
            case CssPropertyId.Quotes:
            {
                return AnimatedValue.FromClass(s.TextGroup.Quotes);
            }
            case CssPropertyId.ListStyleType:
            {
                // ListStyleType is a composite struct, so it is copied to a local and passed by
                // in-reference to FromStructFallback, unlike ListStylePosition just below, which
                // is a plain enum.
                CssListStyleType v = s.TextGroup.ListStyleType;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.ListStylePosition:
            {
                return AnimatedValue.FromEnum<CssListStylePosition>(s.TextGroup.ListStylePosition);
            }
            case CssPropertyId.ListStyleImage:
            {
                return AnimatedValue.FromClass(s.TextGroup.ListStyleImage);
            }
            case CssPropertyId.BorderCollapse:
            {
                return AnimatedValue.FromEnum<CssBorderCollapse>(s.TextGroup.BorderCollapse);
            }
            case CssPropertyId.BorderSpacing:
            {
                // BorderSpacing is read from TextGroup, not BorderGroup, and uses the constructor.
                return new(s.TextGroup.BorderSpacing);
            }
            case CssPropertyId.CaptionSide:
            {
                return AnimatedValue.FromEnum<CssCaptionSide>(s.TextGroup.CaptionSide);
            }
            case CssPropertyId.EmptyCells:
            {
                return AnimatedValue.FromEnum<CssEmptyCells>(s.TextGroup.EmptyCells);
            }
            case CssPropertyId.CaretColor:
            {
                return new(s.TextGroup.CaretColor);
            }
            case CssPropertyId.AccentColor:
            {
                return new(s.TextGroup.AccentColor);
            }
            case CssPropertyId.ScrollbarColor:
            {
                // ScrollbarColor takes the struct fallback too, while the single-color fields
                // CaretColor and AccentColor above use the constructor.
                CssScrollbarColor v = s.TextGroup.ScrollbarColor;
                return AnimatedValue.FromStructFallback(in v);
            }
            default:
                // Sixteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_14(ComputedStyle s, CssPropertyId id)
    {
        // Group 14 ends TextGroup, covers InteractionGroup, and then reads the border-image
        // properties from BorderGroup.
        switch (id)
        {
            case CssPropertyId.ColorScheme:
            {
                return AnimatedValue.FromEnum<CssColorScheme>(s.TextGroup.ColorScheme);
            }
            case CssPropertyId.Fill:
            {
                // Fill and Stroke share the CssSvgPaint type; each is copied into its own
                // block-scoped local before the in-reference call.
                CssSvgPaint v = s.TextGroup.Fill;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.Stroke:
            {
                CssSvgPaint v = s.TextGroup.Stroke;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.StrokeWidth:
            {
                return new(s.TextGroup.StrokeWidth);
            }
            case CssPropertyId.ForcedColorAdjust:
            {
                return AnimatedValue.FromEnum<CssForcedColorAdjust>(s.TextGroup.ForcedColorAdjust);
            }
            case CssPropertyId.Cursor:
            {
                // Cursor, PointerEvents and InterpolateSize come from InteractionGroup and are all
                // enum fields.
                return AnimatedValue.FromEnum<CssCursor>(s.InteractionGroup.Cursor);
            }
            case CssPropertyId.PointerEvents:
            {
                return AnimatedValue.FromEnum<CssPointerEvents>(s.InteractionGroup.PointerEvents);
            }
            case CssPropertyId.InterpolateSize:
            {
                return AnimatedValue.FromEnum<CssInterpolateSize>(s.InteractionGroup.InterpolateSize);
            }
            case CssPropertyId.BorderImageSource:
            {
                // BorderImageSource is the only border-image property wrapped with FromClass; the
                // other four are composite structs.
                return AnimatedValue.FromClass(s.BorderGroup.BorderImageSource);
            }
            case CssPropertyId.BorderImageSlice:
            {
                CssBorderImageSlice v = s.BorderGroup.BorderImageSlice;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.BorderImageWidth:
            {
                // BorderImageWidth and BorderImageOutset share CssBorderImageSides, so one
                // FromStructFallback<CssBorderImageSides> instantiation serves both.
                CssBorderImageSides v = s.BorderGroup.BorderImageWidth;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.BorderImageOutset:
            {
                CssBorderImageSides v = s.BorderGroup.BorderImageOutset;
                return AnimatedValue.FromStructFallback(in v);
            }
            case CssPropertyId.BorderImageRepeat:
            {
                CssBorderImageRepeat v = s.BorderGroup.BorderImageRepeat;
                return AnimatedValue.FromStructFallback(in v);
            }
            default:
                // Thirteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    /// <summary>
    /// Goes through GetAnimatedValue and unwraps its Value, so the result is whatever that
    /// AnimatedValue holds, typed as object and possibly null.
    /// </summary>
    public static object? GetValue(ComputedStyle s, CssPropertyId id) =>
        GetAnimatedValue(s, id).Value;

    /// <summary>
    /// The shift drops the low four bits, so ids 0 to 15 go to group 0, 16 to 31 to group 1, and so
    /// on; an id of value 37 gives 37 &gt;&gt; 4 = 2 and reaches ValueEquals_2. A value of 240 or
    /// more gives 15 or higher and throws. AggressiveInlining lets this small switch be inlined at
    /// call sites, while NoInlining keeps each large group switch in its own method.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ValueEquals(ComputedStyle a, ComputedStyle b, CssPropertyId id) =>
        (((ushort)id) >> 4) switch
        {
            0 => ValueEquals_0(a, b, id),
            1 => ValueEquals_1(a, b, id),
            2 => ValueEquals_2(a, b, id),
            3 => ValueEquals_3(a, b, id),
            4 => ValueEquals_4(a, b, id),
            5 => ValueEquals_5(a, b, id),
            6 => ValueEquals_6(a, b, id),
            7 => ValueEquals_7(a, b, id),
            8 => ValueEquals_8(a, b, id),
            9 => ValueEquals_9(a, b, id),
            10 => ValueEquals_10(a, b, id),
            11 => ValueEquals_11(a, b, id),
            12 => ValueEquals_12(a, b, id),
            13 => ValueEquals_13(a, b, id),
            14 => ValueEquals_14(a, b, id),
            _ => throw new ArgumentOutOfRangeException(nameof(id)),
        };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_0(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Group 0 compares BoxGroup display, sizing, margins and the first two padding sides; enum
        // fields use ==, and the length-like fields use instance Equals, so their own type's
        // equality decides the result.
        switch (id)
        {
            case CssPropertyId.Display:
            {
                return a.BoxGroup.Display == b.BoxGroup.Display;
            }
            case CssPropertyId.BoxSizing:
            {
                return a.BoxGroup.BoxSizing == b.BoxGroup.BoxSizing;
            }
            case CssPropertyId.Width:
            {
                // Instance Equals is called on a's field, so the result for Width through
                // PaddingRight depends on that type's Equals implementation.
                return a.BoxGroup.Width.Equals(b.BoxGroup.Width);
            }
            case CssPropertyId.Height:
            {
                return a.BoxGroup.Height.Equals(b.BoxGroup.Height);
            }
            case CssPropertyId.MinWidth:
            {
                return a.BoxGroup.MinWidth.Equals(b.BoxGroup.MinWidth);
            }
            case CssPropertyId.MinHeight:
            {
                return a.BoxGroup.MinHeight.Equals(b.BoxGroup.MinHeight);
            }
            case CssPropertyId.MaxWidth:
            {
                return a.BoxGroup.MaxWidth.Equals(b.BoxGroup.MaxWidth);
            }
            case CssPropertyId.MaxHeight:
            {
                return a.BoxGroup.MaxHeight.Equals(b.BoxGroup.MaxHeight);
            }
            case CssPropertyId.MarginTop:
            {
                return a.BoxGroup.MarginTop.Equals(b.BoxGroup.MarginTop);
            }
            case CssPropertyId.MarginRight:
            {
                return a.BoxGroup.MarginRight.Equals(b.BoxGroup.MarginRight);
            }
            case CssPropertyId.MarginBottom:
            {
                return a.BoxGroup.MarginBottom.Equals(b.BoxGroup.MarginBottom);
            }
            case CssPropertyId.MarginLeft:
            {
                return a.BoxGroup.MarginLeft.Equals(b.BoxGroup.MarginLeft);
            }
            case CssPropertyId.PaddingTop:
            {
                return a.BoxGroup.PaddingTop.Equals(b.BoxGroup.PaddingTop);
            }
            case CssPropertyId.PaddingRight:
            {
                return a.BoxGroup.PaddingRight.Equals(b.BoxGroup.PaddingRight);
            }
            default:
            {
                // Fourteen ids are handled in this group; PaddingBottom and PaddingLeft follow in
                // group 1.
                throw new ArgumentOutOfRangeException(nameof(id));
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_1(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Group 1 mixes three comparison styles: == for OverflowX, OverflowY, FieldSizing,
        // ContainerType, WebkitLineClamp and WebkitBoxOrient; instance Equals for the padding
        // sides, AspectRatio and VerticalAlign; and static Equals for ContainerName, Content and
        // the counter properties.
        switch (id)
        {
            case CssPropertyId.PaddingBottom:
            {
                return a.BoxGroup.PaddingBottom.Equals(b.BoxGroup.PaddingBottom);
            }
            case CssPropertyId.PaddingLeft:
            {
                return a.BoxGroup.PaddingLeft.Equals(b.BoxGroup.PaddingLeft);
            }
            case CssPropertyId.OverflowX:
            {
                return a.BoxGroup.OverflowX == b.BoxGroup.OverflowX;
            }
            case CssPropertyId.OverflowY:
            {
                return a.BoxGroup.OverflowY == b.BoxGroup.OverflowY;
            }
            case CssPropertyId.AspectRatio:
            {
                return a.BoxGroup.AspectRatio.Equals(b.BoxGroup.AspectRatio);
            }
            case CssPropertyId.VerticalAlign:
            {
                return a.BoxGroup.VerticalAlign.Equals(b.BoxGroup.VerticalAlign);
            }
            case CssPropertyId.FieldSizing:
            {
                return a.BoxGroup.FieldSizing == b.BoxGroup.FieldSizing;
            }
            case CssPropertyId.ContainerType:
            {
                return a.BoxGroup.ContainerType == b.BoxGroup.ContainerType;
            }
            case CssPropertyId.ContainerName:
            {
                // In this class the bare Equals(x, y) resolves to object.Equals(object, object),
                // which returns true when both sides are the same reference or both null, false
                // when only one is null, and otherwise calls x.Equals(y); so a null ContainerName
                // on either style compares without throwing.
                return Equals(a.BoxGroup.ContainerName, b.BoxGroup.ContainerName);
            }
            case CssPropertyId.WebkitLineClamp:
            {
                return a.BoxGroup.WebkitLineClamp == b.BoxGroup.WebkitLineClamp;
            }
            case CssPropertyId.WebkitBoxOrient:
            {
                return a.BoxGroup.WebkitBoxOrient == b.BoxGroup.WebkitBoxOrient;
            }
            case CssPropertyId.Content:
            {
                // Content, CounterReset and CounterIncrement use the same null-tolerant static
                // Equals, so two distinct objects count as equal only if their own Equals override
                // says so.
                return Equals(a.BoxGroup.Content, b.BoxGroup.Content);
            }
            case CssPropertyId.CounterReset:
            {
                return Equals(a.BoxGroup.CounterReset, b.BoxGroup.CounterReset);
            }
            case CssPropertyId.CounterIncrement:
            {
                return Equals(a.BoxGroup.CounterIncrement, b.BoxGroup.CounterIncrement);
            }
            default:
            {
                // Fourteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_2(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Group 2 finishes BoxGroup with CounterSet and layout keywords, covers PositionGroup, and
        // starts FlexGroup with FlexDirection and FlexWrap.
        switch (id)
        {
            case CssPropertyId.CounterSet:
            {
                // CounterSet is compared with the static object.Equals, matching the other counter
                // properties in group 1.
                return Equals(a.BoxGroup.CounterSet, b.BoxGroup.CounterSet);
            }
            case CssPropertyId.TableLayout:
            {
                return a.BoxGroup.TableLayout == b.BoxGroup.TableLayout;
            }
            case CssPropertyId.Appearance:
            {
                return a.BoxGroup.Appearance == b.BoxGroup.Appearance;
            }
            case CssPropertyId.Resize:
            {
                return a.BoxGroup.Resize == b.BoxGroup.Resize;
            }
            case CssPropertyId.Contain:
            {
                return a.BoxGroup.Contain == b.BoxGroup.Contain;
            }
            case CssPropertyId.Position:
            {
                return a.PositionGroup.Position == b.PositionGroup.Position;
            }
            case CssPropertyId.Top:
            {
                // The four offsets Top, Right, Bottom and Left use instance Equals, while Position
                // and Isolation around them are compared with ==.
                return a.PositionGroup.Top.Equals(b.PositionGroup.Top);
            }
            case CssPropertyId.Right:
            {
                return a.PositionGroup.Right.Equals(b.PositionGroup.Right);
            }
            case CssPropertyId.Bottom:
            {
                return a.PositionGroup.Bottom.Equals(b.PositionGroup.Bottom);
            }
            case CssPropertyId.Left:
            {
                return a.PositionGroup.Left.Equals(b.PositionGroup.Left);
            }
            case CssPropertyId.ZIndex:
            {
                // ZIndex is compared with instance Equals rather than ==, so its declared type's
                // own equality decides whether two styles match.
                return a.PositionGroup.ZIndex.Equals(b.PositionGroup.ZIndex);
            }
            case CssPropertyId.Isolation:
            {
                return a.PositionGroup.Isolation == b.PositionGroup.Isolation;
            }
            case CssPropertyId.FlexDirection:
            {
                // FlexDirection and FlexWrap are the only FlexGroup properties handled here, both
                // compared with ==.
                return a.FlexGroup.FlexDirection == b.FlexGroup.FlexDirection;
            }
            case CssPropertyId.FlexWrap:
            {
                return a.FlexGroup.FlexWrap == b.FlexGroup.FlexWrap;
            }
            default:
            {
                // Fourteen ids are handled in this group; any other id ends here.
                throw new ArgumentOutOfRangeException(nameof(id));
            }
        }
    }
}
