/*
 * Holds the computed values for four groups of CSS properties: transform, transition and
 * animation, scrolling and interaction behavior, and font. Each group is one sealed class whose
 * values have public getters and internal setters, so only code in this assembly fills them in.
 * Each class follows the same pattern: Clone makes a shallow new instance, CopyFrom overwrites an
 * existing instance in place, and Equals and GetHashCode compare and hash every property in the
 * same fixed order. A property added to any class must also be added to its CopyFrom, Equals and
 * GetHashCode, or copies will drop it and groups differing only in it will compare and hash as
 * equal.
 */
using JalleDor.Css.Values;

namespace JalleDor.Css;

// ── Transform ──────────────────────────────────────────────

public sealed class TransformStyleGroup : IEquatable<TransformStyleGroup>
{
    /// <summary>
    /// Transform is read with the null-conditional operator in GetHashCode and compared through
    /// static Equals, so it may be null. Two null transform lists count as equal, and a null list
    /// hashes as 0.
    /// </summary>
    public CssTransformList Transform { get; internal set; }
    public CssTransformOrigin TransformOrigin { get; internal set; }
    public CssTransformBox TransformBox { get; internal set; }
    public CssTranslate Translate { get; internal set; }
    public CssRotate Rotate { get; internal set; }
    public CssScale Scale { get; internal set; }
    /// <summary>
    /// Starts at 0 explicitly, which is also the default for the other float properties in this
    /// file. Equals compares it with !=, so a NaN here makes two distinct groups unequal even when
    /// both hold NaN.
    /// </summary>
    public float Perspective { get; internal set; } = 0f;
    public PositionValue PerspectiveOrigin { get; internal set; }
    public CssBackfaceVisibility BackfaceVisibility { get; internal set; }
    public CssTransformStyle TransformStyle { get; internal set; }

    /// <summary>
    /// MemberwiseClone copies each property's value into a new object, so reference-typed values
    /// such as the transform list are shared between the clone and the source, not duplicated.
    /// </summary>
    internal TransformStyleGroup Clone() => (TransformStyleGroup)MemberwiseClone();

    /// <summary>
    /// Overwrites every property of this existing instance with the values of other, so code
    /// already holding a reference to this group sees the new values without getting a new object.
    /// Like Clone, it shares reference-typed values rather than duplicating them. Passing null
    /// throws at the first read of other.
    /// </summary>
    internal void CopyFrom(TransformStyleGroup other)
    {
       this.Transform = other.Transform;
       this.TransformOrigin = other.TransformOrigin;
       this.TransformBox = other.TransformBox;
       this.Translate = other.Translate;
       this.Rotate = other.Rotate;
       this.Scale = other.Scale;
       this.Perspective = other.Perspective;
       this.PerspectiveOrigin = other.PerspectiveOrigin;
       this.BackfaceVisibility = other.BackfaceVisibility;
       this.TransformStyle = other.TransformStyle;
    }

    /// <summary>
    /// Returns true only when all ten properties match; the checks run in declaration order and
    /// stop at the first difference.
    /// </summary>
    public bool Equals(TransformStyleGroup? other)
    {
        // An instance is equal to itself without any property comparison, which also makes a group
        // holding NaN in Perspective equal to itself here.
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        // Static object.Equals returns true when both are null and false when only one is;
        // otherwise it defers to the list's own Equals, so a null Transform on either side is
        // handled.
        if (!Equals(Transform, other.Transform)) return false;
        // From here on, values are compared with their own Equals or with != and have no null
        // guard; only the transform list goes through static Equals.
        if (!TransformOrigin.Equals(other.TransformOrigin)) return false;
        if (TransformBox != other.TransformBox) return false;
        if (!Translate.Equals(other.Translate)) return false;
        if (!Rotate.Equals(other.Rotate)) return false;
        if (!Scale.Equals(other.Scale)) return false;
        if (Perspective != other.Perspective) return false;
        if (!PerspectiveOrigin.Equals(other.PerspectiveOrigin)) return false;
        if (BackfaceVisibility != other.BackfaceVisibility) return false;
        if (TransformStyle != other.TransformStyle) return false;
        return true;
    }
    /// <summary>
    /// Lets the group work in object-typed comparisons and as a key in hash-based collections; null
    /// or an object of any other type gives false.
    /// </summary>
    public override bool Equals(object? obj) => obj is TransformStyleGroup o && Equals(o);
    /// <summary>
    /// Folds each property into a running hash in the same order Equals checks them. Groups that
    /// Equals reports as equal then get the same hash, as long as each property's own hash agrees
    /// with its own Equals.
    /// </summary>
    public override int GetHashCode()
    {
        // Starting from 0, each Combine call mixes in one more property. Reordering these calls
        // changes the hash values produced, though not equality.
        int hash = 0;
        // A null transform list contributes 0 instead of throwing, matching Equals, which treats
        // two nulls as equal.
        hash = HashCodeCompat.Combine(hash, Transform?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, TransformOrigin.GetHashCode());
        // Values compared with != in Equals are hashed by their integer value through this cast.
        hash = HashCodeCompat.Combine(hash, (int)TransformBox);
        hash = HashCodeCompat.Combine(hash, Translate.GetHashCode());
        hash = HashCodeCompat.Combine(hash, Rotate.GetHashCode());
        hash = HashCodeCompat.Combine(hash, Scale.GetHashCode());
        hash = HashCodeCompat.Combine(hash, Perspective.GetHashCode());
        hash = HashCodeCompat.Combine(hash, PerspectiveOrigin.GetHashCode());
        hash = HashCodeCompat.Combine(hash, (int)BackfaceVisibility);
        hash = HashCodeCompat.Combine(hash, (int)TransformStyle);
        return hash;
    }
}

