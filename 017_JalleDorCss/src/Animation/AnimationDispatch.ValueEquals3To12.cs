/*
 * Decides, for one CSS property id, whether two computed styles hold the same value for that
 * property. The work is split over ten switch methods, each covering a fixed run of ids. Every
 * case reads the same member of the same property group from both styles. It then compares the two
 * values with ==, with an instance Equals call, or with the two-argument static Equals, depending
 * on the property. The methods keep no state of their own, and an id that a method does not list
 * ends in ArgumentOutOfRangeException rather than a false result.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

internal static partial class AnimationDispatch
{
    /// <summary>
    /// NoInlining stops the JIT from folding this switch into its caller. Each range method
    /// therefore stays a separate call and keeps its own switch body out of the calling code.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_3(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // The switch only routes by id. Each case returns directly, so no case falls through and
        // only one comparison runs per call.
        switch (id)
        {
            // Scalar flex and alignment values use the == operator. Two styles that both compute
            // FlexGrow as 1 return true, while 1 against 2 returns false.
            case CssPropertyId.FlexGrow: return a.FlexGroup.FlexGrow == b.FlexGroup.FlexGrow;
            case CssPropertyId.FlexShrink: return a.FlexGroup.FlexShrink == b.FlexGroup.FlexShrink;
            // FlexBasis, RowGap and ColumnGap use an instance Equals call on a's value instead of
            // ==. Equality for these types is whatever their Equals defines.
            case CssPropertyId.FlexBasis: return a.FlexGroup.FlexBasis.Equals(b.FlexGroup.FlexBasis);
            case CssPropertyId.JustifyContent: return a.FlexGroup.JustifyContent == b.FlexGroup.JustifyContent;
            case CssPropertyId.AlignItems: return a.FlexGroup.AlignItems == b.FlexGroup.AlignItems;
            case CssPropertyId.AlignSelf: return a.FlexGroup.AlignSelf == b.FlexGroup.AlignSelf;
            case CssPropertyId.AlignContent: return a.FlexGroup.AlignContent == b.FlexGroup.AlignContent;
            case CssPropertyId.RowGap: return a.FlexGroup.RowGap.Equals(b.FlexGroup.RowGap);
            case CssPropertyId.ColumnGap: return a.FlexGroup.ColumnGap.Equals(b.FlexGroup.ColumnGap);
            case CssPropertyId.Order: return a.FlexGroup.Order == b.FlexGroup.Order;
            case CssPropertyId.JustifyItems: return a.FlexGroup.JustifyItems == b.FlexGroup.JustifyItems;
            case CssPropertyId.JustifySelf: return a.FlexGroup.JustifySelf == b.FlexGroup.JustifySelf;
            // Grid template and auto-track values are read from FlexGroup too, not a separate grid
            // group. The two-argument static Equals resolves to object.Equals, so it returns true
            // when both values are null, false when only one is, and otherwise defers to the first
            // value's Equals.
            case CssPropertyId.GridTemplateColumns: return Equals(a.FlexGroup.GridTemplateColumns, b.FlexGroup.GridTemplateColumns);
            case CssPropertyId.GridTemplateRows: return Equals(a.FlexGroup.GridTemplateRows, b.FlexGroup.GridTemplateRows);
            case CssPropertyId.GridTemplateAreas: return Equals(a.FlexGroup.GridTemplateAreas, b.FlexGroup.GridTemplateAreas);
            case CssPropertyId.GridAutoColumns: return Equals(a.FlexGroup.GridAutoColumns, b.FlexGroup.GridAutoColumns);
            // Only the sixteen ids listed above are valid here. Passing any other id, including
            // one handled by a sibling method, throws with the parameter name "id" instead of
            // reporting the values as different.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_4(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // This range continues the FlexGroup grid properties from the previous method before
        // switching to BorderGroup. A group's properties are therefore not confined to one method.
        switch (id)
        {
            // GridAutoRows is a list-like track value, compared null-tolerantly through the static
            // Equals just like GridAutoColumns in the previous method.
            case CssPropertyId.GridAutoRows: return Equals(a.FlexGroup.GridAutoRows, b.FlexGroup.GridAutoRows);
            case CssPropertyId.GridAutoFlow: return a.FlexGroup.GridAutoFlow == b.FlexGroup.GridAutoFlow;
            // Grid line placements are compared with ==, so two values count as equal only when
            // that operator says so for their type.
            case CssPropertyId.GridRowStart: return a.FlexGroup.GridRowStart == b.FlexGroup.GridRowStart;
            case CssPropertyId.GridRowEnd: return a.FlexGroup.GridRowEnd == b.FlexGroup.GridRowEnd;
            case CssPropertyId.GridColumnStart: return a.FlexGroup.GridColumnStart == b.FlexGroup.GridColumnStart;
            case CssPropertyId.GridColumnEnd: return a.FlexGroup.GridColumnEnd == b.FlexGroup.GridColumnEnd;
            // Border widths are compared with ==, while the border colors further down use an
            // instance Equals call. Changing a width's type means checking that its == still
            // expresses value equality.
            case CssPropertyId.BorderTopWidth: return a.BorderGroup.BorderTopWidth == b.BorderGroup.BorderTopWidth;
            case CssPropertyId.BorderRightWidth: return a.BorderGroup.BorderRightWidth == b.BorderGroup.BorderRightWidth;
            case CssPropertyId.BorderBottomWidth: return a.BorderGroup.BorderBottomWidth == b.BorderGroup.BorderBottomWidth;
            case CssPropertyId.BorderLeftWidth: return a.BorderGroup.BorderLeftWidth == b.BorderGroup.BorderLeftWidth;
            case CssPropertyId.BorderTopStyle: return a.BorderGroup.BorderTopStyle == b.BorderGroup.BorderTopStyle;
            case CssPropertyId.BorderRightStyle: return a.BorderGroup.BorderRightStyle == b.BorderGroup.BorderRightStyle;
            case CssPropertyId.BorderBottomStyle: return a.BorderGroup.BorderBottomStyle == b.BorderGroup.BorderBottomStyle;
            case CssPropertyId.BorderLeftStyle: return a.BorderGroup.BorderLeftStyle == b.BorderGroup.BorderLeftStyle;
            // Only the top and right border colors are handled here. The bottom and left colors
            // are in the next method, so a change to color comparison has to touch both.
            case CssPropertyId.BorderTopColor: return a.BorderGroup.BorderTopColor.Equals(b.BorderGroup.BorderTopColor);
            case CssPropertyId.BorderRightColor: return a.BorderGroup.BorderRightColor.Equals(b.BorderGroup.BorderRightColor);
            // Any id outside this method's sixteen cases throws, even one that belongs to
            // BorderGroup.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_5(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // This shortest range covers just six BorderGroup ids: the remaining two colors and the
        // four corner radii.
        switch (id)
        {
            case CssPropertyId.BorderBottomColor: return a.BorderGroup.BorderBottomColor.Equals(b.BorderGroup.BorderBottomColor);
            case CssPropertyId.BorderLeftColor: return a.BorderGroup.BorderLeftColor.Equals(b.BorderGroup.BorderLeftColor);
            // Each corner radius is compared through an instance Equals call on a's value. The
            // four radii are checked independently, so a style that differs only in its top-left
            // radius is unequal for that id alone.
            case CssPropertyId.BorderTopLeftRadius: return a.BorderGroup.BorderTopLeftRadius.Equals(b.BorderGroup.BorderTopLeftRadius);
            case CssPropertyId.BorderTopRightRadius: return a.BorderGroup.BorderTopRightRadius.Equals(b.BorderGroup.BorderTopRightRadius);
            case CssPropertyId.BorderBottomRightRadius: return a.BorderGroup.BorderBottomRightRadius.Equals(b.BorderGroup.BorderBottomRightRadius);
            case CssPropertyId.BorderBottomLeftRadius: return a.BorderGroup.BorderBottomLeftRadius.Equals(b.BorderGroup.BorderBottomLeftRadius);
            // The six ids above are the full valid set for this method; anything else throws.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_6(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // This range crosses from BackgroundGroup into EffectsGroup partway through. The group a
        // case reads depends on the id, not on which method handles it.
        switch (id)
        {
            // The background color alone uses an instance Equals call. The other background values
            // below go through the null-tolerant static form.
            case CssPropertyId.BackgroundColor: return a.BackgroundGroup.BackgroundColor.Equals(b.BackgroundGroup.BackgroundColor);
            // With the static Equals, two styles whose BackgroundImage is null on both sides
            // compare equal. If only one side is null, the result is false without calling Equals
            // on either value.
            case CssPropertyId.BackgroundImage: return Equals(a.BackgroundGroup.BackgroundImage, b.BackgroundGroup.BackgroundImage);
            case CssPropertyId.BackgroundBlendMode: return Equals(a.BackgroundGroup.BackgroundBlendMode, b.BackgroundGroup.BackgroundBlendMode);
            case CssPropertyId.BackgroundPositionX: return Equals(a.BackgroundGroup.BackgroundPositionX, b.BackgroundGroup.BackgroundPositionX);
            case CssPropertyId.BackgroundPositionY: return Equals(a.BackgroundGroup.BackgroundPositionY, b.BackgroundGroup.BackgroundPositionY);
            case CssPropertyId.BackgroundSize: return Equals(a.BackgroundGroup.BackgroundSize, b.BackgroundGroup.BackgroundSize);
            case CssPropertyId.BackgroundRepeat: return Equals(a.BackgroundGroup.BackgroundRepeat, b.BackgroundGroup.BackgroundRepeat);
            case CssPropertyId.BackgroundAttachment: return Equals(a.BackgroundGroup.BackgroundAttachment, b.BackgroundGroup.BackgroundAttachment);
            case CssPropertyId.BackgroundOrigin: return Equals(a.BackgroundGroup.BackgroundOrigin, b.BackgroundGroup.BackgroundOrigin);
            case CssPropertyId.BackgroundClip: return Equals(a.BackgroundGroup.BackgroundClip, b.BackgroundGroup.BackgroundClip);
            // Opacity is the first EffectsGroup value and is compared with ==, unlike the
            // neighbouring BoxShadow, which goes through the static Equals.
            case CssPropertyId.Opacity: return a.EffectsGroup.Opacity == b.EffectsGroup.Opacity;
            case CssPropertyId.BoxShadow: return Equals(a.EffectsGroup.BoxShadow, b.EffectsGroup.BoxShadow);
            case CssPropertyId.TextOverflow: return a.EffectsGroup.TextOverflow == b.EffectsGroup.TextOverflow;
            case CssPropertyId.OutlineWidth: return a.EffectsGroup.OutlineWidth == b.EffectsGroup.OutlineWidth;
            case CssPropertyId.OutlineStyle: return a.EffectsGroup.OutlineStyle == b.EffectsGroup.OutlineStyle;
            // The outline color uses an instance Equals call, while OutlineWidth and OutlineStyle
            // above use ==. The outline set continues with OutlineOffset in the next method.
            case CssPropertyId.OutlineColor: return a.EffectsGroup.OutlineColor.Equals(b.EffectsGroup.OutlineColor);
            // Only the sixteen ids listed in this method are accepted here.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_7(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Every case in this range reads EffectsGroup, so all sixteen comparisons touch the same
        // group on both styles.
        switch (id)
        {
            case CssPropertyId.OutlineOffset: return a.EffectsGroup.OutlineOffset.Equals(b.EffectsGroup.OutlineOffset);
            case CssPropertyId.ObjectFit: return a.EffectsGroup.ObjectFit == b.EffectsGroup.ObjectFit;
            case CssPropertyId.ObjectPosition: return a.EffectsGroup.ObjectPosition.Equals(b.EffectsGroup.ObjectPosition);
            // Filter, BackdropFilter and ClipPath go through the static Equals. A missing value on
            // both sides therefore counts as equal rather than causing an instance call.
            case CssPropertyId.Filter: return Equals(a.EffectsGroup.Filter, b.EffectsGroup.Filter);
            case CssPropertyId.BackdropFilter: return Equals(a.EffectsGroup.BackdropFilter, b.EffectsGroup.BackdropFilter);
            case CssPropertyId.ClipPath: return Equals(a.EffectsGroup.ClipPath, b.EffectsGroup.ClipPath);
            case CssPropertyId.MixBlendMode: return a.EffectsGroup.MixBlendMode == b.EffectsGroup.MixBlendMode;
            // Text decoration line and style are compared with ==, while the decoration color and
            // thickness below use an instance Equals call.
            case CssPropertyId.TextDecorationLine: return a.EffectsGroup.TextDecorationLine == b.EffectsGroup.TextDecorationLine;
            case CssPropertyId.TextDecorationStyle: return a.EffectsGroup.TextDecorationStyle == b.EffectsGroup.TextDecorationStyle;
            case CssPropertyId.TextDecorationColor: return a.EffectsGroup.TextDecorationColor.Equals(b.EffectsGroup.TextDecorationColor);
            case CssPropertyId.TextDecorationThickness: return a.EffectsGroup.TextDecorationThickness.Equals(b.EffectsGroup.TextDecorationThickness);
            // The mask properties mix the static Equals, for MaskImage, MaskMode and MaskClip,
            // with ==, for MaskRepeat and MaskPosition. Each case must keep the form its value
            // type needs.
            case CssPropertyId.MaskImage: return Equals(a.EffectsGroup.MaskImage, b.EffectsGroup.MaskImage);
            case CssPropertyId.MaskMode: return Equals(a.EffectsGroup.MaskMode, b.EffectsGroup.MaskMode);
            case CssPropertyId.MaskRepeat: return a.EffectsGroup.MaskRepeat == b.EffectsGroup.MaskRepeat;
            case CssPropertyId.MaskPosition: return a.EffectsGroup.MaskPosition == b.EffectsGroup.MaskPosition;
            case CssPropertyId.MaskClip: return Equals(a.EffectsGroup.MaskClip, b.EffectsGroup.MaskClip);
            // Ids outside this method's cases throw, including the remaining mask ids handled by
            // the next method.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_8(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // This range finishes the mask properties, then covers TransformGroup, and ends with the
        // first two AnimationGroup ids.
        switch (id)
        {
            case CssPropertyId.MaskOrigin: return Equals(a.EffectsGroup.MaskOrigin, b.EffectsGroup.MaskOrigin);
            // MaskSize and MaskType use ==, while MaskOrigin and MaskComposite go through the
            // static Equals.
            case CssPropertyId.MaskSize: return a.EffectsGroup.MaskSize == b.EffectsGroup.MaskSize;
            case CssPropertyId.MaskComposite: return Equals(a.EffectsGroup.MaskComposite, b.EffectsGroup.MaskComposite);
            case CssPropertyId.MaskType: return a.EffectsGroup.MaskType == b.EffectsGroup.MaskType;
            // Only the Transform list uses the static Equals. Origin, translate, rotate, scale and
            // perspective origin use an instance Equals call on a's value.
            case CssPropertyId.Transform: return Equals(a.TransformGroup.Transform, b.TransformGroup.Transform);
            case CssPropertyId.TransformOrigin: return a.TransformGroup.TransformOrigin.Equals(b.TransformGroup.TransformOrigin);
            case CssPropertyId.TransformBox: return a.TransformGroup.TransformBox == b.TransformGroup.TransformBox;
            case CssPropertyId.Translate: return a.TransformGroup.Translate.Equals(b.TransformGroup.Translate);
            case CssPropertyId.Rotate: return a.TransformGroup.Rotate.Equals(b.TransformGroup.Rotate);
            case CssPropertyId.Scale: return a.TransformGroup.Scale.Equals(b.TransformGroup.Scale);
            // Perspective is compared with ==, unlike PerspectiveOrigin, which uses an instance
            // Equals call.
            case CssPropertyId.Perspective: return a.TransformGroup.Perspective == b.TransformGroup.Perspective;
            case CssPropertyId.PerspectiveOrigin: return a.TransformGroup.PerspectiveOrigin.Equals(b.TransformGroup.PerspectiveOrigin);
            case CssPropertyId.BackfaceVisibility: return a.TransformGroup.BackfaceVisibility == b.TransformGroup.BackfaceVisibility;
            case CssPropertyId.TransformStyle: return a.TransformGroup.TransformStyle == b.TransformGroup.TransformStyle;
            // Transition values are read from AnimationGroup and compared with the null-tolerant
            // static Equals. The remaining transition ids continue in the next method.
            case CssPropertyId.TransitionProperty: return Equals(a.AnimationGroup.TransitionProperty, b.AnimationGroup.TransitionProperty);
            case CssPropertyId.TransitionDuration: return Equals(a.AnimationGroup.TransitionDuration, b.AnimationGroup.TransitionDuration);
            // Any id not among the sixteen above throws here.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_9(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // All AnimationGroup values in this range go through the static Equals. The range then
        // moves to BehaviorGroup for four ids.
        switch (id)
        {
            case CssPropertyId.TransitionTimingFunction: return Equals(a.AnimationGroup.TransitionTimingFunction, b.AnimationGroup.TransitionTimingFunction);
            case CssPropertyId.TransitionDelay: return Equals(a.AnimationGroup.TransitionDelay, b.AnimationGroup.TransitionDelay);
            case CssPropertyId.TransitionBehavior: return Equals(a.AnimationGroup.TransitionBehavior, b.AnimationGroup.TransitionBehavior);
            // AnimationName is compared the same way as the other animation values. Two styles
            // with no name on either side come out equal.
            case CssPropertyId.AnimationName: return Equals(a.AnimationGroup.AnimationName, b.AnimationGroup.AnimationName);
            case CssPropertyId.AnimationDuration: return Equals(a.AnimationGroup.AnimationDuration, b.AnimationGroup.AnimationDuration);
            case CssPropertyId.AnimationTimingFunction: return Equals(a.AnimationGroup.AnimationTimingFunction, b.AnimationGroup.AnimationTimingFunction);
            case CssPropertyId.AnimationDelay: return Equals(a.AnimationGroup.AnimationDelay, b.AnimationGroup.AnimationDelay);
            case CssPropertyId.AnimationIterationCount: return Equals(a.AnimationGroup.AnimationIterationCount, b.AnimationGroup.AnimationIterationCount);
            case CssPropertyId.AnimationDirection: return Equals(a.AnimationGroup.AnimationDirection, b.AnimationGroup.AnimationDirection);
            case CssPropertyId.AnimationFillMode: return Equals(a.AnimationGroup.AnimationFillMode, b.AnimationGroup.AnimationFillMode);
            case CssPropertyId.AnimationPlayState: return Equals(a.AnimationGroup.AnimationPlayState, b.AnimationGroup.AnimationPlayState);
            case CssPropertyId.AnimationComposition: return Equals(a.AnimationGroup.AnimationComposition, b.AnimationGroup.AnimationComposition);
            // UserSelect, TouchAction and ScrollBehavior use ==, while WillChange goes through the
            // static Equals.
            case CssPropertyId.UserSelect: return a.BehaviorGroup.UserSelect == b.BehaviorGroup.UserSelect;
            case CssPropertyId.TouchAction: return a.BehaviorGroup.TouchAction == b.BehaviorGroup.TouchAction;
            case CssPropertyId.WillChange: return Equals(a.BehaviorGroup.WillChange, b.BehaviorGroup.WillChange);
            case CssPropertyId.ScrollBehavior: return a.BehaviorGroup.ScrollBehavior == b.BehaviorGroup.ScrollBehavior;
            // Ids outside the sixteen listed cases are rejected with an exception.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_10(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Every case in this range reads BehaviorGroup, covering overscroll, snap, scroll margin
        // and scroll padding.
        switch (id)
        {
            case CssPropertyId.OverscrollBehaviorX: return a.BehaviorGroup.OverscrollBehaviorX == b.BehaviorGroup.OverscrollBehaviorX;
            case CssPropertyId.OverscrollBehaviorY: return a.BehaviorGroup.OverscrollBehaviorY == b.BehaviorGroup.OverscrollBehaviorY;
            // Snap type and snap align use an instance Equals call, while ScrollSnapStop below
            // uses ==.
            case CssPropertyId.ScrollSnapType: return a.BehaviorGroup.ScrollSnapType.Equals(b.BehaviorGroup.ScrollSnapType);
            case CssPropertyId.ScrollSnapAlign: return a.BehaviorGroup.ScrollSnapAlign.Equals(b.BehaviorGroup.ScrollSnapAlign);
            case CssPropertyId.ScrollSnapStop: return a.BehaviorGroup.ScrollSnapStop == b.BehaviorGroup.ScrollSnapStop;
            // Scroll margins are compared with ==, but the scroll paddings below use an instance
            // Equals call, so the two sides of each box are not compared the same way.
            case CssPropertyId.ScrollMarginTop: return a.BehaviorGroup.ScrollMarginTop == b.BehaviorGroup.ScrollMarginTop;
            case CssPropertyId.ScrollMarginRight: return a.BehaviorGroup.ScrollMarginRight == b.BehaviorGroup.ScrollMarginRight;
            case CssPropertyId.ScrollMarginBottom: return a.BehaviorGroup.ScrollMarginBottom == b.BehaviorGroup.ScrollMarginBottom;
            case CssPropertyId.ScrollMarginLeft: return a.BehaviorGroup.ScrollMarginLeft == b.BehaviorGroup.ScrollMarginLeft;
            case CssPropertyId.ScrollPaddingTop: return a.BehaviorGroup.ScrollPaddingTop.Equals(b.BehaviorGroup.ScrollPaddingTop);
            case CssPropertyId.ScrollPaddingRight: return a.BehaviorGroup.ScrollPaddingRight.Equals(b.BehaviorGroup.ScrollPaddingRight);
            case CssPropertyId.ScrollPaddingBottom: return a.BehaviorGroup.ScrollPaddingBottom.Equals(b.BehaviorGroup.ScrollPaddingBottom);
            case CssPropertyId.ScrollPaddingLeft: return a.BehaviorGroup.ScrollPaddingLeft.Equals(b.BehaviorGroup.ScrollPaddingLeft);
            // Only the thirteen ids above are valid; anything else throws.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_11(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Scrollbar width and gutter close out BehaviorGroup, and the rest of this range reads
        // FontGroup.
        switch (id)
        {
            case CssPropertyId.ScrollbarWidth: return a.BehaviorGroup.ScrollbarWidth == b.BehaviorGroup.ScrollbarWidth;
            case CssPropertyId.ScrollbarGutter: return a.BehaviorGroup.ScrollbarGutter == b.BehaviorGroup.ScrollbarGutter;
            // FontFamily goes through the static Equals, as do the feature and variation settings
            // below. Absent values on both sides therefore compare equal.
            case CssPropertyId.FontFamily: return Equals(a.FontGroup.FontFamily, b.FontGroup.FontFamily);
            // Size, weight, style and stretch are compared with ==, while LineHeight uses an
            // instance Equals call.
            case CssPropertyId.FontSize: return a.FontGroup.FontSize == b.FontGroup.FontSize;
            case CssPropertyId.FontWeight: return a.FontGroup.FontWeight == b.FontGroup.FontWeight;
            case CssPropertyId.FontStyle: return a.FontGroup.FontStyle == b.FontGroup.FontStyle;
            case CssPropertyId.FontStretch: return a.FontGroup.FontStretch == b.FontGroup.FontStretch;
            case CssPropertyId.LineHeight: return a.FontGroup.LineHeight.Equals(b.FontGroup.LineHeight);
            case CssPropertyId.FontFeatureSettings: return Equals(a.FontGroup.FontFeatureSettings, b.FontGroup.FontFeatureSettings);
            case CssPropertyId.FontVariationSettings: return Equals(a.FontGroup.FontVariationSettings, b.FontGroup.FontVariationSettings);
            case CssPropertyId.FontVariantNumeric: return a.FontGroup.FontVariantNumeric == b.FontGroup.FontVariantNumeric;
            case CssPropertyId.FontVariantCaps: return a.FontGroup.FontVariantCaps == b.FontGroup.FontVariantCaps;
            case CssPropertyId.FontKerning: return a.FontGroup.FontKerning == b.FontGroup.FontKerning;
            case CssPropertyId.FontOpticalSizing: return a.FontGroup.FontOpticalSizing == b.FontGroup.FontOpticalSizing;
            // WebkitFontSmoothing ends this range. Its counterpart MozOsxFontSmoothing sits in the
            // next method even though both are in FontGroup.
            case CssPropertyId.WebkitFontSmoothing: return a.FontGroup.WebkitFontSmoothing == b.FontGroup.WebkitFontSmoothing;
            // Any id not listed among these fifteen cases throws.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_12(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // This last range takes the final FontGroup id and then TextGroup values.
        switch (id)
        {
            case CssPropertyId.MozOsxFontSmoothing: return a.FontGroup.MozOsxFontSmoothing == b.FontGroup.MozOsxFontSmoothing;
            // Text color is compared through an instance Equals call, like the other color values
            // in the preceding methods.
            case CssPropertyId.Color: return a.TextGroup.Color.Equals(b.TextGroup.Color);
            case CssPropertyId.TextAlign: return a.TextGroup.TextAlign == b.TextGroup.TextAlign;
            case CssPropertyId.Direction: return a.TextGroup.Direction == b.TextGroup.Direction;
            case CssPropertyId.WhiteSpace: return a.TextGroup.WhiteSpace == b.TextGroup.WhiteSpace;
            case CssPropertyId.WordBreak: return a.TextGroup.WordBreak == b.TextGroup.WordBreak;
            case CssPropertyId.OverflowWrap: return a.TextGroup.OverflowWrap == b.TextGroup.OverflowWrap;
            case CssPropertyId.Visibility: return a.TextGroup.Visibility == b.TextGroup.Visibility;
            case CssPropertyId.ImageRendering: return a.TextGroup.ImageRendering == b.TextGroup.ImageRendering;
            // Letter and word spacing use ==, while TextIndent and TabSize below use an instance
            // Equals call.
            case CssPropertyId.LetterSpacing: return a.TextGroup.LetterSpacing == b.TextGroup.LetterSpacing;
            case CssPropertyId.WordSpacing: return a.TextGroup.WordSpacing == b.TextGroup.WordSpacing;
            case CssPropertyId.TextIndent: return a.TextGroup.TextIndent.Equals(b.TextGroup.TextIndent);
            case CssPropertyId.TabSize: return a.TextGroup.TabSize.Equals(b.TextGroup.TabSize);
            case CssPropertyId.TextWrapMode: return a.TextGroup.TextWrapMode == b.TextGroup.TextWrapMode;
            case CssPropertyId.TextWrapStyle: return a.TextGroup.TextWrapStyle == b.TextGroup.TextWrapStyle;
            case CssPropertyId.TextTransform: return a.TextGroup.TextTransform == b.TextGroup.TextTransform;
            // Ids not among these sixteen cases throw with the parameter name "id".
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
}
