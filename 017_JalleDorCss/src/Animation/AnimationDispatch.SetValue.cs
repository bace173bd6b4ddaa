/*
 * Turns one animation sample into a typed write on a StyleBuilder subgroup. SetValue wraps the
 * boxed sample in an AnimatedValue and hands it to SetAnimatedValue by readonly reference. Each
 * numbered method switches on a range of CssPropertyId values. For each id it reads the value with
 * the matching typed accessor, compares it with the read-only view (Behavior, Font, Text,
 * Interaction or Border), and calls the Mutable accessor only when the two differ. An id that no
 * case lists falls out of the switch without touching the builder, because none of the switches
 * has a default.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Applies a resolved <see cref="AnimatedValue"/> to the matching StyleBuilder
/// subgroup.
///
/// Every setter re-checks equality so a sample that lands back on the resting
/// value reports "no change", keeping the steady state free of relayout.
/// </summary>
internal static partial class AnimationDispatch
{
    /// <summary>
    /// Applies one animated value.
    /// </summary>
    public static void SetValue(StyleBuilder b, CssPropertyId id, object? value)
    {
        // Every typed reader used in the cases below (AsFloat, AsEnum, AsClass, AsSize and the
        // rest) is a member of AnimatedValue, so the boxed object is wrapped once here before any
        // of them can run.
        AnimatedValue normalized = AnimatedValue.FromObject(value);
        // The in modifier passes the normalized struct by readonly reference rather than as a
        // by-value copy.
        SetAnimatedValue(b, id, in normalized);
    }

    /// <summary>
    /// NoInlining stops the JIT from inlining this switch into its caller. This method covers the
    /// scroll-behaviour ids, and every write here goes to the Behavior subgroup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_10(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        // Each case follows the same three steps: read, compare, then write only on a difference.
        // For example, if ScrollMarginTop is already 8 and the sample is 8, MutableBehavior() is
        // never called. If the sample is 8.5, MutableBehavior() is called and 8.5 is stored.
        switch (id)
        {
            // Scroll
            case CssPropertyId.OverscrollBehaviorX:
            {
                // Enum values are compared with !=, which compares their underlying integers, so
                // the comparison needs no Equals call.
                CssOverscrollBehavior x = value.AsEnum<CssOverscrollBehavior>(); if (b.Behavior.OverscrollBehaviorX != x) b.MutableBehavior().OverscrollBehaviorX = x; break;
            }
            case CssPropertyId.OverscrollBehaviorY:
            {
                CssOverscrollBehavior y = value.AsEnum<CssOverscrollBehavior>(); if (b.Behavior.OverscrollBehaviorY != y) b.MutableBehavior().OverscrollBehaviorY = y; break;
            }
            case CssPropertyId.ScrollSnapType:
            {
                // Composite struct values are read with AsStructFallback and compared through the
                // type's own Equals rather than the != operator.
                CssScrollSnapType x = value.AsStructFallback<CssScrollSnapType>(); if (!b.Behavior.ScrollSnapType.Equals(x)) b.MutableBehavior().ScrollSnapType = x; break;
            }
            case CssPropertyId.ScrollSnapAlign:
            {
                CssScrollSnapAlign v = value.AsStructFallback<CssScrollSnapAlign>(); if (!b.Behavior.ScrollSnapAlign.Equals(v)) b.MutableBehavior().ScrollSnapAlign = v; break;
            }
            case CssPropertyId.ScrollSnapStop:
            {
                CssScrollSnapStop x = value.AsEnum<CssScrollSnapStop>(); if (b.Behavior.ScrollSnapStop != x) b.MutableBehavior().ScrollSnapStop = x; break;
            }
            case CssPropertyId.ScrollMarginTop:
            {
                // Float margins are compared exactly with no tolerance. A sample of 10.0001
                // against a stored 10 counts as a change and triggers MutableBehavior().
                float x = value.AsFloat(); if (b.Behavior.ScrollMarginTop != x) b.MutableBehavior().ScrollMarginTop = x; break;
            }
            case CssPropertyId.ScrollMarginRight:
            {
                float x = value.AsFloat(); if (b.Behavior.ScrollMarginRight != x) b.MutableBehavior().ScrollMarginRight = x; break;
            }
            case CssPropertyId.ScrollMarginBottom:
            {
                float x = value.AsFloat(); if (b.Behavior.ScrollMarginBottom != x) b.MutableBehavior().ScrollMarginBottom = x; break;
            }
            case CssPropertyId.ScrollMarginLeft:
            {
                float x = value.AsFloat(); if (b.Behavior.ScrollMarginLeft != x) b.MutableBehavior().ScrollMarginLeft = x; break;
            }
            case CssPropertyId.ScrollPaddingTop:
            {
                // Scroll padding is read as a SizeValue rather than a plain float like scroll
                // margin, so equality goes through SizeValue.Equals.
                SizeValue x = value.AsSize(); if (!b.Behavior.ScrollPaddingTop.Equals(x)) b.MutableBehavior().ScrollPaddingTop = x; break;
            }
            case CssPropertyId.ScrollPaddingRight:
            {
                SizeValue x = value.AsSize(); if (!b.Behavior.ScrollPaddingRight.Equals(x)) b.MutableBehavior().ScrollPaddingRight = x; break;
            }
            case CssPropertyId.ScrollPaddingBottom:
            {
                SizeValue x = value.AsSize(); if (!b.Behavior.ScrollPaddingBottom.Equals(x)) b.MutableBehavior().ScrollPaddingBottom = x; break;
            }
            case CssPropertyId.ScrollPaddingLeft:
            {
                SizeValue x = value.AsSize(); if (!b.Behavior.ScrollPaddingLeft.Equals(x)) b.MutableBehavior().ScrollPaddingLeft = x; break;
            }
            // ScrollMarginInlineStart / ScrollMarginInlineEnd are deliberately
            // never dispatched.
            case CssPropertyId.ScrollMarginInlineStart:
            case CssPropertyId.ScrollMarginInlineEnd:
                // Because the switch has no default, listing these ids behaves the same as leaving
                // them out: b is not read or written.
                break;
        }
    }

    /// <summary>
    /// Covers the two scrollbar ids, which write to Behavior, and most of the font ids, which write
    /// to the Font subgroup. The Font group continues into the next method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_11(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            // Scroller scrollbar
            case CssPropertyId.ScrollbarWidth:
            {
                CssScrollbarWidth x = value.AsEnum<CssScrollbarWidth>(); if (b.Behavior.ScrollbarWidth != x) b.MutableBehavior().ScrollbarWidth = x; break;
            }
            case CssPropertyId.ScrollbarGutter:
            {
                CssScrollbarGutter x = value.AsEnum<CssScrollbarGutter>(); if (b.Behavior.ScrollbarGutter != x) b.MutableBehavior().ScrollbarGutter = x; break;
            }

            // Font
            case CssPropertyId.FontFamily:
            {
                // The static object.Equals returns true when both sides are null and false when
                // only one side is null. Otherwise it calls the stored list's Equals. So a
                // null-to-null sample never calls MutableFont(), and a null-to-list sample always
                // does.
                FontFamilyList x = value.AsClass<FontFamilyList>(); if (!Equals(b.Font.FontFamily, x)) b.MutableFont().FontFamily = x; break;
            }
            case CssPropertyId.FontSize:
            {
                // Font size and weight are compared as exact floats. During a tween almost every
                // frame differs, so a write happens on each frame except when the value sits
                // still.
                float x = value.AsFloat(); if (b.Font.FontSize != x) b.MutableFont().FontSize = x; break;
            }
            case CssPropertyId.FontWeight:
            {
                float x = value.AsFloat(); if (b.Font.FontWeight != x) b.MutableFont().FontWeight = x; break;
            }
            case CssPropertyId.FontStyle:
            {
                CssFontStyle x = value.AsEnum<CssFontStyle>(); if (b.Font.FontStyle != x) b.MutableFont().FontStyle = x; break;
            }
            case CssPropertyId.FontStretch:
            {
                float x = value.AsFloat(); if (b.Font.FontStretch != x) b.MutableFont().FontStretch = x; break;
            }
            case CssPropertyId.LineHeight:
            {
                // LineHeight has its own reader, AsLineHeight, and is compared with
                // LineHeight.Equals rather than as a float.
                LineHeight x = value.AsLineHeight(); if (!b.Font.LineHeight.Equals(x)) b.MutableFont().LineHeight = x; break;
            }
            case CssPropertyId.FontFeatureSettings:
            {
                // Both the feature and variation settings are reference-typed CssList instances,
                // so they use the null-aware static Equals like FontFamily.
                CssList<CssFontFeature> x = value.AsClass<CssList<CssFontFeature>>(); if (!Equals(b.Font.FontFeatureSettings, x)) b.MutableFont().FontFeatureSettings = x; break;
            }
            case CssPropertyId.FontVariationSettings:
            {
                CssList<CssFontVariation> x = value.AsClass<CssList<CssFontVariation>>(); if (!Equals(b.Font.FontVariationSettings, x)) b.MutableFont().FontVariationSettings = x; break;
            }
            case CssPropertyId.FontVariantNumeric:
            {
                CssFontVariantNumeric x = value.AsEnum<CssFontVariantNumeric>(); if (b.Font.FontVariantNumeric != x) b.MutableFont().FontVariantNumeric = x; break;
            }
            case CssPropertyId.FontVariantCaps:
            {
                CssFontVariantCaps x = value.AsEnum<CssFontVariantCaps>(); if (b.Font.FontVariantCaps != x) b.MutableFont().FontVariantCaps = x; break;
            }
            case CssPropertyId.FontKerning:
            {
                CssFontKerning x = value.AsEnum<CssFontKerning>(); if (b.Font.FontKerning != x) b.MutableFont().FontKerning = x; break;
            }
            case CssPropertyId.FontOpticalSizing:
            {
                CssFontOpticalSizing x = value.AsEnum<CssFontOpticalSizing>(); if (b.Font.FontOpticalSizing != x) b.MutableFont().FontOpticalSizing = x; break;
            }
            case CssPropertyId.WebkitFontSmoothing:
            {
                CssFontSmoothing x = value.AsEnum<CssFontSmoothing>(); if (b.Font.WebkitFontSmoothing != x) b.MutableFont().WebkitFontSmoothing = x; break;
            }
        }
    }

    /// <summary>
    /// The first case finishes the Font subgroup begun in the previous method. The remaining cases
    /// all write to the Text subgroup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_12(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            case CssPropertyId.MozOsxFontSmoothing:
            {
                CssOsxFontSmoothing x = value.AsEnum<CssOsxFontSmoothing>(); if (b.Font.MozOsxFontSmoothing != x) b.MutableFont().MozOsxFontSmoothing = x; break;
            }

            // Text
            case CssPropertyId.Color:
            {
                // Colors are read with AsColor and compared with CssColor.Equals. A sample that
                // lands back on the stored color causes no MutableText() call.
                CssColor x = value.AsColor(); if (!b.Text.Color.Equals(x)) b.MutableText().Color = x; break;
            }
            case CssPropertyId.TextAlign:
            {
                CssTextAlign x = value.AsEnum<CssTextAlign>(); if (b.Text.TextAlign != x) b.MutableText().TextAlign = x; break;
            }
            case CssPropertyId.Direction:
            {
                CssDirection x = value.AsEnum<CssDirection>(); if (b.Text.Direction != x) b.MutableText().Direction = x; break;
            }
            case CssPropertyId.WhiteSpace:
            {
                CssWhiteSpace x = value.AsEnum<CssWhiteSpace>(); if (b.Text.WhiteSpace != x) b.MutableText().WhiteSpace = x; break;
            }
            case CssPropertyId.WordBreak:
            {
                CssWordBreak x = value.AsEnum<CssWordBreak>(); if (b.Text.WordBreak != x) b.MutableText().WordBreak = x; break;
            }
            case CssPropertyId.OverflowWrap:
            {
                CssOverflowWrap x = value.AsEnum<CssOverflowWrap>(); if (b.Text.OverflowWrap != x) b.MutableText().OverflowWrap = x; break;
            }
            case CssPropertyId.Visibility:
            {
                CssVisibility x = value.AsEnum<CssVisibility>(); if (b.Text.Visibility != x) b.MutableText().Visibility = x; break;
            }
            case CssPropertyId.ImageRendering:
            {
                CssImageRendering x = value.AsEnum<CssImageRendering>(); if (b.Text.ImageRendering != x) b.MutableText().ImageRendering = x; break;
            }
            case CssPropertyId.LetterSpacing:
            {
                float x = value.AsFloat(); if (b.Text.LetterSpacing != x) b.MutableText().LetterSpacing = x; break;
            }
            case CssPropertyId.WordSpacing:
            {
                float x = value.AsFloat(); if (b.Text.WordSpacing != x) b.MutableText().WordSpacing = x; break;
            }
            case CssPropertyId.TextIndent:
            {
                // Text indent and tab size have dedicated readers, AsTextIndent and AsTabSize,
                // instead of AsStructFallback.
                CssTextIndent x = value.AsTextIndent(); if (!b.Text.TextIndent.Equals(x)) b.MutableText().TextIndent = x; break;
            }
            case CssPropertyId.TabSize:
            {
                CssTabSize x = value.AsTabSize(); if (!b.Text.TabSize.Equals(x)) b.MutableText().TabSize = x; break;
            }
            case CssPropertyId.TextWrapMode:
            {
                CssTextWrapMode x = value.AsEnum<CssTextWrapMode>(); if (b.Text.TextWrapMode != x) b.MutableText().TextWrapMode = x; break;
            }
            // Wrap mode and wrap style are separate enum fields, so each is compared and written
            // on its own.
            case CssPropertyId.TextWrapStyle:
            {
                CssTextWrapStyle x = value.AsEnum<CssTextWrapStyle>(); if (b.Text.TextWrapStyle != x) b.MutableText().TextWrapStyle = x; break;
            }
            case CssPropertyId.TextTransform:
            {
                CssTextTransform x = value.AsEnum<CssTextTransform>(); if (b.Text.TextTransform != x) b.MutableText().TextTransform = x; break;
            }
        }
    }

    /// <summary>
    /// Every case in this method writes to the Text subgroup. That includes the list-style, table
    /// and UI-color ids.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_13(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            // TextDecoration
            case CssPropertyId.TextShadow:
            {
                // ShadowList is a reference type, so the null-aware static Equals decides whether
                // MutableText() is needed.
                ShadowList x = value.AsClass<ShadowList>(); if (!Equals(b.Text.TextShadow, x)) b.MutableText().TextShadow = x; break;
            }
            case CssPropertyId.TextUnderlineOffset:
            {
                SizeValue x = value.AsSize(); if (!b.Text.TextUnderlineOffset.Equals(x)) b.MutableText().TextUnderlineOffset = x; break;
            }
            case CssPropertyId.TextUnderlinePosition:
            {
                CssTextUnderlinePosition x = value.AsEnum<CssTextUnderlinePosition>(); if (b.Text.TextUnderlinePosition != x) b.MutableText().TextUnderlinePosition = x; break;
            }
            case CssPropertyId.Hyphens:
            {
                CssHyphens x = value.AsEnum<CssHyphens>(); if (b.Text.Hyphens != x) b.MutableText().Hyphens = x; break;
            }
            case CssPropertyId.WebkitTextFillColor:
            {
                CssColor x = value.AsColor(); if (!b.Text.WebkitTextFillColor.Equals(x)) b.MutableText().WebkitTextFillColor = x; break;
            }
            case CssPropertyId.Quotes:
            {
                CssQuotes x = value.AsClass<CssQuotes>(); if (!Equals(b.Text.Quotes, x)) b.MutableText().Quotes = x; break;
            }
            case CssPropertyId.ListStyleType:
            {
                // ListStyleType is read with AsStructFallback, but ListStylePosition is read with
                // AsEnum, so the two use different equality paths.
                CssListStyleType x = value.AsStructFallback<CssListStyleType>(); if (!b.Text.ListStyleType.Equals(x)) b.MutableText().ListStyleType = x; break;
            }
            case CssPropertyId.ListStylePosition:
            {
                CssListStylePosition x = value.AsEnum<CssListStylePosition>(); if (b.Text.ListStylePosition != x) b.MutableText().ListStylePosition = x; break;
            }
            case CssPropertyId.ListStyleImage:
            {
                // ListStyleImage uses ImageList, the same type as BorderImageSource in the next
                // method, but it is stored on Text rather than Border.
                ImageList x = value.AsClass<ImageList>(); if (!Equals(b.Text.ListStyleImage, x)) b.MutableText().ListStyleImage = x; break;
            }
            case CssPropertyId.BorderCollapse:
            {
                // BorderCollapse and BorderSpacing are read and written through b.Text and
                // MutableText(), not through the Border subgroup.
                CssBorderCollapse x = value.AsEnum<CssBorderCollapse>(); if (b.Text.BorderCollapse != x) b.MutableText().BorderCollapse = x; break;
            }
            case CssPropertyId.BorderSpacing:
            {
                // AsBorderSpacing produces a CssBorderSpacing, which is compared with its own
                // Equals.
                CssBorderSpacing x = value.AsBorderSpacing(); if (!b.Text.BorderSpacing.Equals(x)) b.MutableText().BorderSpacing = x; break;
            }
            case CssPropertyId.CaptionSide:
            {
                CssCaptionSide x = value.AsEnum<CssCaptionSide>(); if (b.Text.CaptionSide != x) b.MutableText().CaptionSide = x; break;
            }
            case CssPropertyId.EmptyCells:
            {
                CssEmptyCells x = value.AsEnum<CssEmptyCells>(); if (b.Text.EmptyCells != x) b.MutableText().EmptyCells = x; break;
            }
            case CssPropertyId.CaretColor:
            {
                // Caret and accent colors use AsAutoColor and CssAutoColor rather than AsColor and
                // CssColor.
                CssAutoColor x = value.AsAutoColor(); if (!b.Text.CaretColor.Equals(x)) b.MutableText().CaretColor = x; break;
            }
            case CssPropertyId.AccentColor:
            {
                CssAutoColor x = value.AsAutoColor(); if (!b.Text.AccentColor.Equals(x)) b.MutableText().AccentColor = x; break;
            }
            case CssPropertyId.ScrollbarColor:
            {
                // ScrollbarColor is stored on Text even though the scrollbar width and gutter ids
                // in the second method write to Behavior.
                CssScrollbarColor x = value.AsStructFallback<CssScrollbarColor>(); if (!b.Text.ScrollbarColor.Equals(x)) b.MutableText().ScrollbarColor = x; break;
            }
        }
    }

    /// <summary>
    /// Spans three subgroups. Color-scheme, SVG paint and forced-color ids write to Text, the
    /// cursor, pointer and interpolate-size ids write to Interaction, and the border-image ids
    /// write to Border.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_14(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            // Appearance / SVG color
            case CssPropertyId.ColorScheme:
            {
                CssColorScheme x = value.AsEnum<CssColorScheme>(); if (b.Text.ColorScheme != x) b.MutableText().ColorScheme = x; break;
            }
            case CssPropertyId.Fill:
            {
                // Fill and Stroke share the CssSvgPaint type but are separate fields, and each is
                // compared and written on its own.
                CssSvgPaint x = value.AsStructFallback<CssSvgPaint>(); if (!b.Text.Fill.Equals(x)) b.MutableText().Fill = x; break;
            }
            case CssPropertyId.Stroke:
            {
                CssSvgPaint x = value.AsStructFallback<CssSvgPaint>(); if (!b.Text.Stroke.Equals(x)) b.MutableText().Stroke = x; break;
            }
            case CssPropertyId.StrokeWidth:
            {
                // StrokeWidth is read with AsLengthPercentage and compared with
                // LengthPercentage.Equals.
                LengthPercentage x = value.AsLengthPercentage(); if (!b.Text.StrokeWidth.Equals(x)) b.MutableText().StrokeWidth = x; break;
            }
            case CssPropertyId.ForcedColorAdjust:
            {
                CssForcedColorAdjust x = value.AsEnum<CssForcedColorAdjust>(); if (b.Text.ForcedColorAdjust != x) b.MutableText().ForcedColorAdjust = x; break;
            }

            // Interaction
            case CssPropertyId.Cursor:
            {
                // This is the first case that writes through MutableInteraction(), and the check
                // against b.Interaction comes first.
                CssCursor x = value.AsEnum<CssCursor>(); if (b.Interaction.Cursor != x) b.MutableInteraction().Cursor = x; break;
            }
            case CssPropertyId.PointerEvents:
            {
                CssPointerEvents x = value.AsEnum<CssPointerEvents>(); if (b.Interaction.PointerEvents != x) b.MutableInteraction().PointerEvents = x; break;
            }
            case CssPropertyId.InterpolateSize:
            {
                CssInterpolateSize x = value.AsEnum<CssInterpolateSize>(); if (b.Interaction.InterpolateSize != x) b.MutableInteraction().InterpolateSize = x; break;
            }

            // BorderImage
            case CssPropertyId.BorderImageSource:
            {
                // BorderImageSource is a reference-typed ImageList, so the static Equals treats
                // null on both sides as unchanged.
                ImageList x = value.AsClass<ImageList>(); if (!Equals(b.Border.BorderImageSource, x)) b.MutableBorder().BorderImageSource = x; break;
            }
            case CssPropertyId.BorderImageSlice:
            {
                CssBorderImageSlice x = value.AsStructFallback<CssBorderImageSlice>(); if (!b.Border.BorderImageSlice.Equals(x)) b.MutableBorder().BorderImageSlice = x; break;
            }
            case CssPropertyId.BorderImageWidth:
            {
                // BorderImageWidth and BorderImageOutset share CssBorderImageSides but are
                // compared and written separately, so a sample for one leaves the other untouched.
                CssBorderImageSides x = value.AsStructFallback<CssBorderImageSides>(); if (!b.Border.BorderImageWidth.Equals(x)) b.MutableBorder().BorderImageWidth = x; break;
            }
            case CssPropertyId.BorderImageOutset:
            {
                CssBorderImageSides x = value.AsStructFallback<CssBorderImageSides>(); if (!b.Border.BorderImageOutset.Equals(x)) b.MutableBorder().BorderImageOutset = x; break;
            }
            case CssPropertyId.BorderImageRepeat:
            {
                // BorderImageRepeat is the last id these switches handle. Any later id reaching
                // this method matches no case and leaves b unchanged.
                CssBorderImageRepeat x = value.AsStructFallback<CssBorderImageRepeat>(); if (!b.Border.BorderImageRepeat.Equals(x)) b.MutableBorder().BorderImageRepeat = x; break;
            }
        }
    }
}