// ── Animation ──────────────────────────────────────────────

public sealed class AnimationStyleGroup : IEquatable<AnimationStyleGroup>
{
    /// <summary>
    /// Every property in this group is a CssList, read with ?. in GetHashCode and compared through
    /// static Equals, so any of them may be null and two nulls count as equal.
    /// </summary>
    public CssList<string> TransitionProperty { get; internal set; }
    public CssList<float> TransitionDuration { get; internal set; }
    public CssList<CssEasingFunction> TransitionTimingFunction { get; internal set; }
    public CssList<float> TransitionDelay { get; internal set; }
    public CssList<CssTransitionBehavior> TransitionBehavior { get; internal set; }
    public CssList<string> AnimationName { get; internal set; }
    public CssList<float> AnimationDuration { get; internal set; }
    public CssList<CssEasingFunction> AnimationTimingFunction { get; internal set; }
    public CssList<float> AnimationDelay { get; internal set; }
    public CssList<float> AnimationIterationCount { get; internal set; }
    public CssList<CssAnimationDirection> AnimationDirection { get; internal set; }
    public CssList<CssAnimationFillMode> AnimationFillMode { get; internal set; }
    public CssList<CssAnimationPlayState> AnimationPlayState { get; internal set; }
    public CssList<CssAnimationComposition> AnimationComposition { get; internal set; }

    /// <summary>
    /// Shallow copy: the new group and the source point at the same fourteen list objects, so a
    /// change made inside one of those lists would appear in both.
    /// </summary>
    internal AnimationStyleGroup Clone() => (AnimationStyleGroup)MemberwiseClone();

    /// <summary>
    /// Replaces all fourteen list references in place; afterwards the lists themselves are shared
    /// with other, not copied.
    /// </summary>
    internal void CopyFrom(AnimationStyleGroup other)
    {
       this.TransitionProperty = other.TransitionProperty;
       this.TransitionDuration = other.TransitionDuration;
       this.TransitionTimingFunction = other.TransitionTimingFunction;
       this.TransitionDelay = other.TransitionDelay;
       this.TransitionBehavior = other.TransitionBehavior;
       this.AnimationName = other.AnimationName;
       this.AnimationDuration = other.AnimationDuration;
       this.AnimationTimingFunction = other.AnimationTimingFunction;
       this.AnimationDelay = other.AnimationDelay;
       this.AnimationIterationCount = other.AnimationIterationCount;
       this.AnimationDirection = other.AnimationDirection;
       this.AnimationFillMode = other.AnimationFillMode;
       this.AnimationPlayState = other.AnimationPlayState;
       this.AnimationComposition = other.AnimationComposition;
    }

