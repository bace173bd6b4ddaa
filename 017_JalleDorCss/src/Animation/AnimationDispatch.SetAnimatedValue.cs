/*
 * Writes one animated property value into a style builder and compares one property between two
 * computed styles, both routed by the numeric property id. SetAnimatedValue shifts the id right by
 * four bits, so each bucket method covers a range of sixteen consecutive id values and holds a
 * switch over just those. Within a bucket, every case converts the animated value with the
 * accessor that matches the property's type, reads the current value through the builder's
 * read-only group view, and reaches for the mutable group accessor only on a mismatch. The
 * equality methods are split into numbered methods in the same way, each a switch that throws for
 * ids outside its own set. GetGroup maps a group enum to the matching group object of a computed
 * style and returns it untyped.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Applies an <see cref="AnimatedValue"/> to a <see cref="StyleBuilder"/> by
/// <see cref="CssPropertyId"/>, and compares single property values of two
/// <see cref="ComputedStyle"/> instances. Dispatch is split into per-bucket
/// methods keyed by the upper bits of the property id.
/// </summary>
/// <remarks>
/// A property is only written (and its group only made mutable) when the new
/// value differs from the current one.
/// </remarks>
internal static partial class AnimationDispatch
{
    /// <summary>
    /// Compares one property of two computed styles, reading every value from TextGroup. The caller
    /// must pass one of the sixteen ids listed here: any other id throws
    /// ArgumentOutOfRangeException rather than returning false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_13(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        // Each case uses one of three forms: == directly on the two values, instance Equals called
        // on the first style's value, or static object.Equals(x, y). The static form tolerates
        // null on either side (true for two nulls, false for one) before delegating to
        // x.Equals(y).
        switch (id)
        {
            // TextShadow, Quotes and ListStyleImage go through static Equals, so a null on either
            // style is compared without being dereferenced.
            case CssPropertyId.TextShadow: return Equals(a.TextGroup.TextShadow, b.TextGroup.TextShadow);
            case CssPropertyId.TextUnderlineOffset: return a.TextGroup.TextUnderlineOffset.Equals(b.TextGroup.TextUnderlineOffset);
            case CssPropertyId.TextUnderlinePosition: return a.TextGroup.TextUnderlinePosition == b.TextGroup.TextUnderlinePosition;
            case CssPropertyId.Hyphens: return a.TextGroup.Hyphens == b.TextGroup.Hyphens;
            case CssPropertyId.WebkitTextFillColor: return a.TextGroup.WebkitTextFillColor.Equals(b.TextGroup.WebkitTextFillColor);
            case CssPropertyId.Quotes: return Equals(a.TextGroup.Quotes, b.TextGroup.Quotes);
            case CssPropertyId.ListStyleType: return a.TextGroup.ListStyleType.Equals(b.TextGroup.ListStyleType);
            case CssPropertyId.ListStylePosition: return a.TextGroup.ListStylePosition == b.TextGroup.ListStylePosition;
            case CssPropertyId.ListStyleImage: return Equals(a.TextGroup.ListStyleImage, b.TextGroup.ListStyleImage);
            case CssPropertyId.BorderCollapse: return a.TextGroup.BorderCollapse == b.TextGroup.BorderCollapse;
            case CssPropertyId.BorderSpacing: return a.TextGroup.BorderSpacing.Equals(b.TextGroup.BorderSpacing);
            case CssPropertyId.CaptionSide: return a.TextGroup.CaptionSide == b.TextGroup.CaptionSide;
            case CssPropertyId.EmptyCells: return a.TextGroup.EmptyCells == b.TextGroup.EmptyCells;
            case CssPropertyId.CaretColor: return a.TextGroup.CaretColor.Equals(b.TextGroup.CaretColor);
            case CssPropertyId.AccentColor: return a.TextGroup.AccentColor.Equals(b.TextGroup.AccentColor);
            case CssPropertyId.ScrollbarColor: return a.TextGroup.ScrollbarColor.Equals(b.TextGroup.ScrollbarColor);
            // Reached for any id that is not one of the sixteen cases above.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    /// <summary>
    /// Compares one property from an id set that spans three groups. The first five cases read
    /// TextGroup, the next three read InteractionGroup and the last five read BorderGroup, so if
    /// ownership of a property moves to another group, the matching case here must change with it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ValueEquals_14(ComputedStyle a, ComputedStyle b, CssPropertyId id)
    {
        switch (id)
        {
            case CssPropertyId.ColorScheme: return a.TextGroup.ColorScheme == b.TextGroup.ColorScheme;
            case CssPropertyId.Fill: return a.TextGroup.Fill.Equals(b.TextGroup.Fill);
            case CssPropertyId.Stroke: return a.TextGroup.Stroke.Equals(b.TextGroup.Stroke);
            case CssPropertyId.StrokeWidth: return a.TextGroup.StrokeWidth.Equals(b.TextGroup.StrokeWidth);
            case CssPropertyId.ForcedColorAdjust: return a.TextGroup.ForcedColorAdjust == b.TextGroup.ForcedColorAdjust;
            case CssPropertyId.Cursor: return a.InteractionGroup.Cursor == b.InteractionGroup.Cursor;
            case CssPropertyId.PointerEvents: return a.InteractionGroup.PointerEvents == b.InteractionGroup.PointerEvents;
            case CssPropertyId.InterpolateSize: return a.InteractionGroup.InterpolateSize == b.InteractionGroup.InterpolateSize;
            // BorderImageSource uses the null-tolerant static Equals, while the other border-image
            // values call Equals on the first style's value.
            case CssPropertyId.BorderImageSource: return Equals(a.BorderGroup.BorderImageSource, b.BorderGroup.BorderImageSource);
            case CssPropertyId.BorderImageSlice: return a.BorderGroup.BorderImageSlice.Equals(b.BorderGroup.BorderImageSlice);
            case CssPropertyId.BorderImageWidth: return a.BorderGroup.BorderImageWidth.Equals(b.BorderGroup.BorderImageWidth);
            case CssPropertyId.BorderImageOutset: return a.BorderGroup.BorderImageOutset.Equals(b.BorderGroup.BorderImageOutset);
            case CssPropertyId.BorderImageRepeat: return a.BorderGroup.BorderImageRepeat.Equals(b.BorderGroup.BorderImageRepeat);
            // Only the thirteen ids above are handled; every other id throws.
            default: throw new ArgumentOutOfRangeException(nameof(id));
        }
    }

    /// <summary>
    /// Looks up the typed group object identified by <paramref name="g"/>.
    /// </summary>
    public static object? GetGroup(ComputedStyle s, CssPropertyGroup g) => g switch
    {
        CssPropertyGroup.Box => s.BoxGroup,
        CssPropertyGroup.Position => s.PositionGroup,
        CssPropertyGroup.Flex => s.FlexGroup,
        CssPropertyGroup.Border => s.BorderGroup,
        CssPropertyGroup.Background => s.BackgroundGroup,
        CssPropertyGroup.Effects => s.EffectsGroup,
        CssPropertyGroup.Transform => s.TransformGroup,
        CssPropertyGroup.Animation => s.AnimationGroup,
        CssPropertyGroup.Behavior => s.BehaviorGroup,
        CssPropertyGroup.Font => s.FontGroup,
        CssPropertyGroup.Text => s.TextGroup,
        CssPropertyGroup.Interaction => s.InteractionGroup,
        _ => throw new ArgumentOutOfRangeException(nameof(g)),
    };

    /// <summary>
    /// Top-level entry point. It is marked for aggressive inlining, so a caller absorbs only the
    /// shift and the jump, while each bucket method is marked NoInlining and remains a separate
    /// call. The value is passed by read-only reference through both levels.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetAnimatedValue(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        // Converting to ushort before shifting gives a non-negative int, so the bucket computed
        // below can never be negative.
        ushort raw = (ushort)id;
        // Dropping the low four bits picks the bucket. For example, an id with value 35 (0x23)
        // gives 35 >> 4 = 2 and goes to SetAnimatedValue_2, and values 32 through 47 all share
        // that bucket.
        int group = raw >> 4;
        // Only buckets 0 through 14 have a case. An id whose bucket is 15 or higher matches
        // nothing, and the call returns without changing the builder.
        switch (group)
        {
            case 0:
                SetAnimatedValue_0(b, id, in value);
                break;
            case 1:
                SetAnimatedValue_1(b, id, in value);
                break;
            case 2:
                SetAnimatedValue_2(b, id, in value);
                break;
            case 3:
                SetAnimatedValue_3(b, id, in value);
                break;
            case 4:
                SetAnimatedValue_4(b, id, in value);
                break;
            case 5:
                SetAnimatedValue_5(b, id, in value);
                break;
            case 6:
                SetAnimatedValue_6(b, id, in value);
                break;
            case 7:
                SetAnimatedValue_7(b, id, in value);
                break;
            case 8:
                SetAnimatedValue_8(b, id, in value);
                break;
            case 9:
                SetAnimatedValue_9(b, id, in value);
                break;
            case 10:
                SetAnimatedValue_10(b, id, in value);
                break;
            case 11:
                SetAnimatedValue_11(b, id, in value);
                break;
            case 12:
                SetAnimatedValue_12(b, id, in value);
                break;
            case 13:
                SetAnimatedValue_13(b, id, in value);
                break;
            case 14:
                SetAnimatedValue_14(b, id, in value);
                break;
        }
    }

    /// <summary>
    /// First bucket: the Box-group display, sizing, margin and first two padding properties, plus
    /// two logical margin ids.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_0(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        // Each case converts with the accessor that matches the property's storage type: AsEnum
        // for keyword properties and AsSize for widths, heights and margins. Keyword values are
        // compared with !=, and structured values with Equals on the builder's current value.
        switch (id)
        {
            // ─── Box ───────────────────────────────────────────────────
            case CssPropertyId.Display:
                { var v = value.AsEnum<CssDisplay>(); if (b.Box.Display != v) b.MutableBox().Display = v; }
                break;
            case CssPropertyId.BoxSizing:
                { var v = value.AsEnum<CssBoxSizing>(); if (b.Box.BoxSizing != v) b.MutableBox().BoxSizing = v; }
                break;
            // Width through MarginLeft all read AsSize, so equality for these is whatever the size
            // type's Equals defines.
            case CssPropertyId.Width:
                { var v = value.AsSize(); if (!b.Box.Width.Equals(v)) b.MutableBox().Width = v; }
                break;
            case CssPropertyId.Height:
                { var v = value.AsSize(); if (!b.Box.Height.Equals(v)) b.MutableBox().Height = v; }
                break;
            case CssPropertyId.MinWidth:
                { var v = value.AsSize(); if (!b.Box.MinWidth.Equals(v)) b.MutableBox().MinWidth = v; }
                break;
            case CssPropertyId.MinHeight:
                { var v = value.AsSize(); if (!b.Box.MinHeight.Equals(v)) b.MutableBox().MinHeight = v; }
                break;
            case CssPropertyId.MaxWidth:
                { var v = value.AsSize(); if (!b.Box.MaxWidth.Equals(v)) b.MutableBox().MaxWidth = v; }
                break;
            case CssPropertyId.MaxHeight:
                { var v = value.AsSize(); if (!b.Box.MaxHeight.Equals(v)) b.MutableBox().MaxHeight = v; }
                break;
            case CssPropertyId.MarginTop:
                { var v = value.AsSize(); if (!b.Box.MarginTop.Equals(v)) b.MutableBox().MarginTop = v; }
                break;
            case CssPropertyId.MarginRight:
                { var v = value.AsSize(); if (!b.Box.MarginRight.Equals(v)) b.MutableBox().MarginRight = v; }
                break;
            case CssPropertyId.MarginBottom:
                { var v = value.AsSize(); if (!b.Box.MarginBottom.Equals(v)) b.MutableBox().MarginBottom = v; }
                break;
            case CssPropertyId.MarginLeft:
                { var v = value.AsSize(); if (!b.Box.MarginLeft.Equals(v)) b.MutableBox().MarginLeft = v; }
                break;
            // Paddings use AsLengthPercentage, unlike the margins above, which use AsSize. The
            // builder's property type must match what each accessor returns.
            case CssPropertyId.PaddingTop:
                { var v = value.AsLengthPercentage(); if (!b.Box.PaddingTop.Equals(v)) b.MutableBox().PaddingTop = v; }
                break;
            case CssPropertyId.PaddingRight:
                { var v = value.AsLengthPercentage(); if (!b.Box.PaddingRight.Equals(v)) b.MutableBox().PaddingRight = v; }
                break;
            // ─── Logical box edges ──────────────────────────────────────
            case CssPropertyId.MarginInlineStart:
            // MarginInlineStart and MarginInlineEnd share one case with no body: the value is
            // accepted and nothing is written to the builder.
            case CssPropertyId.MarginInlineEnd:
                break;
        }
    }

    /// <summary>
    /// Second bucket: the remaining Box properties, from the last two paddings through the counter
    /// lists, plus two logical padding ids.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_1(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            // ─── Box rest ───────────────────────────────────────────────
            case CssPropertyId.PaddingBottom:
                { var v = value.AsLengthPercentage(); if (!b.Box.PaddingBottom.Equals(v)) b.MutableBox().PaddingBottom = v; }
                break;
            case CssPropertyId.PaddingLeft:
                { var v = value.AsLengthPercentage(); if (!b.Box.PaddingLeft.Equals(v)) b.MutableBox().PaddingLeft = v; }
                break;
            // Overflow is stored separately for each axis, so animating OverflowX never touches
            // OverflowY, and the reverse.
            case CssPropertyId.OverflowX:
                { var v = value.AsEnum<CssOverflow>(); if (b.Box.OverflowX != v) b.MutableBox().OverflowX = v; }
                break;
            case CssPropertyId.OverflowY:
                { var v = value.AsEnum<CssOverflow>(); if (b.Box.OverflowY != v) b.MutableBox().OverflowY = v; }
                break;
            // AspectRatio and VerticalAlign have their own accessors and are compared with Equals,
            // not with !=.
            case CssPropertyId.AspectRatio:
                { var v = value.AsAspectRatio(); if (!b.Box.AspectRatio.Equals(v)) b.MutableBox().AspectRatio = v; }
                break;
            case CssPropertyId.VerticalAlign:
                { var v = value.AsVerticalAlign(); if (!b.Box.VerticalAlign.Equals(v)) b.MutableBox().VerticalAlign = v; }
                break;
            case CssPropertyId.FieldSizing:
                { var v = value.AsEnum<CssFieldSizing>(); if (b.Box.FieldSizing != v) b.MutableBox().FieldSizing = v; }
                break;
            case CssPropertyId.ContainerType:
                { var v = value.AsEnum<CssContainerType>(); if (b.Box.ContainerType != v) b.MutableBox().ContainerType = v; }
                break;
            // Class-valued properties such as ContainerName, Content and the counter lists use
            // AsClass with static Equals. A null current or new value therefore compares without
            // throwing, and two nulls count as equal and skip the write.
            case CssPropertyId.ContainerName:
                { var v = value.AsClass<CssList<string>>(); if (!Equals(b.Box.ContainerName, v)) b.MutableBox().ContainerName = v; }
                break;
            // WebkitLineClamp is read as a plain int and compared with !=.
            case CssPropertyId.WebkitLineClamp:
                { var v = value.AsInt(); if (b.Box.WebkitLineClamp != v) b.MutableBox().WebkitLineClamp = v; }
                break;
            case CssPropertyId.WebkitBoxOrient:
                { var v = value.AsEnum<CssBoxOrient>(); if (b.Box.WebkitBoxOrient != v) b.MutableBox().WebkitBoxOrient = v; }
                break;
            case CssPropertyId.Content:
                { var v = value.AsClass<CssContent>(); if (!Equals(b.Box.Content, v)) b.MutableBox().Content = v; }
                break;
            case CssPropertyId.CounterReset:
                { var v = value.AsClass<CssCounterList>(); if (!Equals(b.Box.CounterReset, v)) b.MutableBox().CounterReset = v; }
                break;
            case CssPropertyId.CounterIncrement:
                { var v = value.AsClass<CssCounterList>(); if (!Equals(b.Box.CounterIncrement, v)) b.MutableBox().CounterIncrement = v; }
                break;
            // ─── Logical box rest ───────────────────────────────────────
            case CssPropertyId.PaddingInlineStart:
            // PaddingInlineStart and PaddingInlineEnd share one case that writes nothing.
            case CssPropertyId.PaddingInlineEnd:
                break;
        }
    }

    /// <summary>
    /// Third bucket: the last Box keywords, the whole Position group and the first two Flex-group
    /// keywords. A single bucket can therefore touch three builder groups, each through its own
    /// Mutable accessor, and only when that group's own value differs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_2(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            // CounterSet is a class value like the other counter lists, so its comparison uses the
            // null-tolerant static Equals.
            case CssPropertyId.CounterSet:
                { var v = value.AsClass<CssCounterList>(); if (!Equals(b.Box.CounterSet, v)) b.MutableBox().CounterSet = v; }
                break;
            case CssPropertyId.TableLayout:
                { var v = value.AsEnum<CssTableLayout>(); if (b.Box.TableLayout != v) b.MutableBox().TableLayout = v; }
                break;
            case CssPropertyId.Appearance:
                { var v = value.AsEnum<CssAppearance>(); if (b.Box.Appearance != v) b.MutableBox().Appearance = v; }
                break;
            case CssPropertyId.Resize:
                { var v = value.AsEnum<CssResize>(); if (b.Box.Resize != v) b.MutableBox().Resize = v; }
                break;
            case CssPropertyId.Contain:
                { var v = value.AsEnum<CssContain>(); if (b.Box.Contain != v) b.MutableBox().Contain = v; }
                break;
            // ─── Position group ─────────────────────────────────────────
            case CssPropertyId.Position:
                { var v = value.AsEnum<CssPosition>(); if (b.Position.Position != v) b.MutablePosition().Position = v; }
                break;
            // The inset properties read AsSize, the same as the Box widths, and compare with
            // Equals.
            case CssPropertyId.Top:
                { var v = value.AsSize(); if (!b.Position.Top.Equals(v)) b.MutablePosition().Top = v; }
                break;
            case CssPropertyId.Right:
                { var v = value.AsSize(); if (!b.Position.Right.Equals(v)) b.MutablePosition().Right = v; }
                break;
            case CssPropertyId.Bottom:
                { var v = value.AsSize(); if (!b.Position.Bottom.Equals(v)) b.MutablePosition().Bottom = v; }
                break;
            case CssPropertyId.Left:
                { var v = value.AsSize(); if (!b.Position.Left.Equals(v)) b.MutablePosition().Left = v; }
                break;
            // ZIndex uses AsIntegerOrAuto and Equals, so an auto value and a number are compared
            // by that type's own equality.
            case CssPropertyId.ZIndex:
                { var v = value.AsIntegerOrAuto(); if (!b.Position.ZIndex.Equals(v)) b.MutablePosition().ZIndex = v; }
                break;
            case CssPropertyId.Isolation:
                { var v = value.AsEnum<CssIsolation>(); if (b.Position.Isolation != v) b.MutablePosition().Isolation = v; }
                break;
            // From here on, cases write the Flex group through MutableFlex, even though this
            // bucket began with Box and Position properties.
            case CssPropertyId.FlexDirection:
                { var v = value.AsEnum<CssFlexDirection>(); if (b.Flex.FlexDirection != v) b.MutableFlex().FlexDirection = v; }
                break;
            case CssPropertyId.FlexWrap:
                { var v = value.AsEnum<CssFlexWrap>(); if (b.Flex.FlexWrap != v) b.MutableFlex().FlexWrap = v; }
                break;
            // InsetInlineStart and InsetInlineEnd share one case that writes nothing.
            case CssPropertyId.InsetInlineStart:
            case CssPropertyId.InsetInlineEnd:
                break;
        }
    }

    /// <summary>
    /// Fourth bucket: sixteen Flex-group cases covering flex factors, basis, alignment, gaps, order
    /// and grid templates. All of them write through MutableFlex.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetAnimatedValue_3(StyleBuilder b, CssPropertyId id, in AnimatedValue value)
    {
        switch (id)
        {
            // FlexGrow and FlexShrink come from AsFloat and are compared with != exactly, so any
            // bitwise-different value, however close, triggers a write.
            case CssPropertyId.FlexGrow:
                { var v = value.AsFloat(); if (b.Flex.FlexGrow != v) b.MutableFlex().FlexGrow = v; }
                break;
            case CssPropertyId.FlexShrink:
                { var v = value.AsFloat(); if (b.Flex.FlexShrink != v) b.MutableFlex().FlexShrink = v; }
                break;
            // FlexBasis reads AsSize, like the Box widths, so it goes through the size type's
            // Equals.
            case CssPropertyId.FlexBasis:
                { var v = value.AsSize(); if (!b.Flex.FlexBasis.Equals(v)) b.MutableFlex().FlexBasis = v; }
                break;
            case CssPropertyId.JustifyContent:
                { var v = value.AsEnum<CssJustifyContent>(); if (b.Flex.JustifyContent != v) b.MutableFlex().JustifyContent = v; }
                break;
            case CssPropertyId.AlignItems:
                { var v = value.AsEnum<CssAlignItems>(); if (b.Flex.AlignItems != v) b.MutableFlex().AlignItems = v; }
                break;
            case CssPropertyId.AlignSelf:
                { var v = value.AsEnum<CssAlignSelf>(); if (b.Flex.AlignSelf != v) b.MutableFlex().AlignSelf = v; }
                break;
            case CssPropertyId.AlignContent:
                { var v = value.AsEnum<CssAlignContent>(); if (b.Flex.AlignContent != v) b.MutableFlex().AlignContent = v; }
                break;
            // RowGap and ColumnGap are also sizes, compared with Equals.
            case CssPropertyId.RowGap:
                { var v = value.AsSize(); if (!b.Flex.RowGap.Equals(v)) b.MutableFlex().RowGap = v; }
                break;
            case CssPropertyId.ColumnGap:
                { var v = value.AsSize(); if (!b.Flex.ColumnGap.Equals(v)) b.MutableFlex().ColumnGap = v; }
                break;
            // Order is read as an int and compared with !=.
            case CssPropertyId.Order:
                { var v = value.AsInt(); if (b.Flex.Order != v) b.MutableFlex().Order = v; }
                break;
            case CssPropertyId.JustifyItems:
                { var v = value.AsEnum<CssJustifyItems>(); if (b.Flex.JustifyItems != v) b.MutableFlex().JustifyItems = v; }
                break;
            case CssPropertyId.JustifySelf:
                { var v = value.AsEnum<CssJustifySelf>(); if (b.Flex.JustifySelf != v) b.MutableFlex().JustifySelf = v; }
                break;
            // Grid track lists and template areas are class values compared with static Equals, so
            // null entries are tolerated. GridTemplateColumns, GridTemplateRows and
            // GridAutoColumns share the track-list type, while GridTemplateAreas has its own.
            case CssPropertyId.GridTemplateColumns:
                { var v = value.AsClass<CssGridTrackList>(); if (!Equals(b.Flex.GridTemplateColumns, v)) b.MutableFlex().GridTemplateColumns = v; }
                break;
            case CssPropertyId.GridTemplateRows:
                { var v = value.AsClass<CssGridTrackList>(); if (!Equals(b.Flex.GridTemplateRows, v)) b.MutableFlex().GridTemplateRows = v; }
                break;
            case CssPropertyId.GridTemplateAreas:
                { var v = value.AsClass<CssGridTemplateAreas>(); if (!Equals(b.Flex.GridTemplateAreas, v)) b.MutableFlex().GridTemplateAreas = v; }
                break;
            case CssPropertyId.GridAutoColumns:
                { var v = value.AsClass<CssGridTrackList>(); if (!Equals(b.Flex.GridAutoColumns, v)) b.MutableFlex().GridAutoColumns = v; }
                break;
        }
    }
}
