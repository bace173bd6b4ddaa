/*
 * Reads one property's current value out of a ComputedStyle and wraps it as an AnimatedValue, so
 * animation code can fetch any supported property through a single entry point keyed by
 * CssPropertyId. GetAnimatedValue picks a bucket from the id's numeric value and forwards to the
 * slice method for that bucket. Each slice is a switch expression that reads one field from one of
 * ComputedStyle's property groups and passes it to an AnimatedValue constructor or factory. The
 * class holds no state of its own. An id that no bucket or slice case covers ends in
 * ArgumentOutOfRangeException.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Property->AnimatedValue extraction switch. Outlined into 15 range-slice methods to
/// keep the dispatcher small enough to inline.
/// </summary>
internal static partial class AnimationDispatch
{
    /// <summary>
    /// Divides the id's value by sixteen to choose a slice, so each slice method owns sixteen
    /// consecutive enum values. For example, an id whose value is 37 gives 37 &gt;&gt; 4 = 2 and
    /// goes to GetAnimatedValue_2, which then matches the exact id. This only works while the
    /// CssPropertyId numbering places each property inside the sixteen-value range of the slice
    /// that lists it; reordering or inserting enum members without moving cases makes the affected
    /// ids throw.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static AnimatedValue GetAnimatedValue(ComputedStyle s, CssPropertyId id)
    {
        // The cast to ushort comes before the shift, so the bucket is taken from the low sixteen
        // bits of the id's value.
        switch ((ushort)id >> 4)
        {
        // Every case has the same shape: it passes both arguments through unchanged and returns
        // the slice's result directly, so the dispatcher adds no conversion of its own.
        case 0:  return GetAnimatedValue_0(s, id);
        case 1:  return GetAnimatedValue_1(s, id);
        case 2:  return GetAnimatedValue_2(s, id);
        case 3:  return GetAnimatedValue_3(s, id);
        case 4:  return GetAnimatedValue_4(s, id);
        case 5:  return GetAnimatedValue_5(s, id);
        case 6:  return GetAnimatedValue_6(s, id);
        case 7:  return GetAnimatedValue_7(s, id);
        case 8:  return GetAnimatedValue_8(s, id);
        case 9:  return GetAnimatedValue_9(s, id);
        case 10: return GetAnimatedValue_10(s, id);
        case 11: return GetAnimatedValue_11(s, id);
        case 12: return GetAnimatedValue_12(s, id);
        case 13: return GetAnimatedValue_13(s, id);
        case 14: return GetAnimatedValue_14(s, id);
        // Buckets 15 and above have no slice, so any id whose value is 240 or more after the cast
        // throws here, before any field of the style is read.
        default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    /// <summary>
    /// Slice for bucket 0. It reads only BoxGroup fields. Display and BoxSizing go through
    /// FromEnum, while sizes, margins and the first two paddings use the constructor overload that
    /// the compiler picks from each field's static type. An id that lands in this bucket but
    /// matches none of the cases throws, as in every slice.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_0(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.Display => AnimatedValue.FromEnum(s.BoxGroup.Display),
        CssPropertyId.BoxSizing => AnimatedValue.FromEnum(s.BoxGroup.BoxSizing),
        CssPropertyId.Width => new AnimatedValue(s.BoxGroup.Width),
        CssPropertyId.Height => new AnimatedValue(s.BoxGroup.Height),
        CssPropertyId.MinWidth => new AnimatedValue(s.BoxGroup.MinWidth),
        CssPropertyId.MinHeight => new AnimatedValue(s.BoxGroup.MinHeight),
        CssPropertyId.MaxWidth => new AnimatedValue(s.BoxGroup.MaxWidth),
        CssPropertyId.MaxHeight => new AnimatedValue(s.BoxGroup.MaxHeight),
        CssPropertyId.MarginTop => new AnimatedValue(s.BoxGroup.MarginTop),
        CssPropertyId.MarginRight => new AnimatedValue(s.BoxGroup.MarginRight),
        CssPropertyId.MarginBottom => new AnimatedValue(s.BoxGroup.MarginBottom),
        CssPropertyId.MarginLeft => new AnimatedValue(s.BoxGroup.MarginLeft),
        CssPropertyId.PaddingTop => new AnimatedValue(s.BoxGroup.PaddingTop),
        CssPropertyId.PaddingRight => new AnimatedValue(s.BoxGroup.PaddingRight),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 1, still reading BoxGroup, which continues from bucket 0 with the remaining
    /// paddings. ContainerName, Content and the counter properties are wrapped with FromClass, the
    /// overflow and orientation fields with FromEnum, and the rest through the constructor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_1(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.PaddingBottom => new AnimatedValue(s.BoxGroup.PaddingBottom),
        CssPropertyId.PaddingLeft => new AnimatedValue(s.BoxGroup.PaddingLeft),
        CssPropertyId.OverflowX => AnimatedValue.FromEnum(s.BoxGroup.OverflowX),
        CssPropertyId.OverflowY => AnimatedValue.FromEnum(s.BoxGroup.OverflowY),
        CssPropertyId.AspectRatio => new AnimatedValue(s.BoxGroup.AspectRatio),
        CssPropertyId.VerticalAlign => new AnimatedValue(s.BoxGroup.VerticalAlign),
        CssPropertyId.FieldSizing => AnimatedValue.FromEnum(s.BoxGroup.FieldSizing),
        CssPropertyId.ContainerType => AnimatedValue.FromEnum(s.BoxGroup.ContainerType),
        CssPropertyId.ContainerName => AnimatedValue.FromClass(s.BoxGroup.ContainerName),
        CssPropertyId.WebkitLineClamp => new AnimatedValue(s.BoxGroup.WebkitLineClamp),
        CssPropertyId.WebkitBoxOrient => AnimatedValue.FromEnum(s.BoxGroup.WebkitBoxOrient),
        CssPropertyId.Content => AnimatedValue.FromClass(s.BoxGroup.Content),
        CssPropertyId.CounterReset => AnimatedValue.FromClass(s.BoxGroup.CounterReset),
        CssPropertyId.CounterIncrement => AnimatedValue.FromClass(s.BoxGroup.CounterIncrement),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 2. It crosses three groups: the last BoxGroup fields, then every
    /// PositionGroup field listed here, then the first FlexGroup fields. The group a field comes
    /// from does not depend on the bucket. Only the enum ordering decides which slice holds a
    /// property.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_2(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.CounterSet => AnimatedValue.FromClass(s.BoxGroup.CounterSet),
        CssPropertyId.TableLayout => AnimatedValue.FromEnum(s.BoxGroup.TableLayout),
        CssPropertyId.Appearance => AnimatedValue.FromEnum(s.BoxGroup.Appearance),
        CssPropertyId.Resize => AnimatedValue.FromEnum(s.BoxGroup.Resize),
        CssPropertyId.Contain => AnimatedValue.FromEnum(s.BoxGroup.Contain),
        CssPropertyId.Position => AnimatedValue.FromEnum(s.PositionGroup.Position),
        CssPropertyId.Top => new AnimatedValue(s.PositionGroup.Top),
        CssPropertyId.Right => new AnimatedValue(s.PositionGroup.Right),
        CssPropertyId.Bottom => new AnimatedValue(s.PositionGroup.Bottom),
        CssPropertyId.Left => new AnimatedValue(s.PositionGroup.Left),
        CssPropertyId.ZIndex => new AnimatedValue(s.PositionGroup.ZIndex),
        CssPropertyId.Isolation => AnimatedValue.FromEnum(s.PositionGroup.Isolation),
        CssPropertyId.FlexDirection => AnimatedValue.FromEnum(s.FlexGroup.FlexDirection),
        CssPropertyId.FlexWrap => AnimatedValue.FromEnum(s.FlexGroup.FlexWrap),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 3, reading FlexGroup only. That group also carries the grid template and
    /// grid auto-size fields, which are wrapped with FromClass. Flex factors, basis, gaps and order
    /// use the constructor, and the alignment fields use FromEnum.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_3(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.FlexGrow => new AnimatedValue(s.FlexGroup.FlexGrow),
        CssPropertyId.FlexShrink => new AnimatedValue(s.FlexGroup.FlexShrink),
        CssPropertyId.FlexBasis => new AnimatedValue(s.FlexGroup.FlexBasis),
        CssPropertyId.JustifyContent => AnimatedValue.FromEnum(s.FlexGroup.JustifyContent),
        CssPropertyId.AlignItems => AnimatedValue.FromEnum(s.FlexGroup.AlignItems),
        CssPropertyId.AlignSelf => AnimatedValue.FromEnum(s.FlexGroup.AlignSelf),
        CssPropertyId.AlignContent => AnimatedValue.FromEnum(s.FlexGroup.AlignContent),
        CssPropertyId.RowGap => new AnimatedValue(s.FlexGroup.RowGap),
        CssPropertyId.ColumnGap => new AnimatedValue(s.FlexGroup.ColumnGap),
        CssPropertyId.Order => new AnimatedValue(s.FlexGroup.Order),
        CssPropertyId.JustifyItems => AnimatedValue.FromEnum(s.FlexGroup.JustifyItems),
        CssPropertyId.JustifySelf => AnimatedValue.FromEnum(s.FlexGroup.JustifySelf),
        CssPropertyId.GridTemplateColumns => AnimatedValue.FromClass(s.FlexGroup.GridTemplateColumns),
        CssPropertyId.GridTemplateRows => AnimatedValue.FromClass(s.FlexGroup.GridTemplateRows),
        CssPropertyId.GridTemplateAreas => AnimatedValue.FromClass(s.FlexGroup.GridTemplateAreas),
        CssPropertyId.GridAutoColumns => AnimatedValue.FromClass(s.FlexGroup.GridAutoColumns),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 4. The four grid line placements are the only cases in the shown slices
    /// that use FromStructFallback. The slice then moves to BorderGroup, where widths and colors
    /// use the constructor and the per-side styles use FromEnum. The remaining two border colors
    /// continue in bucket 5.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_4(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.GridAutoRows => AnimatedValue.FromClass(s.FlexGroup.GridAutoRows),
        CssPropertyId.GridAutoFlow => AnimatedValue.FromEnum(s.FlexGroup.GridAutoFlow),
        CssPropertyId.GridRowStart => AnimatedValue.FromStructFallback(s.FlexGroup.GridRowStart),
        CssPropertyId.GridRowEnd => AnimatedValue.FromStructFallback(s.FlexGroup.GridRowEnd),
        CssPropertyId.GridColumnStart => AnimatedValue.FromStructFallback(s.FlexGroup.GridColumnStart),
        CssPropertyId.GridColumnEnd => AnimatedValue.FromStructFallback(s.FlexGroup.GridColumnEnd),
        CssPropertyId.BorderTopWidth => new AnimatedValue(s.BorderGroup.BorderTopWidth),
        CssPropertyId.BorderRightWidth => new AnimatedValue(s.BorderGroup.BorderRightWidth),
        CssPropertyId.BorderBottomWidth => new AnimatedValue(s.BorderGroup.BorderBottomWidth),
        CssPropertyId.BorderLeftWidth => new AnimatedValue(s.BorderGroup.BorderLeftWidth),
        CssPropertyId.BorderTopStyle => AnimatedValue.FromEnum(s.BorderGroup.BorderTopStyle),
        CssPropertyId.BorderRightStyle => AnimatedValue.FromEnum(s.BorderGroup.BorderRightStyle),
        CssPropertyId.BorderBottomStyle => AnimatedValue.FromEnum(s.BorderGroup.BorderBottomStyle),
        CssPropertyId.BorderLeftStyle => AnimatedValue.FromEnum(s.BorderGroup.BorderLeftStyle),
        CssPropertyId.BorderTopColor => new AnimatedValue(s.BorderGroup.BorderTopColor),
        CssPropertyId.BorderRightColor => new AnimatedValue(s.BorderGroup.BorderRightColor),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 5, covering the last two border colors and the four corner radii from
    /// BorderGroup, all through the constructor. It has only six cases, so any other id whose value
    /// falls in this range throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_5(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.BorderBottomColor => new AnimatedValue(s.BorderGroup.BorderBottomColor),
        CssPropertyId.BorderLeftColor => new AnimatedValue(s.BorderGroup.BorderLeftColor),
        CssPropertyId.BorderTopLeftRadius => new AnimatedValue(s.BorderGroup.BorderTopLeftRadius),
        CssPropertyId.BorderTopRightRadius => new AnimatedValue(s.BorderGroup.BorderTopRightRadius),
        CssPropertyId.BorderBottomRightRadius => new AnimatedValue(s.BorderGroup.BorderBottomRightRadius),
        CssPropertyId.BorderBottomLeftRadius => new AnimatedValue(s.BorderGroup.BorderBottomLeftRadius),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 6. It reads BackgroundGroup and then EffectsGroup. Apart from
    /// BackgroundColor, every background field here is passed to FromClass. Opacity and the outline
    /// width and color use the constructor, and TextOverflow and OutlineStyle use FromEnum.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_6(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.BackgroundColor => new AnimatedValue(s.BackgroundGroup.BackgroundColor),
        CssPropertyId.BackgroundImage => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundImage),
        CssPropertyId.BackgroundBlendMode => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundBlendMode),
        CssPropertyId.BackgroundPositionX => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundPositionX),
        CssPropertyId.BackgroundPositionY => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundPositionY),
        CssPropertyId.BackgroundSize => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundSize),
        CssPropertyId.BackgroundRepeat => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundRepeat),
        CssPropertyId.BackgroundAttachment => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundAttachment),
        CssPropertyId.BackgroundOrigin => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundOrigin),
        CssPropertyId.BackgroundClip => AnimatedValue.FromClass(s.BackgroundGroup.BackgroundClip),
        CssPropertyId.Opacity => new AnimatedValue(s.EffectsGroup.Opacity),
        CssPropertyId.BoxShadow => AnimatedValue.FromClass(s.EffectsGroup.BoxShadow),
        CssPropertyId.TextOverflow => AnimatedValue.FromEnum(s.EffectsGroup.TextOverflow),
        CssPropertyId.OutlineWidth => new AnimatedValue(s.EffectsGroup.OutlineWidth),
        CssPropertyId.OutlineStyle => AnimatedValue.FromEnum(s.EffectsGroup.OutlineStyle),
        CssPropertyId.OutlineColor => new AnimatedValue(s.EffectsGroup.OutlineColor),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 7, reading EffectsGroup only. It covers outline offset, object fit and
    /// position, filters, clip path, blend mode, text decoration and the first mask properties.
    /// Reference-valued fields such as Filter and the mask layers go through FromClass.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_7(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.OutlineOffset => new AnimatedValue(s.EffectsGroup.OutlineOffset),
        CssPropertyId.ObjectFit => AnimatedValue.FromEnum(s.EffectsGroup.ObjectFit),
        CssPropertyId.ObjectPosition => new AnimatedValue(s.EffectsGroup.ObjectPosition),
        CssPropertyId.Filter => AnimatedValue.FromClass(s.EffectsGroup.Filter),
        CssPropertyId.BackdropFilter => AnimatedValue.FromClass(s.EffectsGroup.BackdropFilter),
        CssPropertyId.ClipPath => AnimatedValue.FromClass(s.EffectsGroup.ClipPath),
        CssPropertyId.MixBlendMode => AnimatedValue.FromEnum(s.EffectsGroup.MixBlendMode),
        CssPropertyId.TextDecorationLine => AnimatedValue.FromEnum(s.EffectsGroup.TextDecorationLine),
        CssPropertyId.TextDecorationStyle => AnimatedValue.FromEnum(s.EffectsGroup.TextDecorationStyle),
        CssPropertyId.TextDecorationColor => new AnimatedValue(s.EffectsGroup.TextDecorationColor),
        CssPropertyId.TextDecorationThickness => new AnimatedValue(s.EffectsGroup.TextDecorationThickness),
        CssPropertyId.MaskImage => AnimatedValue.FromClass(s.EffectsGroup.MaskImage),
        CssPropertyId.MaskMode => AnimatedValue.FromClass(s.EffectsGroup.MaskMode),
        CssPropertyId.MaskRepeat => AnimatedValue.FromClass(s.EffectsGroup.MaskRepeat),
        CssPropertyId.MaskPosition => AnimatedValue.FromClass(s.EffectsGroup.MaskPosition),
        CssPropertyId.MaskClip => AnimatedValue.FromClass(s.EffectsGroup.MaskClip),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    /// <summary>
    /// Slice for bucket 8. It reads the last EffectsGroup mask fields, then TransformGroup, then
    /// the first AnimationGroup fields. Transform is wrapped with FromClass, while the individual
    /// translate, rotate, scale, perspective and origin fields use the constructor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static AnimatedValue GetAnimatedValue_8(ComputedStyle s, CssPropertyId id) => id switch
    {
        CssPropertyId.MaskOrigin => AnimatedValue.FromClass(s.EffectsGroup.MaskOrigin),
        CssPropertyId.MaskSize => AnimatedValue.FromClass(s.EffectsGroup.MaskSize),
        CssPropertyId.MaskComposite => AnimatedValue.FromClass(s.EffectsGroup.MaskComposite),
        CssPropertyId.MaskType => AnimatedValue.FromEnum(s.EffectsGroup.MaskType),
        CssPropertyId.Transform => AnimatedValue.FromClass(s.TransformGroup.Transform),
        CssPropertyId.TransformOrigin => new AnimatedValue(s.TransformGroup.TransformOrigin),
        CssPropertyId.TransformBox => AnimatedValue.FromEnum(s.TransformGroup.TransformBox),
        CssPropertyId.Translate => new AnimatedValue(s.TransformGroup.Translate),
        CssPropertyId.Rotate => new AnimatedValue(s.TransformGroup.Rotate),
        CssPropertyId.Scale => new AnimatedValue(s.TransformGroup.Scale),
        CssPropertyId.Perspective => new AnimatedValue(s.TransformGroup.Perspective),
        CssPropertyId.PerspectiveOrigin => new AnimatedValue(s.TransformGroup.PerspectiveOrigin),
        CssPropertyId.BackfaceVisibility => AnimatedValue.FromEnum(s.TransformGroup.BackfaceVisibility),
        CssPropertyId.TransformStyle => AnimatedValue.FromEnum(s.TransformGroup.TransformStyle),
        CssPropertyId.TransitionProperty => AnimatedValue.FromClass(s.AnimationGroup.TransitionProperty),
        CssPropertyId.TransitionDuration => AnimatedValue.FromClass(s.AnimationGroup.TransitionDuration),
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };
}