    /// <summary>
    /// Compares each pair of lists through static Equals, so the result for two non-null lists
    /// depends entirely on how CssList implements its own Equals.
    /// </summary>
    public bool Equals(AnimationStyleGroup? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        if (!Equals(TransitionProperty, other.TransitionProperty)) return false;
        if (!Equals(TransitionDuration, other.TransitionDuration)) return false;
        if (!Equals(TransitionTimingFunction, other.TransitionTimingFunction)) return false;
        if (!Equals(TransitionDelay, other.TransitionDelay)) return false;
        if (!Equals(TransitionBehavior, other.TransitionBehavior)) return false;
        if (!Equals(AnimationName, other.AnimationName)) return false;
        if (!Equals(AnimationDuration, other.AnimationDuration)) return false;
        if (!Equals(AnimationTimingFunction, other.AnimationTimingFunction)) return false;
        if (!Equals(AnimationDelay, other.AnimationDelay)) return false;
        if (!Equals(AnimationIterationCount, other.AnimationIterationCount)) return false;
        if (!Equals(AnimationDirection, other.AnimationDirection)) return false;
        if (!Equals(AnimationFillMode, other.AnimationFillMode)) return false;
        if (!Equals(AnimationPlayState, other.AnimationPlayState)) return false;
        if (!Equals(AnimationComposition, other.AnimationComposition)) return false;
        return true;
    }
    public override bool Equals(object? obj) => obj is AnimationStyleGroup o && Equals(o);
    /// <summary>
    /// Hashes each list through its own GetHashCode, or as 0 when null, in the same order Equals
    /// checks them.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 0;
        hash = HashCodeCompat.Combine(hash, TransitionProperty?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, TransitionDuration?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, TransitionTimingFunction?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, TransitionDelay?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, TransitionBehavior?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationName?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationDuration?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationTimingFunction?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationDelay?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationIterationCount?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationDirection?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationFillMode?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationPlayState?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, AnimationComposition?.GetHashCode() ?? 0);
        return hash;
    }
}

// ── Behavior ───────────────────────────────────────────────

public sealed class BehaviorStyleGroup : IEquatable<BehaviorStyleGroup>
{
    public CssUserSelect UserSelect { get; internal set; }
    public CssTouchAction TouchAction { get; internal set; }
    /// <summary>
    /// WillChange is the only property in this group that is compared through static Equals and
    /// hashed with a null check; every other property here is used directly.
    /// </summary>
    public CssList<string> WillChange { get; internal set; }
    public CssScrollBehavior ScrollBehavior { get; internal set; }
    public CssOverscrollBehavior OverscrollBehaviorX { get; internal set; }
    public CssOverscrollBehavior OverscrollBehaviorY { get; internal set; }
    public CssScrollSnapType ScrollSnapType { get; internal set; }
    public CssScrollSnapAlign ScrollSnapAlign { get; internal set; }
    public CssScrollSnapStop ScrollSnapStop { get; internal set; }

    /// <summary>
    /// The four scroll margins are plain floats compared with exact !=, while the four scroll
    /// paddings below are SizeValue compared through their own Equals. In every method the sides
    /// appear in the order top, right, bottom, left.
    /// </summary>
    public float ScrollMarginTop { get; internal set; }
    public float ScrollMarginRight { get; internal set; }
    public float ScrollMarginBottom { get; internal set; }
    public float ScrollMarginLeft { get; internal set; }

    public SizeValue ScrollPaddingTop { get; internal set; }
    public SizeValue ScrollPaddingRight { get; internal set; }
    public SizeValue ScrollPaddingBottom { get; internal set; }
    public SizeValue ScrollPaddingLeft { get; internal set; }
    public CssScrollbarWidth ScrollbarWidth { get; internal set; }
    public CssScrollbarGutter ScrollbarGutter { get; internal set; }

    /// <summary>
    /// Shallow copy; the WillChange list is shared between the clone and the source.
    /// </summary>
    internal BehaviorStyleGroup Clone() => (BehaviorStyleGroup)MemberwiseClone();

    /// <summary>
    /// Copies all nineteen properties in declaration order, overwriting this instance in place.
    /// </summary>
    internal void CopyFrom(BehaviorStyleGroup other)
    {
       this.UserSelect = other.UserSelect;
       this.TouchAction = other.TouchAction;
       this.WillChange = other.WillChange;
       this.ScrollBehavior = other.ScrollBehavior;
       this.OverscrollBehaviorX = other.OverscrollBehaviorX;
       this.OverscrollBehaviorY = other.OverscrollBehaviorY;
       this.ScrollSnapType = other.ScrollSnapType;
       this.ScrollSnapAlign = other.ScrollSnapAlign;
       this.ScrollSnapStop = other.ScrollSnapStop;
       this.ScrollMarginTop = other.ScrollMarginTop;
       this.ScrollMarginRight = other.ScrollMarginRight;
       this.ScrollMarginBottom = other.ScrollMarginBottom;
       this.ScrollMarginLeft = other.ScrollMarginLeft;
       this.ScrollPaddingTop = other.ScrollPaddingTop;
       this.ScrollPaddingRight = other.ScrollPaddingRight;
       this.ScrollPaddingBottom = other.ScrollPaddingBottom;
       this.ScrollPaddingLeft = other.ScrollPaddingLeft;
       this.ScrollbarWidth = other.ScrollbarWidth;
       this.ScrollbarGutter = other.ScrollbarGutter;
    }

