/*
 * Turns the component values of one CSS declaration into typed property values and appends them to
 * a caller-supplied list. ParseDeclaration resolves the property name, then hands the value to
 * TryParseValue. That method checks, in order, for a lone CSS-wide keyword, for var()/env()/attr()
 * references, for a shorthand and finally for a longhand. Shorthands go to ParseShorthand and the
 * Shorthands helpers; longhands go through ParseLonghandCore, which maps each property id to one
 * parser. The class holds no state: every call works only on its arguments, and results accumulate
 * in the shared output list, while failures are reported through the optional diagnostics list.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// 把属性的 specified value 解析成强类型 <see cref="CssValue"/>。
/// 长写属性 <see cref="ParseLonghand(CssPropertyId, CssComponentValue)"/>：
/// 整体消费；多余组件值或非法值返回 <c>null</c>。合取属性
/// <see cref="ParseShorthand"/>：一个声明产出多条展开的长写值。
/// </summary>
internal static class PropertyParsers
{
    /// <summary>
    /// Overload for a full declaration value: wraps the component list in a reader positioned at
    /// its first item, then shares the same dispatch as the single-component overload, so both
    /// apply identical rules and the same whole-input check.
    /// </summary>
    public static CssValue? ParseLonghand(CssPropertyId id, IReadOnlyList<CssComponentValue> value)
    {
        // The reader is a local value passed by ref below, so the chosen parser advances this very
        // instance and the end check in the core sees how far it got.
        var r = new ValueReader(value);
        // Returns null when the id has no longhand parser, the parser rejects the value, or
        // components remain after parsing.
        return ParseLonghandCore(id, ref r);
    }

    /// <summary>
    /// Overload for a value that is a single component, such as one argument pulled out of a larger
    /// value; the reader starts over just that one item.
    /// </summary>
    public static CssValue? ParseLonghand(CssPropertyId id, CssComponentValue single)
    {
        // Same reader setup as the list overload, but over one component, so at most one item can
        // be consumed before the end check.
        var r = new ValueReader(single);
        // Shares the list overload's dispatch, so a single component is held to the same rules and
        // the same must-consume-everything check.
        return ParseLonghandCore(id, ref r);
    }

    /// <summary>
    /// Core of longhand parsing: picks the parser for the id, lets it consume from the shared
    /// reader, then accepts the result only if the reader is exhausted. Shorthand ids are not in
    /// the table and fall to the default arm, so they always yield null here.
    /// </summary>
    private static CssValue? ParseLonghandCore(CssPropertyId id, ref ValueReader r)
    {
        // Each arm calls exactly one parser; properties of the same shape share a parser and
        // differ only in flags or keyword table. Width, Height and the Min sizes pass AllowAuto,
        // while MaxWidth and MaxHeight pass AllowNone in its place; margins and insets pass no
        // NonNegative flag, whereas paddings do. List-valued keyword properties use
        // AnimationParsers.KeywordList with a lambda that casts the table index to the matching
        // enum, so the table order has to line up with that enum. Any id not listed hits the
        // default arm and yields null.
        CssValue? v = id switch
        {
            CssPropertyId.Display            => ValueParsers.Keyword(ref r, KeywordTables.CssDisplay),
            CssPropertyId.BoxSizing          => ValueParsers.Keyword(ref r, KeywordTables.CssBoxSizing),

            CssPropertyId.Width    => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.AllowIntrinsic | ValueFlags.NonNegative),
            CssPropertyId.Height   => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.AllowIntrinsic | ValueFlags.NonNegative),
            CssPropertyId.MinWidth => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.AllowIntrinsic | ValueFlags.NonNegative),
            CssPropertyId.MinHeight=> ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.AllowIntrinsic | ValueFlags.NonNegative),
            CssPropertyId.MaxWidth => ValueParsers.Size(ref r, ValueFlags.AllowNone | ValueFlags.AllowIntrinsic | ValueFlags.NonNegative),
            CssPropertyId.MaxHeight=> ValueParsers.Size(ref r, ValueFlags.AllowNone | ValueFlags.AllowIntrinsic | ValueFlags.NonNegative),

            CssPropertyId.MarginTop        => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.MarginRight      => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.MarginBottom     => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.MarginLeft       => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.MarginInlineStart => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.MarginInlineEnd   => ValueParsers.Size(ref r, ValueFlags.AllowAuto),

            CssPropertyId.PaddingTop        => ValueParsers.LengthPercentage(ref r, ValueFlags.NonNegative),
            CssPropertyId.PaddingRight      => ValueParsers.LengthPercentage(ref r, ValueFlags.NonNegative),
            CssPropertyId.PaddingBottom     => ValueParsers.LengthPercentage(ref r, ValueFlags.NonNegative),
            CssPropertyId.PaddingLeft       => ValueParsers.LengthPercentage(ref r, ValueFlags.NonNegative),
            CssPropertyId.PaddingInlineStart => ValueParsers.LengthPercentage(ref r, ValueFlags.NonNegative),
            CssPropertyId.PaddingInlineEnd   => ValueParsers.LengthPercentage(ref r, ValueFlags.NonNegative),

            CssPropertyId.OverflowX          => ValueParsers.Keyword(ref r, KeywordTables.CssOverflow),
            CssPropertyId.OverflowY          => ValueParsers.Keyword(ref r, KeywordTables.CssOverflow),
            CssPropertyId.AspectRatio        => ValueParsers.AspectRatio(ref r),
            CssPropertyId.VerticalAlign      => TextParsers.VerticalAlign(ref r),
            CssPropertyId.FieldSizing        => ValueParsers.Keyword(ref r, KeywordTables.CssFieldSizing),
            CssPropertyId.ContainerType      => ValueParsers.Keyword(ref r, KeywordTables.CssContainerType),
            CssPropertyId.ContainerName      => BehaviorParsers.ContainerName(ref r),
            CssPropertyId.WebkitLineClamp    => TextParsers.LineClamp(ref r),
            CssPropertyId.WebkitBoxOrient    => ValueParsers.Keyword(ref r, KeywordTables.CssBoxOrient),

            CssPropertyId.Content            => ContentParsers.Content(ref r),
            CssPropertyId.CounterReset       => CounterParsers.CounterReset(ref r),
            CssPropertyId.CounterIncrement   => CounterParsers.CounterIncrement(ref r),
            CssPropertyId.CounterSet         => CounterParsers.CounterSet(ref r),
            CssPropertyId.TableLayout        => ValueParsers.Keyword(ref r, KeywordTables.CssTableLayout),
            CssPropertyId.Appearance         => ValueParsers.Keyword(ref r, KeywordTables.CssAppearance),
            CssPropertyId.Resize             => ValueParsers.Keyword(ref r, KeywordTables.CssResize),
            CssPropertyId.Contain            => BehaviorParsers.Contain(ref r),

            CssPropertyId.Position        => ValueParsers.Keyword(ref r, KeywordTables.CssPosition),
            CssPropertyId.Top             => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.Right           => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.Bottom          => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.Left            => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.InsetInlineStart => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.InsetInlineEnd   => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.ZIndex          => ValueParsers.IntegerOrAuto(ref r),
            CssPropertyId.Isolation       => ValueParsers.Keyword(ref r, KeywordTables.CssIsolation),

            CssPropertyId.FlexDirection => ValueParsers.Keyword(ref r, KeywordTables.CssFlexDirection),
            CssPropertyId.FlexWrap      => ValueParsers.Keyword(ref r, KeywordTables.CssFlexWrap),
            CssPropertyId.FlexGrow      => ValueParsers.Number(ref r, ValueFlags.NonNegative),
            CssPropertyId.FlexShrink    => ValueParsers.Number(ref r, ValueFlags.NonNegative),
            CssPropertyId.FlexBasis     => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.AllowIntrinsic | ValueFlags.AllowContent | ValueFlags.NonNegative),
            CssPropertyId.JustifyContent => AlignmentParsers.CssJustifyContent(ref r),
            CssPropertyId.AlignItems    => AlignmentParsers.CssAlignItems(ref r),
            CssPropertyId.AlignSelf     => AlignmentParsers.CssAlignSelf(ref r),
            CssPropertyId.AlignContent  => AlignmentParsers.CssAlignContent(ref r),
            CssPropertyId.RowGap        => ValueParsers.Size(ref r, ValueFlags.AllowNormal | ValueFlags.NonNegative),
            CssPropertyId.ColumnGap     => ValueParsers.Size(ref r, ValueFlags.AllowNormal | ValueFlags.NonNegative),
            CssPropertyId.Order         => GridParsers.Integer(ref r),
            CssPropertyId.JustifyItems  => AlignmentParsers.CssJustifyItems(ref r),
            CssPropertyId.JustifySelf   => AlignmentParsers.CssJustifySelf(ref r),
            CssPropertyId.GridTemplateColumns => GridParsers.TrackList(ref r),
            CssPropertyId.GridTemplateRows    => GridParsers.TrackList(ref r),
            CssPropertyId.GridTemplateAreas   => GridParsers.Areas(ref r),
            CssPropertyId.GridAutoColumns     => GridParsers.TrackSizes(ref r),
            CssPropertyId.GridAutoRows        => GridParsers.TrackSizes(ref r),
            CssPropertyId.GridAutoFlow        => GridParsers.AutoFlow(ref r),
            CssPropertyId.GridRowStart        => GridParsers.Line(ref r),
            CssPropertyId.GridRowEnd          => GridParsers.Line(ref r),
            CssPropertyId.GridColumnStart     => GridParsers.Line(ref r),
            CssPropertyId.GridColumnEnd       => GridParsers.Line(ref r),

            CssPropertyId.BorderTopWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.BorderRightWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.BorderBottomWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.BorderLeftWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.BorderTopStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.BorderRightStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.BorderBottomStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.BorderLeftStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.BorderTopColor => ValueParsers.Color(ref r),
            CssPropertyId.BorderRightColor => ValueParsers.Color(ref r),
            CssPropertyId.BorderBottomColor => ValueParsers.Color(ref r),
            CssPropertyId.BorderLeftColor => ValueParsers.Color(ref r),
            CssPropertyId.BorderInlineStartWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.BorderInlineStartStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.BorderInlineStartColor => ValueParsers.Color(ref r),
            CssPropertyId.BorderInlineEndWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.BorderInlineEndStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.BorderInlineEndColor => ValueParsers.Color(ref r),

            CssPropertyId.BorderTopLeftRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderTopRightRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderBottomRightRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderBottomLeftRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderStartStartRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderStartEndRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderEndStartRadius => ValueParsers.Radius(ref r),
            CssPropertyId.BorderEndEndRadius => ValueParsers.Radius(ref r),

            CssPropertyId.BackgroundColor      => ValueParsers.Color(ref r),
            CssPropertyId.BackgroundImage      => ValueParsers.ImageList(ref r),
            CssPropertyId.BackgroundBlendMode => AnimationParsers.KeywordList(ref r, KeywordTables.CssBlendMode, i => (CssBlendMode)i),
            CssPropertyId.BackgroundPositionX  => BackgroundParsers.PositionX(ref r),
            CssPropertyId.BackgroundPositionY  => BackgroundParsers.PositionY(ref r),
            CssPropertyId.BackgroundSize       => BackgroundParsers.SizeList(ref r),
            CssPropertyId.BackgroundRepeat     => BackgroundParsers.RepeatList(ref r),
            CssPropertyId.BackgroundAttachment => AnimationParsers.KeywordList(ref r, KeywordTables.CssBackgroundAttachment, i => (CssBackgroundAttachment)i),
            CssPropertyId.BackgroundOrigin     => AnimationParsers.KeywordList(ref r, KeywordTables.CssBackgroundOrigin, i => (CssBackgroundOrigin)i),
            CssPropertyId.BackgroundClip       => AnimationParsers.KeywordList(ref r, KeywordTables.CssBackgroundClip, i => (CssBackgroundClip)i),
            CssPropertyId.Opacity              => ValueParsers.Alpha(ref r),
            CssPropertyId.BoxShadow            => ValueParsers.ShadowList(ref r),
            CssPropertyId.TextOverflow         => ValueParsers.Keyword(ref r, KeywordTables.CssTextOverflow),
            CssPropertyId.OutlineWidth => ValueParsers.LineWidth(ref r),
            CssPropertyId.OutlineStyle => ValueParsers.Keyword(ref r, KeywordTables.CssLineStyle),
            CssPropertyId.OutlineColor => ValueParsers.Color(ref r),
            CssPropertyId.OutlineOffset => ValueParsers.LengthPercentage(ref r, ValueFlags.None),
            CssPropertyId.ObjectFit    => ValueParsers.Keyword(ref r, KeywordTables.CssObjectFit),
            CssPropertyId.ObjectPosition => ValueParsers.Position(ref r),
            CssPropertyId.Filter       => FilterParsers.FilterList(ref r),
            CssPropertyId.BackdropFilter => FilterParsers.FilterList(ref r),
            CssPropertyId.ClipPath     => ClipPathParsers.ClipPath(ref r),
            CssPropertyId.MixBlendMode => ValueParsers.Keyword(ref r, KeywordTables.CssBlendMode),
            CssPropertyId.TextDecorationLine      => TextParsers.DecorationLine(ref r),
            CssPropertyId.TextDecorationStyle     => ValueParsers.Keyword(ref r, KeywordTables.CssTextDecorationStyle),
            CssPropertyId.TextDecorationColor     => ValueParsers.Color(ref r),
            CssPropertyId.TextDecorationThickness => TextParsers.DecorationThickness(ref r),
            CssPropertyId.MaskImage => ValueParsers.ImageList(ref r),
            CssPropertyId.MaskMode => AnimationParsers.KeywordList(ref r, KeywordTables.CssMaskMode, i => (CssMaskMode)i),
            CssPropertyId.MaskRepeat => RawParsers.MaskRepeat(ref r),
            CssPropertyId.MaskPosition => RawParsers.MaskPosition(ref r),
            CssPropertyId.MaskClip => AnimationParsers.KeywordList(ref r, KeywordTables.CssMaskClip, i => (CssMaskClip)i),
            CssPropertyId.MaskOrigin => AnimationParsers.KeywordList(ref r, KeywordTables.CssMaskOrigin, i => (CssMaskOrigin)i),
            CssPropertyId.MaskSize => RawParsers.MaskSize(ref r),
            CssPropertyId.MaskComposite => AnimationParsers.KeywordList(ref r, KeywordTables.CssMaskComposite, i => (CssMaskComposite)i),
            CssPropertyId.MaskType => ValueParsers.Keyword(ref r, KeywordTables.CssMaskType),
            CssPropertyId.Transform            => TransformParsers.TransformList(ref r),
            CssPropertyId.TransformOrigin      => TransformParsers.Origin(ref r),
            CssPropertyId.TransformBox         => ValueParsers.Keyword(ref r, KeywordTables.CssTransformBox),
            CssPropertyId.Translate            => TransformParsers.Translate(ref r),
            CssPropertyId.Rotate               => TransformParsers.Rotate(ref r),
            CssPropertyId.Scale                => TransformParsers.Scale(ref r),
            CssPropertyId.Perspective          => TransformParsers.Perspective(ref r),
            CssPropertyId.PerspectiveOrigin    => ValueParsers.Position(ref r),
            CssPropertyId.BackfaceVisibility   => ValueParsers.Keyword(ref r, KeywordTables.CssBackfaceVisibility),
            CssPropertyId.TransformStyle       => ValueParsers.Keyword(ref r, KeywordTables.CssTransformStyle),
            CssPropertyId.TransitionProperty       => AnimationParsers.TransitionProperty(ref r),
            CssPropertyId.TransitionDuration       => AnimationParsers.TimeList(ref r, ValueFlags.NonNegative),
            CssPropertyId.TransitionTimingFunction => AnimationParsers.EasingList(ref r),
            CssPropertyId.TransitionDelay          => AnimationParsers.TimeList(ref r, ValueFlags.None),
            CssPropertyId.TransitionBehavior       => AnimationParsers.KeywordList(ref r, KeywordTables.CssTransitionBehavior, i => (CssTransitionBehavior)i),
            CssPropertyId.AnimationName           => AnimationParsers.AnimationName(ref r),
            CssPropertyId.AnimationDuration       => AnimationParsers.TimeList(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.AnimationTimingFunction => AnimationParsers.EasingList(ref r),
            CssPropertyId.AnimationDelay          => AnimationParsers.TimeList(ref r, ValueFlags.None),
            CssPropertyId.AnimationIterationCount => AnimationParsers.IterationCountList(ref r),
            CssPropertyId.AnimationDirection      => AnimationParsers.KeywordList(ref r, KeywordTables.CssAnimationDirection, i => (CssAnimationDirection)i),
            CssPropertyId.AnimationFillMode       => AnimationParsers.KeywordList(ref r, KeywordTables.CssAnimationFillMode, i => (CssAnimationFillMode)i),
            CssPropertyId.AnimationPlayState      => AnimationParsers.KeywordList(ref r, KeywordTables.CssAnimationPlayState, i => (CssAnimationPlayState)i),
            CssPropertyId.AnimationComposition    => AnimationParsers.KeywordList(ref r, KeywordTables.CssAnimationComposition, i => (CssAnimationComposition)i),

            CssPropertyId.UserSelect    => ValueParsers.Keyword(ref r, KeywordTables.CssUserSelect),
            CssPropertyId.TouchAction   => BehaviorParsers.TouchAction(ref r),
            CssPropertyId.WillChange    => BehaviorParsers.WillChange(ref r),

            CssPropertyId.ScrollBehavior    => ValueParsers.Keyword(ref r, KeywordTables.CssScrollBehavior),
            CssPropertyId.OverscrollBehaviorX => ValueParsers.Keyword(ref r, KeywordTables.CssOverscrollBehavior),
            CssPropertyId.OverscrollBehaviorY => ValueParsers.Keyword(ref r, KeywordTables.CssOverscrollBehavior),
            CssPropertyId.ScrollSnapType    => BehaviorParsers.ScrollSnapType(ref r),
            CssPropertyId.ScrollSnapAlign   => BehaviorParsers.ScrollSnapAlign(ref r),
            CssPropertyId.ScrollSnapStop    => ValueParsers.Keyword(ref r, KeywordTables.CssScrollSnapStop),
            CssPropertyId.ScrollMarginTop => ValueParsers.SignedLength(ref r),
            CssPropertyId.ScrollMarginRight => ValueParsers.SignedLength(ref r),
            CssPropertyId.ScrollMarginBottom => ValueParsers.SignedLength(ref r),
            CssPropertyId.ScrollMarginLeft => ValueParsers.SignedLength(ref r),
            CssPropertyId.ScrollMarginInlineStart => ValueParsers.SignedLength(ref r),
            CssPropertyId.ScrollMarginInlineEnd => ValueParsers.SignedLength(ref r),
            CssPropertyId.ScrollPaddingTop => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.ScrollPaddingRight => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.ScrollPaddingBottom => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.ScrollPaddingLeft => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.ScrollPaddingInlineStart => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.ScrollPaddingInlineEnd => ValueParsers.Size(ref r, ValueFlags.AllowAuto | ValueFlags.NonNegative),
            CssPropertyId.ScrollbarWidth   => ValueParsers.Keyword(ref r, KeywordTables.CssScrollbarWidth),
            CssPropertyId.ScrollbarGutter  => BehaviorParsers.ScrollbarGutter(ref r),

            CssPropertyId.FontFamily      => ValueParsers.FontFamily(ref r),
            CssPropertyId.FontSize        => ValueParsers.FontSize(ref r),
            CssPropertyId.FontWeight      => ValueParsers.FontWeight(ref r),
            CssPropertyId.FontStyle       => ValueParsers.Keyword(ref r, KeywordTables.CssFontStyle),
            CssPropertyId.FontStretch     => ValueParsers.FontStretch(ref r),
            CssPropertyId.LineHeight      => ValueParsers.LineHeight(ref r),
            CssPropertyId.FontFeatureSettings  => TextParsers.FontFeatureSettings(ref r),
            CssPropertyId.FontVariationSettings => TextParsers.FontVariationSettings(ref r),
            CssPropertyId.FontVariantNumeric   => TextParsers.FontVariantNumeric(ref r),
            CssPropertyId.FontVariantCaps      => ValueParsers.Keyword(ref r, KeywordTables.CssFontVariantCaps),
            CssPropertyId.FontKerning          => ValueParsers.Keyword(ref r, KeywordTables.CssFontKerning),
            CssPropertyId.FontOpticalSizing    => ValueParsers.Keyword(ref r, KeywordTables.CssFontOpticalSizing),
            CssPropertyId.WebkitFontSmoothing  => ValueParsers.Keyword(ref r, KeywordTables.CssFontSmoothing),
            CssPropertyId.MozOsxFontSmoothing  => ValueParsers.Keyword(ref r, KeywordTables.CssOsxFontSmoothing),
            CssPropertyId.Color           => ValueParsers.Color(ref r),
            CssPropertyId.TextAlign       => ValueParsers.Keyword(ref r, KeywordTables.CssTextAlign),
            CssPropertyId.Direction       => ValueParsers.Keyword(ref r, KeywordTables.CssDirection),
            CssPropertyId.WhiteSpace      => ValueParsers.Keyword(ref r, KeywordTables.CssWhiteSpace),
            CssPropertyId.WordBreak       => ValueParsers.Keyword(ref r, KeywordTables.CssWordBreak),
            CssPropertyId.OverflowWrap    => ValueParsers.Keyword(ref r, KeywordTables.CssOverflowWrap),
            CssPropertyId.Visibility      => ValueParsers.Keyword(ref r, KeywordTables.CssVisibility),
            CssPropertyId.ImageRendering  => ValueParsers.Keyword(ref r, KeywordTables.CssImageRendering),
            CssPropertyId.LetterSpacing   => TextParsers.Spacing(ref r),
            CssPropertyId.WordSpacing     => TextParsers.Spacing(ref r),
            CssPropertyId.TextIndent      => TextParsers.TextIndent(ref r),
            CssPropertyId.TabSize         => TextParsers.TabSize(ref r),
            CssPropertyId.TextWrapMode    => ValueParsers.Keyword(ref r, KeywordTables.CssTextWrapMode),
            CssPropertyId.TextWrapStyle   => ValueParsers.Keyword(ref r, KeywordTables.CssTextWrapStyle),
            CssPropertyId.TextTransform   => ValueParsers.Keyword(ref r, KeywordTables.CssTextTransform),
            CssPropertyId.TextShadow      => TextParsers.TextShadow(ref r),
            CssPropertyId.TextUnderlineOffset => ValueParsers.Size(ref r, ValueFlags.AllowAuto),
            CssPropertyId.TextUnderlinePosition => TextParsers.UnderlinePosition(ref r),
            CssPropertyId.Hyphens         => ValueParsers.Keyword(ref r, KeywordTables.CssHyphens),
            CssPropertyId.WebkitTextFillColor => ValueParsers.Color(ref r),
            CssPropertyId.Quotes          => ContentParsers.Quotes(ref r),
            CssPropertyId.ListStyleType   => ContentParsers.ListStyleType(ref r),
            CssPropertyId.ListStylePosition => ValueParsers.Keyword(ref r, KeywordTables.CssListStylePosition),
            CssPropertyId.ListStyleImage  => ValueParsers.ImageList(ref r),
            CssPropertyId.BorderCollapse  => ValueParsers.Keyword(ref r, KeywordTables.CssBorderCollapse),
            CssPropertyId.BorderSpacing   => TextParsers.BorderSpacing(ref r),
            CssPropertyId.CaptionSide     => ValueParsers.Keyword(ref r, KeywordTables.CssCaptionSide),
            CssPropertyId.EmptyCells      => ValueParsers.Keyword(ref r, KeywordTables.CssEmptyCells),
            CssPropertyId.CaretColor      => TextParsers.AutoColor(ref r),
            CssPropertyId.AccentColor     => TextParsers.AutoColor(ref r),
            CssPropertyId.ScrollbarColor  => TextParsers.ScrollbarColor(ref r),
            CssPropertyId.ColorScheme     => TextParsers.ColorScheme(ref r),
            CssPropertyId.Fill            => TextParsers.SvgPaint(ref r),
            CssPropertyId.Stroke          => TextParsers.SvgPaint(ref r),
            CssPropertyId.StrokeWidth     => TextParsers.StrokeWidth(ref r),
            CssPropertyId.ForcedColorAdjust => ValueParsers.Keyword(ref r, KeywordTables.CssForcedColorAdjust),
            CssPropertyId.Cursor         => ValueParsers.Cursor(ref r, KeywordTables.CssCursor),
            CssPropertyId.PointerEvents  => ValueParsers.Keyword(ref r, KeywordTables.CssPointerEvents),
            CssPropertyId.InterpolateSize => ValueParsers.Keyword(ref r, KeywordTables.CssInterpolateSize),
            CssPropertyId.BorderImageSource => BorderImageParsers.SingleImage(ref r),
            CssPropertyId.BorderImageSlice => BorderImageParsers.Slice(ref r),
            CssPropertyId.BorderImageWidth => BorderImageParsers.Width(ref r),
            CssPropertyId.BorderImageOutset => BorderImageParsers.Outset(ref r),
            CssPropertyId.BorderImageRepeat => BorderImageParsers.Repeat(ref r),

            _ => null,
        };
        // A parser may succeed on a prefix and leave components behind; for example "block 1px"
        // for display can yield a keyword after consuming "block" while "1px" stays unread, and
        // this check turns that into null. A null from the switch is passed through unchanged.
        return v is not null && r.AtEnd ? v : null;
    }

    /// <summary>
    /// Expands a shorthand into longhand entries appended to output. Every arm looks up the
    /// shorthand's own longhand id list through CssProperties.Get(id) and passes it on, so arms
    /// that share a helper, such as the Box4 group (margin, padding, inset, border
    /// width/style/color, scroll-margin, scroll-padding), differ only in the target list. The Alias
    /// group also covers the listed vendor-prefixed and legacy names. Ids with no arm, including
    /// every longhand, return false without touching output.
    /// </summary>
    public static bool ParseShorthand(CssPropertyId id, IReadOnlyList<CssComponentValue> value, List<PropertyValue> output) => id switch
    {
        CssPropertyId.Margin      => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Padding     => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Inset       => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderWidth => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderStyle => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderColor => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderTop    => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderRight  => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBottom => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderLeft   => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Border       => Shorthands.Border(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderRadius => Shorthands.BorderRadius(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Flex         => Shorthands.Flex(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.FlexFlow     => Shorthands.FlexFlow(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.GridRow       => Shorthands.GridLinePair(value, output,
            CssProperties.Get(id).LonghandIds),
        CssPropertyId.GridColumn    => Shorthands.GridLinePair(value, output,
            CssProperties.Get(id).LonghandIds),
        CssPropertyId.GridArea      => Shorthands.GridArea(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.GridTemplate  => Shorthands.GridTemplate(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Grid          => Shorthands.Grid(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PlaceItems    => Shorthands.PlacePair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PlaceSelf     => Shorthands.PlacePair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PlaceContent  => Shorthands.PlacePair(value, output, CssProperties.Get(id).LonghandIds),

        CssPropertyId.MarginBlockStart   => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MarginBlockEnd     => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MarginInline       => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MarginBlock        => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PaddingBlockStart  => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PaddingBlockEnd    => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PaddingInline      => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.PaddingBlock       => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.InsetBlockStart    => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.InsetBlockEnd      => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.InsetInline        => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.InsetBlock         => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),

        CssPropertyId.BorderInlineStart  => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderInlineEnd    => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockStartWidth => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockStartStyle => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockStartColor => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockStart   => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockEndWidth => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockEndStyle => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockEndColor => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockEnd     => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderInlineWidth  => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderInlineStyle  => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderInlineColor  => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderInline       => Shorthands.BorderSidePair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockWidth   => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockStyle   => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlockColor   => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderBlock        => Shorthands.BorderSidePair(value, output, CssProperties.Get(id).LonghandIds),

        CssPropertyId.Gap          => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Overflow     => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Outline      => Shorthands.BorderSide(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Background   => Shorthands.Background(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BackgroundPosition => Shorthands.BackgroundPosition(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Font         => Shorthands.Font(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Transition   => Shorthands.Transition(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Animation    => Shorthands.Animation(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.TextDecoration => Shorthands.TextDecoration(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.TextWrap => Shorthands.AnyOrderPair(value, output,
            CssProperties.Get(id).LonghandIds),
        CssPropertyId.ListStyle => Shorthands.ListStyle(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Container => Shorthands.Container(value, output, CssProperties.Get(id).LonghandIds),

        CssPropertyId.ScrollMargin => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollPadding => Shorthands.Box4(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollMarginInline => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollMarginBlock => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollMarginBlockStart => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollMarginBlockEnd => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollPaddingInline => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollPaddingBlock => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollPaddingBlockStart => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.ScrollPaddingBlockEnd => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.OverscrollBehavior => Shorthands.Pair(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.OverscrollBehaviorInline => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.OverscrollBehaviorBlock => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),

        CssPropertyId.BlockSize => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.InlineSize => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MinBlockSize => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MinInlineSize => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MaxBlockSize => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.MaxInlineSize => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.LineClamp => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.WebkitUserSelect or
        CssPropertyId.WebkitAppearance or
        CssPropertyId.WebkitBackdropFilter or
        CssPropertyId.WebkitHyphens or
        CssPropertyId.WebkitMaskImage or
        CssPropertyId.WebkitTransform or
        CssPropertyId.WordWrap => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),

        CssPropertyId.All => Shorthands.All(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.BorderImage => Shorthands.BorderImage(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.WebkitBorderImage => Shorthands.WebkitBorderImage(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.WebkitBackgroundClip => Shorthands.Alias(value, output, CssProperties.Get(id).LonghandIds),
        CssPropertyId.Mask => Shorthands.Mask(value, output, CssProperties.Get(id).LonghandIds),
        _ => false,
    };

    /// <summary>解析一个声明，把结果并入 <paramref name="output"/>（§7.1 声明级回退）。</summary>
    public static DeclarationStatus ParseDeclaration(CssDeclaration d, List<PropertyValue> output,
        List<CssDiagnostic>? diagnostics, out string? reason)
    {
        // Cleared first so a successful parse leaves the caller with no message; only the two
        // failure paths set it.
        reason = null;
        // The name lookup comes before any value work, so an unknown property never reaches the
        // value parsers and output stays unchanged.
        if (!CssProperties.TryGet(d.Name, out var prop))
        {
            // The message text is built once and used both for the out parameter and for the
            // diagnostic, so the two always match.
            reason = UnsupportedMessage(d.Name);
            // Unknown properties are reported as a warning with code AW2002 against the name's
            // source range, not the value's.
            diagnostics.Report("AW2002", CssDiagnosticSeverity.Warning, reason, d.NameRange);
            // Unsupported is kept separate from Invalid, so the caller can tell an unknown name
            // apart from a known property with a bad value.
            return DeclarationStatus.Unsupported;
        }

        // Only the parsed components are passed on; the raw text in ValueText is used solely for
        // the error message.
        var value = d.Value;
        // On success TryParseValue has already appended one or more entries to output, one for a
        // longhand or one per longhand for a shorthand or a CSS-wide keyword.
        if (TryParseValue(prop, value, output))
        {
            // Active is returned with reason still null.
            return DeclarationStatus.Active;
        }

        // The value text is cut to at most 80 characters, so a very long value cannot bloat the
        // message.
        reason = $"属性 {prop.Name} 的值“{Truncate(d.ValueText)}”无效，该声明被忽略。";
        // A bad value for a known property is an error with code AW2003 and points at the value's
        // range.
        diagnostics.Report("AW2003", CssDiagnosticSeverity.Error, reason, d.ValueRange);
        // The declaration is dropped as a whole: the caller gets Invalid and no entry for it is
        // expected to be used.
        return DeclarationStatus.Invalid;
    }

    /// <summary>
    /// 解析一个属性值。单独的 CSS 全局关键字应用到属性（合取属性则应用到全部长写属性）；
    /// 含引用函数的值留待替换阶段；其余长写或合取值必须整体有效，否则声明被丢弃。
    /// </summary>
    internal static bool TryParseValue(CssProperty property, IReadOnlyList<CssComponentValue> value,
        List<PropertyValue> output)
    {
        // This reader is used only for the CSS-wide keyword check; later steps read the original
        // list from its start, not from where this reader stopped.
        var r = new ValueReader(value);
        // An empty value is invalid for every property, so it is rejected before any other check.
        if (r.AtEnd)
        {
            // The caller turns this false into an Invalid status with an AW2003 error.
            return false;
        }
        // Only an identifier token in first position can be a CSS-wide keyword; a function or
        // block there skips this branch.
        if (r.Peek() is CssToken t && t.Type == CssTokenType.Ident &&
            CssWideKeywordValue.TryParse(t.Value, out var keyword))
        {
            // The keyword is consumed so the next check can tell whether anything follows it.
            r.Advance();
            // The keyword must stand alone. For "inherit 1px" this test fails and control falls
            // through, and the full value, keyword included, is parsed as an ordinary value below.
            if (r.AtEnd)
            {
                // One keyword value is built and the same instance is used for every entry that
                // follows.
                var wide = CssWideKeywordValue.Of(keyword);
                // A shorthand gets no entry of its own; the keyword is spread onto its longhands
                // instead.
                if (property.IsShorthand)
                {
                    // One entry per longhand id, in the order the property definition lists them.
                    foreach (var l in property.LonghandIds)
                    {
                        // Each longhand receives the same keyword value, so for example "margin:
                        // inherit" yields four longhand entries holding one shared value.
                        output.Add(new PropertyValue(l, wide));
                    }
                }
                else
                {
                    // A longhand gets exactly one entry under its own id.
                    output.Add(new PropertyValue(property.Id, wide));
                }
                // No further parsing runs, since a lone CSS-wide keyword is valid for every
                // property.
                return true;
            }
        }

        // 含 var()/env()/attr() 的值作为 Unparsed 值保存；content 只含 attr() 时先尝试直接解析。
        if (ContainsReferences(value, 0, includeAttr: true))
        {
            // For content, a value whose only references are attr() calls (no var() or env()) is
            // first tried as a concrete value. If the content parser accepts it, it is stored
            // parsed; otherwise control falls through to the reference handling below.
            if (property.Id == CssPropertyId.Content && !ContainsReferences(value, 0, includeAttr: false))
            {
                // This second call rescans the whole value with includeAttr false, so only var()
                // and env() block the direct-parse attempt.
                var concreteContent = ParseLonghand(property.Id, value);
                // A null result is not an error here; the value still gets the unparsed treatment
                // below.
                if (concreteContent is not null)
                {
                    // The concrete value is stored under the content id, exactly as for a value
                    // without references.
                    output.Add(new PropertyValue(property.Id, concreteContent));
                    return true;
                }
            }
            // References are checked for well-formed syntax now, so a malformed var(), env() or
            // attr() makes the whole declaration invalid at parse time.
            if (!ValidateReferences(value, 0))
            {
                // Rejecting here stops a malformed reference from being stored and failing only
                // later, during substitution.
                return false;
            }
            // The raw component list is kept whole; its real meaning is only known once the
            // references are substituted.
            var unparsed = new UnparsedValue(value);
            // Shorthands and longhands store the raw value differently: a shorthand spreads a
            // pending marker over its longhands, while a longhand stores it directly.
            if (property.IsShorthand)
            {
                // The pending value records the shorthand's id along with the raw value, so each
                // longhand entry carries both the source shorthand and its unparsed text.
                var pending = new PendingSubstitutionValue(property.Id, unparsed);
                foreach (var l in property.LonghandIds)
                {
                    // Every longhand of the shorthand receives the same pending value.
                    output.Add(new PropertyValue(l, pending));
                }
            }
            else
            {
                // A longhand stores the unparsed value directly under its own id, with no pending
                // wrapper.
                output.Add(new PropertyValue(property.Id, unparsed));
            }
            // A value with references counts as valid at this stage, even though it may still fail
            // once the references are substituted.
            return true;
        }

        // Only values with no references reach this point, so the shorthand and longhand parsers
        // always see concrete components.
        if (property.IsShorthand)
        {
            // Whether output changes on failure depends on the Shorthands helper; this method only
            // passes its result through.
            return ParseShorthand(property.Id, value, output);
        }

        // The property is a longhand here, so it goes through the per-id table, which also
        // requires that every component is consumed.
        var v = ParseLonghand(property.Id, value);
        // Null covers both an unrecognized id and a value the parser rejects or does not fully
        // consume.
        if (v is null)
        {
            // Nothing has been added to output on this path.
            return false;
        }
        // A successful longhand adds exactly one entry.
        output.Add(new PropertyValue(property.Id, v));
        return true;
    }

    /// <summary>递归查找引用函数；<paramref name="includeAttr"/> 为 false 时只认 <c>var()</c>/<c>env()</c>。</summary>
    internal static bool ContainsReferences(
        IReadOnlyList<CssComponentValue> list, int depth, bool includeAttr = true)
    {
        // Nesting deeper than 512 levels stops the search and counts as having no references,
        // which bounds the recursion on deeply nested input.
        if (depth > 512) return false;
        // Only functions and simple blocks are descended into; all other components are skipped.
        foreach (var cv in list)
        {
            // A function may itself be a reference, or it may hold one somewhere in its arguments.
            if (cv is CssFunction f)
            {
                // With includeAttr true, attr() counts as a reference; with false, only var() and
                // env() do. For example, for content: attr(title) the first scan finds a reference
                // and the second does not.
                if (includeAttr ? IsReferenceFunction(f.Name) : IsVarOrEnv(f.Name))
                    return true;
                // A non-reference function such as calc() is searched through its arguments, so
                // calc(var(--x) + 1px) is still detected.
                if (ContainsReferences(f.Arguments, depth + 1, includeAttr)) return true;
            }
            else if (cv is CssSimpleBlock b)
            {
                // Bracketed blocks are searched the same way as function arguments, one level
                // deeper.
                if (ContainsReferences(b.Values, depth + 1, includeAttr)) return true;
            }
        }
        // No reference found at any level up to the depth cap.
        return false;
    }
    /// <summary>
    /// Covers var(), env() and attr(); the attr() test is delegated to AttrFunction, and the name
    /// comparison ignores ASCII case.
    /// </summary>
    internal static bool IsReferenceFunction(string name) => IsVarOrEnv(name) ||
        AttrFunction.IsAttr(name);

    /// <summary>
    /// Case is ignored only for ASCII letters, so "VAR" and "Env" match but other characters are
    /// compared as written.
    /// </summary>
    private static bool IsVarOrEnv(string name) =>
        CssSerializer.EqualsIgnoreAsciiCase(name, "var") ||
        CssSerializer.EqualsIgnoreAsciiCase(name, "env");

    /// <summary>
    /// <c>var()</c> 的变量名是自定义属性而不是普通 <c>&lt;ident&gt;</c>。提前拒绝 <c>var(1px)</c>、
    /// <c>var(a)</c> 等故障引用；名称后只能跟逗号分隔的 fallback。
    /// </summary>
    private static bool ValidateReferences(IReadOnlyList<CssComponentValue> list, int depth)
    {
        // Here the depth cap fails the check, so a value nested deeper than 512 levels is rejected
        // instead of stored unparsed.
        if (depth > 512) return false;
        foreach (var cv in list)
        {
            // Only functions are checked for reference syntax; blocks are merely searched for
            // nested functions.
            if (cv is CssFunction f)
            {
                // attr() is tested first, so the branch below only ever sees var() and env(), even
                // though IsReferenceFunction also accepts attr.
                if (AttrFunction.IsAttr(f.Name))
                {
                    // attr() syntax checking is left wholly to AttrFunction.TryParse; its parsed
                    // result is discarded and only success matters here.
                    if (!AttrFunction.TryParse(f.Arguments, out _)) return false;
                }
                else if (IsReferenceFunction(f.Name))
                {
                    // A fresh reader over just this function's arguments, separate from the one in
                    // the caller.
                    var r = new ValueReader(f.Arguments);
                    // The first argument must be an identifier token; var(1px) fails here, and so
                    // does an empty var() or env().
                    if (r.Next() is not CssToken t || t.Type != CssTokenType.Ident) return false;
                    // Only var() adds the custom-property rule: the name must begin with two
                    // hyphens and have at least one more character. For example "--a" (length 3)
                    // passes, while "--" (length 2) and "a" fail. env() names skip this rule.
                    if (CssSerializer.EqualsIgnoreAsciiCase(f.Name, "var") &&
                        (t.Value.Length <= 2 || t.Value[0] != '-' || t.Value[1] != '-'))
                    {
                        // A name that fails the custom-property rule rejects the whole value.
                        return false;
                    }
                    // After the name, the arguments must end or continue with a comma: var(--x,
                    // 1px) passes and var(--x 1px) fails. What follows the comma is not checked
                    // here, only searched by the recursion below.
                    if (!r.AtEnd && !r.TryComma()) return false;
                }
                // Recurses into every function's arguments, references included, so a fallback
                // such as var(--a, var(b)) fails on the inner call.
                if (!ValidateReferences(f.Arguments, depth + 1)) return false;
            }
            else if (cv is CssSimpleBlock b)
            {
                // Blocks are searched for nested reference functions with the same rules, one
                // level deeper.
                if (!ValidateReferences(b.Values, depth + 1)) return false;
            }
        }
        // Every reference at every level passed the checks.
        return true;
    }

    /// <summary>
    /// Builds the text for an unknown property: a fixed sentence, then at most one extra hint.
    /// </summary>
    private static string UnsupportedMessage(string name)
    {
        // The property name is truncated before it goes into the message, just like the value text
        // for invalid values.
        var sb = new System.Text.StringBuilder();
        sb.Append("不支持的 CSS 属性 ").Append(Truncate(name)).Append("，该声明被忽略。");
        // The hints are tried in a fixed priority order: planned phase, then a stated reason for
        // non-support, then a spelling suggestion; the first one found wins and the rest are
        // skipped.
        if (CssProperties.TryGetPlannedPhase(name, out int phase))
        {
            // Appends the phase number that the property table reports for this name.
            sb.Append("计划在第 ").Append(phase).Append(" 期支持。");
        }
        else if (CssProperties.TryGetUnsupportedHint(name, out var hint))
        {
            // Only reached when no planned phase is recorded for the name.
            sb.Append("不会支持：").Append(hint).Append('。');
        }
        else if (CssProperties.SuggestName(name) is { } guess)
        {
            // A suggested name is offered only when neither of the other hints exists and
            // SuggestName returns one.
            sb.Append("是否想写 ").Append(guess).Append('？');
        }
        // With no hint available, the message is just the base sentence.
        return sb.ToString();
    }

    /// <summary>
    /// Strings longer than 80 characters become their first 77 characters plus "...", which is
    /// exactly 80: a 100-character value becomes 80 characters, while an 80-character one is left
    /// as it is.
    /// </summary>
    private static string Truncate(string s) => s.Length > 80 ? s[..77] + "..." : s;
}
