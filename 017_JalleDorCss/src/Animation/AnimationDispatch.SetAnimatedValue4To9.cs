/*
 * Writes one animated CSS property value into a StyleBuilder. The work is split across six switch
 * methods, and each handles its own run of property ids, from grid placement and borders through
 * backgrounds, effects, masks, transforms, transitions, animations and interaction behavior. Every
 * case follows the same path. It converts the AnimatedValue with the accessor that matches the
 * field's type, then compares the result with the value read through the builder's read-only group
 * view (Flex, Border, Background, Effects, Transform, Animation or Behavior). Only when the two
 * differ does it fetch that group's mutable view and assign the new value. An id that a method
 * does not list falls through its switch and changes nothing.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Shared id → field mapping for animation initialization.
/// </summary>
internal static partial class AnimationDispatch
{
    /// <summary>
    /// NoInlining stops the JIT from folding this switch into its caller, so each of these methods
    /// is compiled and called as its own body. The value comes in by in, a read-only reference, so
    /// the AnimatedValue struct is not passed by copy. Grid track and line ids write into the Flex
    /// group here, not into a separate grid group. Border widths, border styles and the first two
    /// side colors write into Border.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_4(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
{
        // There is no default case. An id outside this method's set leaves the builder untouched
        // and reports nothing, so the id must reach the method whose switch lists it.
        switch (id)
        {
            case CssPropertyId.GridAutoRows:
            {
                // Reference-typed values such as the track list are compared with the two-argument
                // Equals rather than !=. As object.Equals, it treats two nulls as equal and a null
                // against a non-null as different, so animating from no list to no list performs
                // no write.
                var v = value.AsClass<CssGridTrackList>(); if (!Equals(b.Flex.GridAutoRows, v)) b.MutableFlex().GridAutoRows = v;
                break;
            }
            case CssPropertyId.GridAutoFlow:
            {
                // Enums compare with !=, a plain comparison of underlying values, so MutableFlex()
                // is called only when the animated flow differs from the stored one.
                var v = value.AsEnum<CssGridAutoFlow>(); if (b.Flex.GridAutoFlow != v) b.MutableFlex().GridAutoFlow = v;
                break;
            }
            case CssPropertyId.GridRowStart:
            {
                // The four grid line cases share one shape: AsStructFallback, then the struct's !=
                // operator. The comparison runs before MutableFlex(), so an unchanged line never
                // requests the mutable view.
                var v = value.AsStructFallback<CssGridLine>(); if (b.Flex.GridRowStart != v) b.MutableFlex().GridRowStart = v;
                break;
            }
            case CssPropertyId.GridRowEnd:
            {
                var v = value.AsStructFallback<CssGridLine>(); if (b.Flex.GridRowEnd != v) b.MutableFlex().GridRowEnd = v;
                break;
            }
            case CssPropertyId.GridColumnStart:
            {
                var v = value.AsStructFallback<CssGridLine>(); if (b.Flex.GridColumnStart != v) b.MutableFlex().GridColumnStart = v;
                break;
            }
            case CssPropertyId.GridColumnEnd:
            {
                var v = value.AsStructFallback<CssGridLine>(); if (b.Flex.GridColumnEnd != v) b.MutableFlex().GridColumnEnd = v;
                break;
            }
            case CssPropertyId.BorderTopWidth:
            {
                // Widths are floats compared with !=. A stored 2f against an animated 2f skips the
                // write, and 0f against -0f also skips because the two zeros compare equal. A NaN
                // always writes, because NaN != NaN is true.
                var v = value.AsFloat(); if (b.Border.BorderTopWidth != v) b.MutableBorder().BorderTopWidth = v;
                break;
            }
            case CssPropertyId.BorderRightWidth:
            {
                var v = value.AsFloat(); if (b.Border.BorderRightWidth != v) b.MutableBorder().BorderRightWidth = v;
                break;
            }
            case CssPropertyId.BorderBottomWidth:
            {
                var v = value.AsFloat(); if (b.Border.BorderBottomWidth != v) b.MutableBorder().BorderBottomWidth = v;
                break;
            }
            case CssPropertyId.BorderLeftWidth:
            {
                var v = value.AsFloat(); if (b.Border.BorderLeftWidth != v) b.MutableBorder().BorderLeftWidth = v;
                break;
            }
            case CssPropertyId.BorderTopStyle:
            {
                // Side styles use CssLineStyle, the same enum that OutlineStyle uses later, but
                // each side is its own Border field and is written on its own.
                var v = value.AsEnum<CssLineStyle>(); if (b.Border.BorderTopStyle != v) b.MutableBorder().BorderTopStyle = v;
                break;
            }
            case CssPropertyId.BorderRightStyle:
            {
                var v = value.AsEnum<CssLineStyle>(); if (b.Border.BorderRightStyle != v) b.MutableBorder().BorderRightStyle = v;
                break;
            }
            case CssPropertyId.BorderBottomStyle:
            {
                var v = value.AsEnum<CssLineStyle>(); if (b.Border.BorderBottomStyle != v) b.MutableBorder().BorderBottomStyle = v;
                break;
            }
            case CssPropertyId.BorderLeftStyle:
            {
                var v = value.AsEnum<CssLineStyle>(); if (b.Border.BorderLeftStyle != v) b.MutableBorder().BorderLeftStyle = v;
                break;
            }
            case CssPropertyId.BorderTopColor:
            {
                // Colors are compared by calling Equals on the stored value with the animated one
                // as the argument, not with !=, and the same pattern is kept for every color case
                // below.
                var v = value.AsColor(); if (!b.Border.BorderTopColor.Equals(v)) b.MutableBorder().BorderTopColor = v;
                break;
            }
            case CssPropertyId.BorderRightColor:
            {
                var v = value.AsColor(); if (!b.Border.BorderRightColor.Equals(v)) b.MutableBorder().BorderRightColor = v;
                break;
            }
        }
    }
    /// <summary>
    /// Continues the Border group with the other two side colors and the four corner radii. Each of
    /// these is compared with instance Equals before MutableBorder() is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_5(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
{
        switch (id)
        {
            case CssPropertyId.BorderBottomColor:
            {
                var v = value.AsColor(); if (!b.Border.BorderBottomColor.Equals(v)) b.MutableBorder().BorderBottomColor = v;
                break;
            }
            case CssPropertyId.BorderLeftColor:
            {
                var v = value.AsColor(); if (!b.Border.BorderLeftColor.Equals(v)) b.MutableBorder().BorderLeftColor = v;
                break;
            }
            case CssPropertyId.BorderTopLeftRadius:
            {
                // AsCornerRadius yields the value that is stored as it is. Each corner is compared
                // and written by itself, so animating one corner never writes the other three.
                var v = value.AsCornerRadius(); if (!b.Border.BorderTopLeftRadius.Equals(v)) b.MutableBorder().BorderTopLeftRadius = v;
                break;
            }
            case CssPropertyId.BorderTopRightRadius:
            {
                var v = value.AsCornerRadius(); if (!b.Border.BorderTopRightRadius.Equals(v)) b.MutableBorder().BorderTopRightRadius = v;
                break;
            }
            case CssPropertyId.BorderBottomRightRadius:
            {
                var v = value.AsCornerRadius(); if (!b.Border.BorderBottomRightRadius.Equals(v)) b.MutableBorder().BorderBottomRightRadius = v;
                break;
            }
            case CssPropertyId.BorderBottomLeftRadius:
            {
                var v = value.AsCornerRadius(); if (!b.Border.BorderBottomLeftRadius.Equals(v)) b.MutableBorder().BorderBottomLeftRadius = v;
                break;
            }
        }
    }
    /// <summary>
    /// Covers the background properties and the first part of the Effects group. Apart from the
    /// color, the background properties are held as nullable lists, so null is a valid current or
    /// animated value that reaches the two-argument Equals.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_6(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
{
        switch (id)
        {
            case CssPropertyId.BackgroundColor:
            {
                var v = value.AsColor(); if (!b.Background.BackgroundColor.Equals(v)) b.MutableBackground().BackgroundColor = v;
                break;
            }
            case CssPropertyId.BackgroundImage:
            {
                // BackgroundImage here and MaskImage later both use ImageList, but they sit in
                // different groups, so a change to one never writes the other.
                var v = value.AsClass<ImageList?>(); if (!Equals(b.Background.BackgroundImage, v)) b.MutableBackground().BackgroundImage = v;
                break;
            }
            case CssPropertyId.BackgroundBlendMode:
            {
                var v = value.AsClass<CssList<CssBlendMode>?>(); if (!Equals(b.Background.BackgroundBlendMode, v)) b.MutableBackground().BackgroundBlendMode = v;
                break;
            }
            case CssPropertyId.BackgroundPositionX:
            {
                // The X and Y positions are separate lists, each compared and written on its own.
                // A change only in X leaves the stored Y list unchanged.
                var v = value.AsClass<CssList<LengthPercentage>?>(); if (!Equals(b.Background.BackgroundPositionX, v)) b.MutableBackground().BackgroundPositionX = v;
                break;
            }
            case CssPropertyId.BackgroundPositionY:
            {
                var v = value.AsClass<CssList<LengthPercentage>?>(); if (!Equals(b.Background.BackgroundPositionY, v)) b.MutableBackground().BackgroundPositionY = v;
                break;
            }
            case CssPropertyId.BackgroundSize:
            {
                var v = value.AsClass<CssList<CssBackgroundSize>?>(); if (!Equals(b.Background.BackgroundSize, v)) b.MutableBackground().BackgroundSize = v;
                break;
            }
            case CssPropertyId.BackgroundRepeat:
            {
                var v = value.AsClass<CssList<CssBackgroundRepeat>?>(); if (!Equals(b.Background.BackgroundRepeat, v)) b.MutableBackground().BackgroundRepeat = v;
                break;
            }
            case CssPropertyId.BackgroundAttachment:
            {
                var v = value.AsClass<CssList<CssBackgroundAttachment>?>(); if (!Equals(b.Background.BackgroundAttachment, v)) b.MutableBackground().BackgroundAttachment = v;
                break;
            }
            case CssPropertyId.BackgroundOrigin:
            {
                var v = value.AsClass<CssList<CssBackgroundOrigin>?>(); if (!Equals(b.Background.BackgroundOrigin, v)) b.MutableBackground().BackgroundOrigin = v;
                break;
            }
            case CssPropertyId.BackgroundClip:
            {
                var v = value.AsClass<CssList<CssBackgroundClip>?>(); if (!Equals(b.Background.BackgroundClip, v)) b.MutableBackground().BackgroundClip = v;
                break;
            }
            case CssPropertyId.Opacity:
            {
                // Opacity is the first Effects case. From here to the end of this method, writes
                // go through MutableEffects(). As a float, an animated 0.5f against a stored 0.5f
                // skips the write.
                var v = value.AsFloat(); if (b.Effects.Opacity != v) b.MutableEffects().Opacity = v;
                break;
            }
            case CssPropertyId.BoxShadow:
            {
                // The shadow list follows the same null-tolerant Equals check as the other
                // reference-typed values.
                var v = value.AsClass<ShadowList?>(); if (!Equals(b.Effects.BoxShadow, v)) b.MutableEffects().BoxShadow = v;
                break;
            }
            case CssPropertyId.TextOverflow:
            {
                var v = value.AsEnum<CssTextOverflow>(); if (b.Effects.TextOverflow != v) b.MutableEffects().TextOverflow = v;
                break;
            }
            case CssPropertyId.OutlineWidth:
            {
                var v = value.AsFloat(); if (b.Effects.OutlineWidth != v) b.MutableEffects().OutlineWidth = v;
                break;
            }
            case CssPropertyId.OutlineStyle:
            {
                var v = value.AsEnum<CssLineStyle>(); if (b.Effects.OutlineStyle != v) b.MutableEffects().OutlineStyle = v;
                break;
            }
            case CssPropertyId.OutlineColor:
            {
                var v = value.AsColor(); if (!b.Effects.OutlineColor.Equals(v)) b.MutableEffects().OutlineColor = v;
                break;
            }
        }
    }
    /// <summary>
    /// Continues the Effects group: outline offset, object fit and position, both filter kinds,
    /// clip path, blend mode, text decoration and the first mask properties.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_7(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
{
        switch (id)
        {
            case CssPropertyId.OutlineOffset:
            {
                // OutlineOffset is read with AsLengthPercentage and compared with instance Equals,
                // unlike OutlineWidth in the previous method, which is a float compared with !=.
                var v = value.AsLengthPercentage(); if (!b.Effects.OutlineOffset.Equals(v)) b.MutableEffects().OutlineOffset = v;
                break;
            }
            case CssPropertyId.ObjectFit:
            {
                var v = value.AsEnum<CssObjectFit>(); if (b.Effects.ObjectFit != v) b.MutableEffects().ObjectFit = v;
                break;
            }
            case CssPropertyId.ObjectPosition:
            {
                // AsPosition is the same accessor that PerspectiveOrigin uses later. Each result
                // is compared and written only against its own group's field.
                var v = value.AsPosition(); if (!b.Effects.ObjectPosition.Equals(v)) b.MutableEffects().ObjectPosition = v;
                break;
            }
            case CssPropertyId.Filter:
            {
                // Filter and BackdropFilter share the CssFilterList type but are separate fields.
                // Each is compared against its own stored list, so one can change while the other
                // stays as it is.
                var v = value.AsClass<CssFilterList?>(); if (!Equals(b.Effects.Filter, v)) b.MutableEffects().Filter = v;
                break;
            }
            case CssPropertyId.BackdropFilter:
            {
                var v = value.AsClass<CssFilterList?>(); if (!Equals(b.Effects.BackdropFilter, v)) b.MutableEffects().BackdropFilter = v;
                break;
            }
            case CssPropertyId.ClipPath:
            {
                var v = value.AsClass<CssClipPath?>(); if (!Equals(b.Effects.ClipPath, v)) b.MutableEffects().ClipPath = v;
                break;
            }
            case CssPropertyId.MixBlendMode:
            {
                var v = value.AsEnum<CssBlendMode>(); if (b.Effects.MixBlendMode != v) b.MutableEffects().MixBlendMode = v;
                break;
            }
            case CssPropertyId.TextDecorationLine:
            {
                var v = value.AsEnum<CssTextDecorationLine>(); if (b.Effects.TextDecorationLine != v) b.MutableEffects().TextDecorationLine = v;
                break;
            }
            case CssPropertyId.TextDecorationStyle:
            {
                var v = value.AsEnum<CssTextDecorationStyle>(); if (b.Effects.TextDecorationStyle != v) b.MutableEffects().TextDecorationStyle = v;
                break;
            }
            case CssPropertyId.TextDecorationColor:
            {
                var v = value.AsColor(); if (!b.Effects.TextDecorationColor.Equals(v)) b.MutableEffects().TextDecorationColor = v;
                break;
            }
            case CssPropertyId.TextDecorationThickness:
            {
                // Decoration thickness has its own accessor and is compared with instance Equals,
                // the same way as the other struct-like values in this group.
                var v = value.AsDecorationThickness(); if (!b.Effects.TextDecorationThickness.Equals(v)) b.MutableEffects().TextDecorationThickness = v;
                break;
            }
            case CssPropertyId.MaskImage:
            {
                var v = value.AsClass<ImageList?>(); if (!Equals(b.Effects.MaskImage, v)) b.MutableEffects().MaskImage = v;
                break;
            }
            case CssPropertyId.MaskMode:
            {
                var v = value.AsClass<CssList<CssMaskMode>?>(); if (!Equals(b.Effects.MaskMode, v)) b.MutableEffects().MaskMode = v;
                break;
            }
            case CssPropertyId.MaskRepeat:
            {
                // MaskRepeat and MaskPosition, and MaskSize in the next method, are read as string
                // values and compared with != rather than with the two-argument Equals that the
                // typed mask lists use.
                var v = value.AsClass<string?>(); if (b.Effects.MaskRepeat != v) b.MutableEffects().MaskRepeat = v;
                break;
            }
            case CssPropertyId.MaskPosition:
            {
                var v = value.AsClass<string?>(); if (b.Effects.MaskPosition != v) b.MutableEffects().MaskPosition = v;
                break;
            }
            case CssPropertyId.MaskClip:
            {
                var v = value.AsClass<CssList<CssMaskClip>?>(); if (!Equals(b.Effects.MaskClip, v)) b.MutableEffects().MaskClip = v;
                break;
            }
        }
    }
    /// <summary>
    /// Ends the mask properties in Effects, then moves to the Transform group. It finishes by
    /// starting the Animation group with the first two transition lists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_8(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
{
        switch (id)
        {
            case CssPropertyId.MaskOrigin:
            {
                var v = value.AsClass<CssList<CssMaskOrigin>?>(); if (!Equals(b.Effects.MaskOrigin, v)) b.MutableEffects().MaskOrigin = v;
                break;
            }
            case CssPropertyId.MaskSize:
            {
                var v = value.AsClass<string?>(); if (b.Effects.MaskSize != v) b.MutableEffects().MaskSize = v;
                break;
            }
            case CssPropertyId.MaskComposite:
            {
                var v = value.AsClass<CssList<CssMaskComposite>?>(); if (!Equals(b.Effects.MaskComposite, v)) b.MutableEffects().MaskComposite = v;
                break;
            }
            case CssPropertyId.MaskType:
            {
                var v = value.AsEnum<CssMaskType>(); if (b.Effects.MaskType != v) b.MutableEffects().MaskType = v;
                break;
            }
            case CssPropertyId.Transform:
            {
                // Transform and the individual Translate, Rotate and Scale values are separate
                // fields here. Setting one never resets or rewrites the others.
                var v = value.AsClass<CssTransformList?>(); if (!Equals(b.Transform.Transform, v)) b.MutableTransform().Transform = v;
                break;
            }
            case CssPropertyId.TransformOrigin:
            {
                var v = value.AsTransformOrigin(); if (!b.Transform.TransformOrigin.Equals(v)) b.MutableTransform().TransformOrigin = v;
                break;
            }
            case CssPropertyId.TransformBox:
            {
                var v = value.AsEnum<CssTransformBox>(); if (b.Transform.TransformBox != v) b.MutableTransform().TransformBox = v;
                break;
            }
            case CssPropertyId.Translate:
            {
                var v = value.AsTranslate(); if (!b.Transform.Translate.Equals(v)) b.MutableTransform().Translate = v;
                break;
            }
            case CssPropertyId.Rotate:
            {
                var v = value.AsRotate(); if (!b.Transform.Rotate.Equals(v)) b.MutableTransform().Rotate = v;
                break;
            }
            case CssPropertyId.Scale:
            {
                var v = value.AsScale(); if (!b.Transform.Scale.Equals(v)) b.MutableTransform().Scale = v;
                break;
            }
            case CssPropertyId.Perspective:
            {
                // Perspective is a float compared with !=, so the same zero and NaN rules as the
                // border widths apply: -0f against 0f skips the write, and NaN always writes.
                var v = value.AsFloat(); if (b.Transform.Perspective != v) b.MutableTransform().Perspective = v;
                break;
            }
            case CssPropertyId.PerspectiveOrigin:
            {
                var v = value.AsPosition(); if (!b.Transform.PerspectiveOrigin.Equals(v)) b.MutableTransform().PerspectiveOrigin = v;
                break;
            }
            case CssPropertyId.BackfaceVisibility:
            {
                var v = value.AsEnum<CssBackfaceVisibility>(); if (b.Transform.BackfaceVisibility != v) b.MutableTransform().BackfaceVisibility = v;
                break;
            }
            case CssPropertyId.TransformStyle:
            {
                var v = value.AsEnum<CssTransformStyle>(); if (b.Transform.TransformStyle != v) b.MutableTransform().TransformStyle = v;
                break;
            }
            case CssPropertyId.TransitionProperty:
            {
                // The transition and animation properties are held as lists, and each list is
                // compared as a whole against the stored list with the two-argument Equals before
                // MutableAnimation() is called.
                var v = value.AsClass<CssList<string>?>(); if (!Equals(b.Animation.TransitionProperty, v)) b.MutableAnimation().TransitionProperty = v;
                break;
            }
            case CssPropertyId.TransitionDuration:
            {
                // Durations are lists of floats. Whether two different list objects with equal
                // entries count as equal depends on the list type's Equals.
                var v = value.AsClass<CssList<float>?>(); if (!Equals(b.Animation.TransitionDuration, v)) b.MutableAnimation().TransitionDuration = v;
                break;
            }
        }
    }
    /// <summary>
    /// Completes the list properties of the Animation group, then writes the Behavior group. Ids
    /// outside this set fall through with no effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_9(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
{
        switch (id)
        {
            case CssPropertyId.TransitionTimingFunction:
            {
                var v = value.AsClass<CssList<CssEasingFunction>?>(); if (!Equals(b.Animation.TransitionTimingFunction, v)) b.MutableAnimation().TransitionTimingFunction = v;
                break;
            }
            case CssPropertyId.TransitionDelay:
            {
                var v = value.AsClass<CssList<float>?>(); if (!Equals(b.Animation.TransitionDelay, v)) b.MutableAnimation().TransitionDelay = v;
                break;
            }
            case CssPropertyId.TransitionBehavior:
            {
                var v = value.AsClass<CssList<CssTransitionBehavior>?>(); if (!Equals(b.Animation.TransitionBehavior, v)) b.MutableAnimation().TransitionBehavior = v;
                break;
            }
            case CssPropertyId.AnimationName:
            {
                // Animation names are a list of strings, compared as one list. Replacing the list
                // object with one that the list's Equals deems unequal writes the whole new list.
                var v = value.AsClass<CssList<string>?>(); if (!Equals(b.Animation.AnimationName, v)) b.MutableAnimation().AnimationName = v;
                break;
            }
            case CssPropertyId.AnimationDuration:
            {
                var v = value.AsClass<CssList<float>?>(); if (!Equals(b.Animation.AnimationDuration, v)) b.MutableAnimation().AnimationDuration = v;
                break;
            }
            case CssPropertyId.AnimationTimingFunction:
            {
                var v = value.AsClass<CssList<CssEasingFunction>?>(); if (!Equals(b.Animation.AnimationTimingFunction, v)) b.MutableAnimation().AnimationTimingFunction = v;
                break;
            }
            case CssPropertyId.AnimationDelay:
            {
                var v = value.AsClass<CssList<float>?>(); if (!Equals(b.Animation.AnimationDelay, v)) b.MutableAnimation().AnimationDelay = v;
                break;
            }
            case CssPropertyId.AnimationIterationCount:
            {
                // Iteration counts share the CssList<float> type with durations and delays. A
                // difference in any one entry, as judged by the list's Equals, writes the full new
                // list.
                var v = value.AsClass<CssList<float>?>(); if (!Equals(b.Animation.AnimationIterationCount, v)) b.MutableAnimation().AnimationIterationCount = v;
                break;
            }
            case CssPropertyId.AnimationDirection:
            {
                var v = value.AsClass<CssList<CssAnimationDirection>?>(); if (!Equals(b.Animation.AnimationDirection, v)) b.MutableAnimation().AnimationDirection = v;
                break;
            }
            case CssPropertyId.AnimationFillMode:
            {
                var v = value.AsClass<CssList<CssAnimationFillMode>?>(); if (!Equals(b.Animation.AnimationFillMode, v)) b.MutableAnimation().AnimationFillMode = v;
                break;
            }
            case CssPropertyId.AnimationPlayState:
            {
                var v = value.AsClass<CssList<CssAnimationPlayState>?>(); if (!Equals(b.Animation.AnimationPlayState, v)) b.MutableAnimation().AnimationPlayState = v;
                break;
            }
            case CssPropertyId.AnimationComposition:
            {
                var v = value.AsClass<CssList<CssAnimationComposition>?>(); if (!Equals(b.Animation.AnimationComposition, v)) b.MutableAnimation().AnimationComposition = v;
                break;
            }
            case CssPropertyId.UserSelect:
            {
                // UserSelect is the first Behavior case, and from here writes go through
                // MutableBehavior(). Enums compare with != as elsewhere.
                var v = value.AsEnum<CssUserSelect>(); if (b.Behavior.UserSelect != v) b.MutableBehavior().UserSelect = v;
                break;
            }
            case CssPropertyId.TouchAction:
            {
                var v = value.AsEnum<CssTouchAction>(); if (b.Behavior.TouchAction != v) b.MutableBehavior().TouchAction = v;
                break;
            }
            case CssPropertyId.WillChange:
            {
                // WillChange is the one list-valued Behavior property. It uses the two-argument
                // Equals like the other lists, while the Behavior enums beside it use !=.
                var v = value.AsClass<CssList<string>?>(); if (!Equals(b.Behavior.WillChange, v)) b.MutableBehavior().WillChange = v;
                break;
            }
            case CssPropertyId.ScrollBehavior:
            {
                // Last id in the last method of this set. As with every case, an equal stored
                // value means the builder's mutable Behavior view is never requested.
                var v = value.AsEnum<CssScrollBehavior>(); if (b.Behavior.ScrollBehavior != v) b.MutableBehavior().ScrollBehavior = v;
                break;
            }
        }
    }
}