    /// <summary>
    /// Makes nineteen checks in declaration order and returns false at the first mismatch. A NaN in
    /// any scroll margin makes two distinct groups unequal.
    /// </summary>
    public bool Equals(BehaviorStyleGroup? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        if (UserSelect != other.UserSelect) return false;
        if (TouchAction != other.TouchAction) return false;
        if (!Equals(WillChange, other.WillChange)) return false;
        if (ScrollBehavior != other.ScrollBehavior) return false;
        if (OverscrollBehaviorX != other.OverscrollBehaviorX) return false;
        if (OverscrollBehaviorY != other.OverscrollBehaviorY) return false;
        // ScrollSnapType and ScrollSnapAlign are compared with their own Equals rather than !=,
        // and in GetHashCode they are hashed through GetHashCode instead of an integer cast.
        if (!ScrollSnapType.Equals(other.ScrollSnapType)) return false;
        if (!ScrollSnapAlign.Equals(other.ScrollSnapAlign)) return false;
        if (ScrollSnapStop != other.ScrollSnapStop) return false;
        if (ScrollMarginTop != other.ScrollMarginTop) return false;
        if (ScrollMarginRight != other.ScrollMarginRight) return false;
        if (ScrollMarginBottom != other.ScrollMarginBottom) return false;
        if (ScrollMarginLeft != other.ScrollMarginLeft) return false;
        if (!ScrollPaddingTop.Equals(other.ScrollPaddingTop)) return false;
        if (!ScrollPaddingRight.Equals(other.ScrollPaddingRight)) return false;
        if (!ScrollPaddingBottom.Equals(other.ScrollPaddingBottom)) return false;
        if (!ScrollPaddingLeft.Equals(other.ScrollPaddingLeft)) return false;
        if (ScrollbarWidth != other.ScrollbarWidth) return false;
        if (ScrollbarGutter != other.ScrollbarGutter) return false;
        return true;
    }
    public override bool Equals(object? obj) => obj is BehaviorStyleGroup o && Equals(o);
    /// <summary>
    /// Follows the same order as Equals: integer casts for values compared with !=, GetHashCode for
    /// floats and the values compared through Equals, and 0 for a null WillChange.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 0;
        hash = HashCodeCompat.Combine(hash, (int)UserSelect);
        hash = HashCodeCompat.Combine(hash, (int)TouchAction);
        hash = HashCodeCompat.Combine(hash, WillChange?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, (int)ScrollBehavior);
        hash = HashCodeCompat.Combine(hash, (int)OverscrollBehaviorX);
        hash = HashCodeCompat.Combine(hash, (int)OverscrollBehaviorY);
        hash = HashCodeCompat.Combine(hash, ScrollSnapType.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollSnapAlign.GetHashCode());
        hash = HashCodeCompat.Combine(hash, (int)ScrollSnapStop);
        hash = HashCodeCompat.Combine(hash, ScrollMarginTop.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollMarginRight.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollMarginBottom.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollMarginLeft.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollPaddingTop.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollPaddingRight.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollPaddingBottom.GetHashCode());
        hash = HashCodeCompat.Combine(hash, ScrollPaddingLeft.GetHashCode());
        hash = HashCodeCompat.Combine(hash, (int)ScrollbarWidth);
        hash = HashCodeCompat.Combine(hash, (int)ScrollbarGutter);
        return hash;
    }
}

// ── Font ───────────────────────────────────────────────

public sealed class FontStyleGroup : IEquatable<FontStyleGroup>
{
    /// <summary>
    /// FontFamily and the two settings lists are the reference-typed members here; they go through
    /// static Equals and hash as 0 when null.
    /// </summary>
    public FontFamilyList FontFamily { get; internal set; }
    /// <summary>
    /// Size, weight and stretch are floats compared with exact !=, so values that differ only by
    /// rounding, such as 400f and 400.00003f, make two groups unequal.
    /// </summary>
    public float FontSize { get; internal set; }
    public float FontWeight { get; internal set; }
    public CssFontStyle FontStyle { get; internal set; }
    public float FontStretch { get; internal set; }
    public LineHeight LineHeight { get; internal set; }
    public CssList<CssFontFeature> FontFeatureSettings { get; internal set; }
    public CssList<CssFontVariation> FontVariationSettings { get; internal set; }
    public CssFontVariantNumeric FontVariantNumeric { get; internal set; }
    public CssFontVariantCaps FontVariantCaps { get; internal set; }
    public CssFontKerning FontKerning { get; internal set; }
    public CssFontOpticalSizing FontOpticalSizing { get; internal set; }
    public CssFontSmoothing WebkitFontSmoothing { get; internal set; }
    public CssOsxFontSmoothing MozOsxFontSmoothing { get; internal set; }

    /// <summary>
    /// Shallow copy; FontFamily and both settings lists are shared with the source.
    /// </summary>
    internal FontStyleGroup Clone() => (FontStyleGroup)MemberwiseClone();

    /// <summary>
    /// Overwrites all fourteen properties in place from other.
    /// </summary>
    internal void CopyFrom(FontStyleGroup other)
    {
       this.FontFamily = other.FontFamily;
       this.FontSize = other.FontSize;
       this.FontWeight = other.FontWeight;
       this.FontStyle = other.FontStyle;
       this.FontStretch = other.FontStretch;
       this.LineHeight = other.LineHeight;
       this.FontFeatureSettings = other.FontFeatureSettings;
       this.FontVariationSettings = other.FontVariationSettings;
       this.FontVariantNumeric = other.FontVariantNumeric;
       this.FontVariantCaps = other.FontVariantCaps;
       this.FontKerning = other.FontKerning;
       this.FontOpticalSizing = other.FontOpticalSizing;
       this.WebkitFontSmoothing = other.WebkitFontSmoothing;
       this.MozOsxFontSmoothing = other.MozOsxFontSmoothing;
    }

    /// <summary>
    /// Returns false at the first of fourteen checks that differs; LineHeight uses its own Equals,
    /// while the values cast to int in GetHashCode use !=.
    /// </summary>
    public bool Equals(FontStyleGroup? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        if (!Equals(FontFamily, other.FontFamily)) return false;
        if (FontSize != other.FontSize) return false;
        if (FontWeight != other.FontWeight) return false;
        if (FontStyle != other.FontStyle) return false;
        if (FontStretch != other.FontStretch) return false;
        if (!LineHeight.Equals(other.LineHeight)) return false;
        if (!Equals(FontFeatureSettings, other.FontFeatureSettings)) return false;
        if (!Equals(FontVariationSettings, other.FontVariationSettings)) return false;
        if (FontVariantNumeric != other.FontVariantNumeric) return false;
        if (FontVariantCaps != other.FontVariantCaps) return false;
        if (FontKerning != other.FontKerning) return false;
        if (FontOpticalSizing != other.FontOpticalSizing) return false;
        if (WebkitFontSmoothing != other.WebkitFontSmoothing) return false;
        if (MozOsxFontSmoothing != other.MozOsxFontSmoothing) return false;
        return true;
    }
    public override bool Equals(object? obj) => obj is FontStyleGroup o && Equals(o);
    /// <summary>
    /// Hashes the fourteen properties in the same order Equals compares them, starting from 0.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 0;
        hash = HashCodeCompat.Combine(hash, FontFamily?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, FontSize.GetHashCode());
        hash = HashCodeCompat.Combine(hash, FontWeight.GetHashCode());
        hash = HashCodeCompat.Combine(hash, (int)FontStyle);
        hash = HashCodeCompat.Combine(hash, FontStretch.GetHashCode());
        hash = HashCodeCompat.Combine(hash, LineHeight.GetHashCode());
        hash = HashCodeCompat.Combine(hash, FontFeatureSettings?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, FontVariationSettings?.GetHashCode() ?? 0);
        hash = HashCodeCompat.Combine(hash, (int)FontVariantNumeric);
        hash = HashCodeCompat.Combine(hash, (int)FontVariantCaps);
        hash = HashCodeCompat.Combine(hash, (int)FontKerning);
        hash = HashCodeCompat.Combine(hash, (int)FontOpticalSizing);
        hash = HashCodeCompat.Combine(hash, (int)WebkitFontSmoothing);
        hash = HashCodeCompat.Combine(hash, (int)MozOsxFontSmoothing);
        return hash;
    }
}
