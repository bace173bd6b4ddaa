/*
 * Holds one element's computed CSS values as twelve group objects, plus custom properties, root
 * font metrics and flags, and exposes every longhand through pass-through accessors. A
 * StyleBuilder fills the groups, and the internal constructor keeps the builder's group
 * references, so styles built from the same group instances share them. Initial is built once the
 * same way, by parsing every property's initial text. Diff reports which kinds of work a style
 * change needs: it skips group references that are identical and ORs in a flag for each field that
 * differs. GetPropertyValueText turns stored values back into CSS text and maps logical inline
 * properties onto physical sides by the text direction.
 */
using JalleDor.Css.Cascade;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css;

/// <summary>计算后的样式。可共享；相同输入应得相同对象。</summary>
public sealed class ComputedStyle
{
    /// <summary>
    /// CreateInitial builds this value the first time the type is initialised, and every later read
    /// returns that same instance. If any initial text fails to parse, the exception thrown there
    /// surfaces as a TypeInitializationException on the first use of ComputedStyle. The type then
    /// stays unusable for the rest of the process, because a failed static initialiser is not
    /// retried.
    /// </summary>
    public static ComputedStyle Initial { get; } = CreateInitial();

    /// <summary>
    /// Assigned from the builder in the constructor and never replaced. GetCustomPropertyText and
    /// the "--" branch of GetPropertyValueText both read through this map. Diff looks only at its
    /// reference, never at its entries.
    /// </summary>
    public JalleDor.Css.Cascade.CustomPropertyMap CustomProperties { get; }
    /// <summary>
    /// For Initial this is the environment's DefaultFontSize cast to float. For any other style it
    /// is whatever value the builder carried when the style was constructed. Diff compares neither
    /// this value nor RootLineHeight, Flags or IsAnimatedSample.
    /// </summary>
    public float RootFontSize { get; }
    /// <summary>
    /// In Initial this is always RootFontSize times 1.2; with a root font size of 16 it would be
    /// 19.2. For other styles it comes unchanged from the builder.
    /// </summary>
    public float RootLineHeight { get; }
    /// <summary>
    /// Copied from the builder, and set to ComputedStyleFlags.None for Initial. Nothing in this
    /// type reads the flags, and Diff does not compare them.
    /// </summary>
    public ComputedStyleFlags Flags { get; }

    /// <summary>插值采样结果换用其它已知动画时间时为真；样式对象缓存不得复用这份样本。</summary>
    public bool IsAnimatedSample { get; internal set; }

    /// <summary>
    /// The twelve group references are assigned once in the constructor and never reassigned. Two
    /// styles may hold the very same group object, and DiffGroups relies on this by treating an
    /// identical reference as an unchanged group without reading any of its fields.
    /// </summary>
    public BoxStyleGroup BoxGroup { get; }
    public PositionStyleGroup PositionGroup { get; }
    public FlexStyleGroup FlexGroup { get; }
    public BorderStyleGroup BorderGroup { get; }
    public BackgroundStyleGroup BackgroundGroup { get; }
    public EffectsStyleGroup EffectsGroup { get; }
    public TransformStyleGroup TransformGroup { get; }
    public AnimationStyleGroup AnimationGroup { get; }
    public BehaviorStyleGroup BehaviorGroup { get; }
    public FontStyleGroup FontGroup { get; }
    public TextStyleGroup TextGroup { get; }
    public InteractionStyleGroup InteractionGroup { get; }

#pragma warning disable IDE0025, IDE0079, CA1822
    /// <summary>
    /// Resolve is given only this style's text colour value as context. Whatever the result depends
    /// on beyond the CssColor itself can therefore come only from the color property of this same
    /// style.
    /// </summary>
    public Color ResolveColor(CssColor color) => color.Resolve(TextGroup.Color.Value);
    /// <summary>
    /// Delegates entirely to the map. What an unknown or null name yields is decided by
    /// CustomPropertyMap.GetText, not by this type.
    /// </summary>
    public string GetCustomPropertyText(string name) => CustomProperties.GetText(name);
    /// <summary>
    /// Lookup by property name. It returns null both for a name CssProperties does not know and for
    /// a shorthand, because only longhands have a stored value to format. A known longhand is
    /// forwarded to the id-based overload below. A shorthand name therefore yields null even though
    /// each of its longhands can be read on its own.
    /// </summary>
    public string GetPropertyValueText(string name)
    {
        // A null name is rejected first, because the StartsWith call on the next line would
        // otherwise fail on it.
        if (name is null) throw new ArgumentNullException(nameof(name));
        // The ordinal prefix test treats any name beginning with two hyphens as a custom property
        // without consulting CssProperties. Such names never reach the shorthand check.
        if (name.StartsWith("--", StringComparison.Ordinal)) return GetCustomPropertyText(name);
        // Both failure cases collapse into the same null result, so a caller cannot tell an
        // unknown name from a shorthand by the return value alone.
        return !CssProperties.TryGet(name, out CssProperty property) || property.IsShorthand
            ? null
            : GetPropertyValueText(property.Id);
    }
#pragma warning restore IDE0025, IDE0079, CA1822

    /// <summary>
    /// Compares two styles and returns the union of every StyleDifference flag that applies. Null
    /// handling: two nulls, or the same instance passed twice, give None. Exactly one null gives
    /// Structure, and the other style is not inspected.
    /// </summary>
    public static StyleDifference Diff(ComputedStyle oldStyle, ComputedStyle newStyle)
    {
        // Reference equality is only a fast path. Styles that are equal in content but are
        // distinct objects still go through the full group-by-group comparison.
        if (ReferenceEquals(oldStyle, newStyle)) return StyleDifference.None;
        if (oldStyle is null || newStyle is null) return StyleDifference.Structure;
        // DiffGroups contributes the Structure, Layout, Paint, Composite and Behavior bits. The
        // CustomProperties bit is added only here, so DiffGroups on its own never reports it.
        StyleDifference diff = DiffGroups(oldStyle, newStyle);
        // Only the map reference is checked. Two styles holding separately built maps with
        // identical entries still get the CustomProperties bit, while two styles sharing one map
        // instance get nothing for custom properties even if that map's own contents were to
        // change.
        if (!ReferenceEquals(oldStyle.CustomProperties, newStyle.CustomProperties))
            diff |= StyleDifference.CustomProperties;
        // Several bits can be set at once. A change of width together with a change of colour, for
        // example, returns Layout | Paint, so callers have to test individual bits rather than
        // compare the result with a single value.
        return diff;
    }

    /// <summary>
    /// Builds the style every property starts from. Each longhand's InitialText is parsed and
    /// applied in ascending id order through a StyleBuilder and a StyleComputer. After that, the
    /// fields that do not correspond to property ids (custom properties, root metrics, flags) are
    /// filled in directly before the style is constructed.
    /// </summary>
    private static ComputedStyle CreateInitial()
    {
        StyleBuilder builder = new StyleBuilder();
        // The builder's groups have to exist before Apply writes into them, so they are created
        // before any value is parsed.
        builder.CreateEmptyGroups();
        // A fresh CssEnvironment supplies the defaults, including the DefaultFontSize that is read
        // after the loop. The computer holds this environment for the whole build.
        StyleComputer computer = new StyleComputer(new CssEnvironment());
        // Begin receives null as its first argument and true as its second, and is called once
        // before the first Apply.
        computer.Begin(null, true);
        // Visits ids 0 through 236 by casting the loop counter to CssPropertyId. Every cast value
        // therefore has to be an id that CssProperties.Get accepts, and any id at or above 237
        // receives no initial value from this loop.
        for (int i = 0; i < 237; i++)
        {
            CssPropertyId id = (CssPropertyId)i;
            string initialText = CssProperties.Get(id).InitialText;
            // The initial text is split into component values and parsed as a longhand of this id.
            // A null result means the property's own initial text does not parse for it. In that
            // case the method throws InvalidOperationException naming the property and the text,
            // and no null value ever reaches Apply.
            CssValue value = PropertyParsers.ParseLonghand(id, CssComponentValue.ParseList(initialText, null))
                ?? throw new InvalidOperationException($"属性 {CssProperties.Get(id).Name} 的初始值“{initialText}”无法解析。");
            // Apply receives the parsed value together with the computer. The stored result can
            // therefore depend on the computer's current state, such as the font size set on the
            // next line.
            builder.Apply(id, value, computer);
            // Order matters here. Once font-size has been applied, the computer's FontSize is
            // overwritten with the builder's computed value. Every later id in the loop is
            // computed against that value, while ids that precede FontSize see whatever FontSize
            // the computer held before.
            if (id == CssPropertyId.FontSize) computer.FontSize = builder.Font.FontSize;
        }

        // Runs only after every id has been applied, so it works on the final values in the
        // builder rather than on a partial set.
        StyleEngine.FixUpBorderWidths(builder, 0);
        // The loop never sets custom properties, so Initial gets the map from
        // CustomPropertyMap.Empty.
        builder.CustomProperties = CustomPropertyMap.Empty;
        // The root font size comes from the environment default, not from the font-size value
        // computed in the loop. The two match only if the initial font-size text computes to that
        // default.
        builder.RootFontSize = (float)computer.Environment.DefaultFontSize;
        // A fixed ratio of 1.2, independent of the initial line-height property. For example, a
        // default font size of 16 gives a root line height of 19.2.
        builder.RootLineHeight = builder.RootFontSize * 1.2f;
        builder.Flags = ComputedStyleFlags.None;
        // The constructor takes the builder's group references, so Initial's groups are exactly
        // the objects this builder filled.
        return new ComputedStyle(builder);
    }

    /// <summary>
    /// Debug text that shows only display and font-size, both formatted through the id-based
    /// GetPropertyValueText.
    /// </summary>
    public override string ToString() =>
        $"ComputedStyle(display: {GetPropertyValueText(CssPropertyId.Display)}, font-size: {GetPropertyValueText(CssPropertyId.FontSize)})";

    /// <summary>
    /// Each physical accessor from here on is a direct read of one group field with no conversion.
    /// Only the logical inline accessors contain any logic.
    /// </summary>
    public CssDisplay Display => BoxGroup.Display;
    public CssBoxSizing BoxSizing => BoxGroup.BoxSizing;
    public SizeValue Width => BoxGroup.Width;
    public SizeValue Height => BoxGroup.Height;
    public SizeValue MinWidth => BoxGroup.MinWidth;
    public SizeValue MinHeight => BoxGroup.MinHeight;
    public SizeValue MaxWidth => BoxGroup.MaxWidth;
    public SizeValue MaxHeight => BoxGroup.MaxHeight;
    public SizeValue MarginTop => BoxGroup.MarginTop;
    public SizeValue MarginRight => BoxGroup.MarginRight;
    public SizeValue MarginBottom => BoxGroup.MarginBottom;
    public SizeValue MarginLeft => BoxGroup.MarginLeft;
    /// <summary>
    /// Logical-to-physical mapping used throughout this type. Only Rtl swaps sides; every other
    /// direction value is treated as left-to-right. With direction rtl, inline start is
    /// MarginRight; with ltr it is MarginLeft. The id-based formatter repeats the same rule, so a
    /// change to the mapping has to be made in both places.
    /// </summary>
    public SizeValue MarginInlineStart =>
        TextGroup.Direction == CssDirection.Rtl ? BoxGroup.MarginRight : BoxGroup.MarginLeft;
    /// <summary>
    /// Mirrors the start mapping. For any direction, start and end resolve to opposite physical
    /// sides and never to the same one.
    /// </summary>
    public SizeValue MarginInlineEnd =>
        TextGroup.Direction == CssDirection.Rtl ? BoxGroup.MarginLeft : BoxGroup.MarginRight;
    public LengthPercentage PaddingTop => BoxGroup.PaddingTop;
    public LengthPercentage PaddingRight => BoxGroup.PaddingRight;
    public LengthPercentage PaddingBottom => BoxGroup.PaddingBottom;
    public LengthPercentage PaddingLeft => BoxGroup.PaddingLeft;
    /// <summary>
    /// The same Rtl-only swap applied to padding. Padding values are LengthPercentage while margins
    /// are SizeValue, so the two logical pairs are not interchangeable.
    /// </summary>
    public LengthPercentage PaddingInlineStart =>
        TextGroup.Direction == CssDirection.Rtl ? BoxGroup.PaddingRight : BoxGroup.PaddingLeft;
    public LengthPercentage PaddingInlineEnd =>
        TextGroup.Direction == CssDirection.Rtl ? BoxGroup.PaddingLeft : BoxGroup.PaddingRight;
    public CssOverflow OverflowX => BoxGroup.OverflowX;
    public CssOverflow OverflowY => BoxGroup.OverflowY;
    public AspectRatioValue AspectRatio => BoxGroup.AspectRatio;
    public CssVerticalAlign VerticalAlign => BoxGroup.VerticalAlign;
    public CssFieldSizing FieldSizing => BoxGroup.FieldSizing;
    public CssContainerType ContainerType => BoxGroup.ContainerType;
    public CssList<string> ContainerName => BoxGroup.ContainerName;
    /// <summary>
    /// GetPropertyValueText prints a stored 0 as "none", so 0 is the value this field holds when no
    /// clamp applies.
    /// </summary>
    public int WebkitLineClamp => BoxGroup.WebkitLineClamp;
    public CssBoxOrient WebkitBoxOrient => BoxGroup.WebkitBoxOrient;
    public CssContent Content => BoxGroup.Content;
    /// <summary>
    /// In Diff, a change to any of the three counter lists sets only Behavior, never Layout or
    /// Paint.
    /// </summary>
    public CssCounterList CounterReset => BoxGroup.CounterReset;
    public CssCounterList CounterIncrement => BoxGroup.CounterIncrement;
    public CssCounterList CounterSet => BoxGroup.CounterSet;
    public CssTableLayout TableLayout => BoxGroup.TableLayout;
    public CssAppearance Appearance => BoxGroup.Appearance;
    public CssResize Resize => BoxGroup.Resize;
    /// <summary>
    /// Printed through BehaviorParsers.ContainText rather than a keyword table; a change is classed
    /// as Layout.
    /// </summary>
    public CssContain Contain => BoxGroup.Contain;

    public CssPosition Position => PositionGroup.Position;
    public SizeValue Top => PositionGroup.Top;
    public SizeValue Right => PositionGroup.Right;
    public SizeValue Bottom => PositionGroup.Bottom;
    public SizeValue Left => PositionGroup.Left;
    /// <summary>
    /// The inset accessors apply the Rtl swap to Left and Right. Top and Bottom are never affected
    /// by direction.
    /// </summary>
    public SizeValue InsetInlineStart =>
        TextGroup.Direction == CssDirection.Rtl ? PositionGroup.Right : PositionGroup.Left;
    public SizeValue InsetInlineEnd =>
        TextGroup.Direction == CssDirection.Rtl ? PositionGroup.Left : PositionGroup.Right;
    /// <summary>
    /// A z-index change is a Structure difference in Diff, the same class as position and
    /// isolation.
    /// </summary>
    public IntegerOrAuto ZIndex => PositionGroup.ZIndex;
    public CssIsolation Isolation => PositionGroup.Isolation;

    public CssFlexDirection FlexDirection => FlexGroup.FlexDirection;
    public CssFlexWrap FlexWrap => FlexGroup.FlexWrap;
    /// <summary>
    /// The flex factors are plain floats compared exactly in Diff. Any difference in
    /// representation, such as 1 against 1.0000001, therefore counts as a Layout change.
    /// </summary>
    public float FlexGrow => FlexGroup.FlexGrow;
    public float FlexShrink => FlexGroup.FlexShrink;
    public SizeValue FlexBasis => FlexGroup.FlexBasis;
    public CssJustifyContent JustifyContent => FlexGroup.JustifyContent;
    public CssAlignItems AlignItems => FlexGroup.AlignItems;
    public CssAlignSelf AlignSelf => FlexGroup.AlignSelf;
    public CssAlignContent AlignContent => FlexGroup.AlignContent;
    public SizeValue RowGap => FlexGroup.RowGap;
    public SizeValue ColumnGap => FlexGroup.ColumnGap;
    public int Order => FlexGroup.Order;
    public CssJustifyItems JustifyItems => FlexGroup.JustifyItems;
    public CssJustifySelf JustifySelf => FlexGroup.JustifySelf;
    /// <summary>
    /// The grid and justify values live in FlexGroup next to the flex ones. A style differing only
    /// in a grid value therefore breaks the reference shortcut for this group, and every flex field
    /// gets compared as well.
    /// </summary>
    public CssGridTrackList GridTemplateColumns => FlexGroup.GridTemplateColumns;
    public CssGridTrackList GridTemplateRows => FlexGroup.GridTemplateRows;
    public CssGridTemplateAreas GridTemplateAreas => FlexGroup.GridTemplateAreas;
    public CssGridTrackList GridAutoColumns => FlexGroup.GridAutoColumns;
    public CssGridTrackList GridAutoRows => FlexGroup.GridAutoRows;
    public CssGridAutoFlow GridAutoFlow => FlexGroup.GridAutoFlow;
    public CssGridLine GridRowStart => FlexGroup.GridRowStart;
    public CssGridLine GridRowEnd => FlexGroup.GridRowEnd;
    public CssGridLine GridColumnStart => FlexGroup.GridColumnStart;
    public CssGridLine GridColumnEnd => FlexGroup.GridColumnEnd;

    /// <summary>
    /// Border widths are stored as floats and printed with ValueText.Px. In Diff a width change is
    /// Layout, while changes to border style, colour, radius and border-image are Paint.
    /// </summary>
    public float BorderTopWidth => BorderGroup.BorderTopWidth;
    public float BorderRightWidth => BorderGroup.BorderRightWidth;
    public float BorderBottomWidth => BorderGroup.BorderBottomWidth;
    public float BorderLeftWidth => BorderGroup.BorderLeftWidth;
    public CssLineStyle BorderTopStyle => BorderGroup.BorderTopStyle;
    public CssLineStyle BorderRightStyle => BorderGroup.BorderRightStyle;
    public CssLineStyle BorderBottomStyle => BorderGroup.BorderBottomStyle;
    public CssLineStyle BorderLeftStyle => BorderGroup.BorderLeftStyle;
    public CssColor BorderTopColor => BorderGroup.BorderTopColor;
    public CssColor BorderRightColor => BorderGroup.BorderRightColor;
    public CssColor BorderBottomColor => BorderGroup.BorderBottomColor;
    public CssColor BorderLeftColor => BorderGroup.BorderLeftColor;
    /// <summary>
    /// The six logical border accessors use the same Rtl-only swap for width, style and colour.
    /// Under rtl, start reads the right border and end reads the left.
    /// </summary>
    public float BorderInlineStartWidth =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderRightWidth : BorderGroup.BorderLeftWidth;
    public CssLineStyle BorderInlineStartStyle =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderRightStyle : BorderGroup.BorderLeftStyle;
    public CssColor BorderInlineStartColor =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderRightColor : BorderGroup.BorderLeftColor;
    public float BorderInlineEndWidth =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderLeftWidth : BorderGroup.BorderRightWidth;
    public CssLineStyle BorderInlineEndStyle =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderLeftStyle : BorderGroup.BorderRightStyle;
    public CssColor BorderInlineEndColor =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderLeftColor : BorderGroup.BorderRightColor;
    /// <summary>
    /// Radii are stored only by physical corner; the logical corner accessors below choose among
    /// these four.
    /// </summary>
    public CornerRadius BorderTopLeftRadius => BorderGroup.BorderTopLeftRadius;
    public CornerRadius BorderTopRightRadius => BorderGroup.BorderTopRightRadius;
    public CornerRadius BorderBottomRightRadius => BorderGroup.BorderBottomRightRadius;
    public CornerRadius BorderBottomLeftRadius => BorderGroup.BorderBottomLeftRadius;
    /// <summary>
    /// Logical corners swap only horizontally. Start-start is top-left in ltr and top-right in rtl,
    /// and end-start is bottom-left in ltr and bottom-right in rtl. Top and bottom never trade
    /// places.
    /// </summary>
    public CornerRadius BorderStartStartRadius =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderTopRightRadius : BorderGroup.BorderTopLeftRadius;
    public CornerRadius BorderStartEndRadius =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderTopLeftRadius : BorderGroup.BorderTopRightRadius;
    public CornerRadius BorderEndStartRadius =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderBottomRightRadius : BorderGroup.BorderBottomLeftRadius;
    public CornerRadius BorderEndEndRadius =>
        TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderBottomLeftRadius : BorderGroup.BorderBottomRightRadius;

    /// <summary>
    /// Background layers are stored as separate CssList values, one per longhand. Diff compares
    /// each list with object.Equals, and every background difference is Paint.
    /// </summary>
    public CssColor BackgroundColor => BackgroundGroup.BackgroundColor;
    public ImageList BackgroundImage => BackgroundGroup.BackgroundImage;
    public CssList<CssBlendMode> BackgroundBlendMode => BackgroundGroup.BackgroundBlendMode;
    public CssList<LengthPercentage> BackgroundPositionX => BackgroundGroup.BackgroundPositionX;
    public CssList<LengthPercentage> BackgroundPositionY => BackgroundGroup.BackgroundPositionY;
    public CssList<CssBackgroundSize> BackgroundSize => BackgroundGroup.BackgroundSize;
    public CssList<CssBackgroundRepeat> BackgroundRepeat => BackgroundGroup.BackgroundRepeat;
    public CssList<CssBackgroundAttachment> BackgroundAttachment => BackgroundGroup.BackgroundAttachment;
    public CssList<CssBackgroundOrigin> BackgroundOrigin => BackgroundGroup.BackgroundOrigin;
    public CssList<CssBackgroundClip> BackgroundClip => BackgroundGroup.BackgroundClip;

    /// <summary>
    /// Opacity is the only effects field whose change is Composite. The rest of this group is
    /// Paint, except mix-blend-mode, which is Structure.
    /// </summary>
    public float Opacity => EffectsGroup.Opacity;
    public ShadowList BoxShadow => EffectsGroup.BoxShadow;
    public CssTextOverflow TextOverflow => EffectsGroup.TextOverflow;
    public float OutlineWidth => EffectsGroup.OutlineWidth;
    public CssLineStyle OutlineStyle => EffectsGroup.OutlineStyle;
    public CssColor OutlineColor => EffectsGroup.OutlineColor;
    public LengthPercentage OutlineOffset => EffectsGroup.OutlineOffset;
    public CssObjectFit ObjectFit => EffectsGroup.ObjectFit;
    public PositionValue ObjectPosition => EffectsGroup.ObjectPosition;
    public CssFilterList Filter => EffectsGroup.Filter;
    public CssFilterList BackdropFilter => EffectsGroup.BackdropFilter;
    public CssClipPath ClipPath => EffectsGroup.ClipPath;
    public CssBlendMode MixBlendMode => EffectsGroup.MixBlendMode;
    public CssTextDecorationLine TextDecorationLine => EffectsGroup.TextDecorationLine;
    public CssTextDecorationStyle TextDecorationStyle => EffectsGroup.TextDecorationStyle;
    public CssColor TextDecorationColor => EffectsGroup.TextDecorationColor;
    public CssDecorationThickness TextDecorationThickness => EffectsGroup.TextDecorationThickness;
    public ImageList MaskImage => EffectsGroup.MaskImage;
    public CssList<CssMaskMode> MaskMode => EffectsGroup.MaskMode;
    /// <summary>
    /// MaskRepeat, MaskPosition and MaskSize are kept as raw strings. GetPropertyValueText returns
    /// them verbatim, and Diff compares them by string value.
    /// </summary>
    public string MaskRepeat => EffectsGroup.MaskRepeat;
    public string MaskPosition => EffectsGroup.MaskPosition;
    public CssList<CssMaskClip> MaskClip => EffectsGroup.MaskClip;
    public CssList<CssMaskOrigin> MaskOrigin => EffectsGroup.MaskOrigin;
    public string MaskSize => EffectsGroup.MaskSize;
    public CssList<CssMaskComposite> MaskComposite => EffectsGroup.MaskComposite;
    public CssMaskType MaskType => EffectsGroup.MaskType;

    /// <summary>
    /// Every field of the transform group, including perspective, backface visibility and transform
    /// style, is classed as Composite in Diff.
    /// </summary>
    public CssTransformList Transform => TransformGroup.Transform;
    public CssTransformOrigin TransformOrigin => TransformGroup.TransformOrigin;
    public CssTransformBox TransformBox => TransformGroup.TransformBox;
    public CssTranslate Translate => TransformGroup.Translate;
    public CssRotate Rotate => TransformGroup.Rotate;
    public CssScale Scale => TransformGroup.Scale;
    /// <summary>
    /// A negative stored perspective prints as "none". Zero and positive values go through
    /// ValueText.Px, so 0 prints as a length, not as none.
    /// </summary>
    public float Perspective => TransformGroup.Perspective;
    public PositionValue PerspectiveOrigin => TransformGroup.PerspectiveOrigin;
    public CssBackfaceVisibility BackfaceVisibility => TransformGroup.BackfaceVisibility;
    public CssTransformStyle TransformStyle => TransformGroup.TransformStyle;

    /// <summary>
    /// Transition and animation settings are parallel lists. Every change among them is Behavior
    /// only and by itself requests neither layout nor paint.
    /// </summary>
    public CssList<string> TransitionProperty => AnimationGroup.TransitionProperty;
    public CssList<float> TransitionDuration => AnimationGroup.TransitionDuration;
    public CssList<CssEasingFunction> TransitionTimingFunction => AnimationGroup.TransitionTimingFunction;
    public CssList<float> TransitionDelay => AnimationGroup.TransitionDelay;
    public CssList<CssTransitionBehavior> TransitionBehavior => AnimationGroup.TransitionBehavior;
    public CssList<string> AnimationName => AnimationGroup.AnimationName;
    public CssList<float> AnimationDuration => AnimationGroup.AnimationDuration;
    public CssList<CssEasingFunction> AnimationTimingFunction => AnimationGroup.AnimationTimingFunction;
    public CssList<float> AnimationDelay => AnimationGroup.AnimationDelay;
    /// <summary>
    /// Positive infinity in this list prints as "infinite"; any other count prints as a plain
    /// number.
    /// </summary>
    public CssList<float> AnimationIterationCount => AnimationGroup.AnimationIterationCount;
    public CssList<CssAnimationDirection> AnimationDirection => AnimationGroup.AnimationDirection;
    public CssList<CssAnimationFillMode> AnimationFillMode => AnimationGroup.AnimationFillMode;
    public CssList<CssAnimationPlayState> AnimationPlayState => AnimationGroup.AnimationPlayState;
    public CssList<CssAnimationComposition> AnimationComposition => AnimationGroup.AnimationComposition;

    /// <summary>
    /// The behaviour group covers interaction and scrolling values, all classed Behavior in Diff
    /// except scrollbar width and gutter, which are Layout.
    /// </summary>
    public CssUserSelect UserSelect => BehaviorGroup.UserSelect;
    public CssTouchAction TouchAction => BehaviorGroup.TouchAction;
    public CssList<string> WillChange => BehaviorGroup.WillChange;
    public CssScrollBehavior ScrollBehavior => BehaviorGroup.ScrollBehavior;
    public CssOverscrollBehavior OverscrollBehaviorX => BehaviorGroup.OverscrollBehaviorX;
    public CssOverscrollBehavior OverscrollBehaviorY => BehaviorGroup.OverscrollBehaviorY;
    public CssScrollSnapType ScrollSnapType => BehaviorGroup.ScrollSnapType;
    public CssScrollSnapAlign ScrollSnapAlign => BehaviorGroup.ScrollSnapAlign;
    public CssScrollSnapStop ScrollSnapStop => BehaviorGroup.ScrollSnapStop;
    /// <summary>
    /// Scroll margins are floats printed as pixels, while scroll paddings are SizeValue and printed
    /// with their own ToString.
    /// </summary>
    public float ScrollMarginTop => BehaviorGroup.ScrollMarginTop;
    public float ScrollMarginRight => BehaviorGroup.ScrollMarginRight;
    public float ScrollMarginBottom => BehaviorGroup.ScrollMarginBottom;
    public float ScrollMarginLeft => BehaviorGroup.ScrollMarginLeft;
    /// <summary>
    /// The same Rtl swap applied to scroll margins; the scroll-padding pair below follows the
    /// identical rule.
    /// </summary>
    public float ScrollMarginInlineStart =>
        TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollMarginRight : BehaviorGroup.ScrollMarginLeft;
    public float ScrollMarginInlineEnd =>
        TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollMarginLeft : BehaviorGroup.ScrollMarginRight;
    public SizeValue ScrollPaddingTop => BehaviorGroup.ScrollPaddingTop;
    public SizeValue ScrollPaddingRight => BehaviorGroup.ScrollPaddingRight;
    public SizeValue ScrollPaddingBottom => BehaviorGroup.ScrollPaddingBottom;
    public SizeValue ScrollPaddingLeft => BehaviorGroup.ScrollPaddingLeft;
    public SizeValue ScrollPaddingInlineStart =>
        TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollPaddingRight : BehaviorGroup.ScrollPaddingLeft;
    public SizeValue ScrollPaddingInlineEnd =>
        TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollPaddingLeft : BehaviorGroup.ScrollPaddingRight;
    public CssScrollbarWidth ScrollbarWidth => BehaviorGroup.ScrollbarWidth;
    public CssScrollbarGutter ScrollbarGutter => BehaviorGroup.ScrollbarGutter;

    /// <summary>
    /// In Diff, every font change is Layout except the two smoothing settings, which are Paint.
    /// </summary>
    public FontFamilyList FontFamily => FontGroup.FontFamily;
    /// <summary>
    /// The computed float font size. CreateInitial copies this very field into the StyleComputer
    /// right after font-size is applied.
    /// </summary>
    public float FontSize => FontGroup.FontSize;
    public float FontWeight => FontGroup.FontWeight;
    public CssFontStyle FontStyle => FontGroup.FontStyle;
    /// <summary>
    /// FontStretch prints as a percentage, while FontWeight prints as a bare number.
    /// </summary>
    public float FontStretch => FontGroup.FontStretch;
    public LineHeight LineHeight => FontGroup.LineHeight;
    public CssList<CssFontFeature> FontFeatureSettings => FontGroup.FontFeatureSettings;
    public CssList<CssFontVariation> FontVariationSettings => FontGroup.FontVariationSettings;
    public CssFontVariantNumeric FontVariantNumeric => FontGroup.FontVariantNumeric;
    public CssFontVariantCaps FontVariantCaps => FontGroup.FontVariantCaps;
    public CssFontKerning FontKerning => FontGroup.FontKerning;
    public CssFontOpticalSizing FontOpticalSizing => FontGroup.FontOpticalSizing;
    public CssFontSmoothing WebkitFontSmoothing => FontGroup.WebkitFontSmoothing;
    public CssOsxFontSmoothing MozOsxFontSmoothing => FontGroup.MozOsxFontSmoothing;

    /// <summary>
    /// Besides being a property of its own, this colour is the only context ResolveColor hands to
    /// CssColor.Resolve.
    /// </summary>
    public CssColor Color => TextGroup.Color;
    public CssTextAlign TextAlign => TextGroup.TextAlign;
    /// <summary>
    /// Direction drives every logical accessor, so those values change with it even when no
    /// physical field changes. A direction change counts as Layout in Diff.
    /// </summary>
    public CssDirection Direction => TextGroup.Direction;
    public CssWhiteSpace WhiteSpace => TextGroup.WhiteSpace;
    public CssWordBreak WordBreak => TextGroup.WordBreak;
    public CssOverflowWrap OverflowWrap => TextGroup.OverflowWrap;
    public CssVisibility Visibility => TextGroup.Visibility;
    public CssImageRendering ImageRendering => TextGroup.ImageRendering;
    /// <summary>
    /// Letter and word spacing of exactly 0 print as "normal", so an explicit zero and normal read
    /// back the same.
    /// </summary>
    public float LetterSpacing => TextGroup.LetterSpacing;
    public float WordSpacing => TextGroup.WordSpacing;
    public CssTextIndent TextIndent => TextGroup.TextIndent;
    public CssTabSize TabSize => TextGroup.TabSize;
    public CssTextWrapMode TextWrapMode => TextGroup.TextWrapMode;
    public CssTextWrapStyle TextWrapStyle => TextGroup.TextWrapStyle;
    public CssTextTransform TextTransform => TextGroup.TextTransform;
    public ShadowList TextShadow => TextGroup.TextShadow;
    public SizeValue TextUnderlineOffset => TextGroup.TextUnderlineOffset;
    public CssTextUnderlinePosition TextUnderlinePosition => TextGroup.TextUnderlinePosition;
    public CssHyphens Hyphens => TextGroup.Hyphens;
    public CssColor WebkitTextFillColor => TextGroup.WebkitTextFillColor;
    public CssQuotes Quotes => TextGroup.Quotes;
    public CssListStyleType ListStyleType => TextGroup.ListStyleType;
    public CssListStylePosition ListStylePosition => TextGroup.ListStylePosition;
    public ImageList ListStyleImage => TextGroup.ListStyleImage;
    public CssBorderCollapse BorderCollapse => TextGroup.BorderCollapse;
    public CssBorderSpacing BorderSpacing => TextGroup.BorderSpacing;
    public CssCaptionSide CaptionSide => TextGroup.CaptionSide;
    public CssEmptyCells EmptyCells => TextGroup.EmptyCells;
    /// <summary>
    /// CaretColor and AccentColor are CssAutoColor, a different type from CssColor, and nothing
    /// here passes them through ResolveColor.
    /// </summary>
    public CssAutoColor CaretColor => TextGroup.CaretColor;
    public CssAutoColor AccentColor => TextGroup.AccentColor;
    public CssScrollbarColor ScrollbarColor => TextGroup.ScrollbarColor;
    public CssColorScheme ColorScheme => TextGroup.ColorScheme;
    public CssSvgPaint Fill => TextGroup.Fill;
    public CssSvgPaint Stroke => TextGroup.Stroke;
    public LengthPercentage StrokeWidth => TextGroup.StrokeWidth;
    public CssForcedColorAdjust ForcedColorAdjust => TextGroup.ForcedColorAdjust;

    /// <summary>
    /// Interaction group: cursor, pointer-events and interpolate-size, all classed Behavior in
    /// Diff.
    /// </summary>
    public CssCursor Cursor => InteractionGroup.Cursor;
    public CssPointerEvents PointerEvents => InteractionGroup.PointerEvents;
    public CssInterpolateSize InterpolateSize => InteractionGroup.InterpolateSize;

    /// <summary>
    /// The border-image values belong to BorderGroup even though they are exposed after the
    /// interaction accessors. Diff classes every one of them as Paint.
    /// </summary>
    public ImageList BorderImageSource => BorderGroup.BorderImageSource;
    public CssBorderImageSlice BorderImageSlice => BorderGroup.BorderImageSlice;
    public CssBorderImageSides BorderImageWidth => BorderGroup.BorderImageWidth;
    public CssBorderImageSides BorderImageOutset => BorderGroup.BorderImageOutset;
    public CssBorderImageRepeat BorderImageRepeat => BorderGroup.BorderImageRepeat;

    /// <summary>
    /// Captures the builder's state by plain assignment. No group is copied, so afterwards the
    /// style and the builder refer to the same group objects. IsAnimatedSample is not assigned here
    /// and starts false.
    /// </summary>
    internal ComputedStyle(StyleBuilder b)
    {
        BoxGroup = b.Box;
        PositionGroup = b.Position;
        FlexGroup = b.Flex;
        BorderGroup = b.Border;
        BackgroundGroup = b.Background;
        EffectsGroup = b.Effects;
        TransformGroup = b.Transform;
        AnimationGroup = b.Animation;
        BehaviorGroup = b.Behavior;
        FontGroup = b.Font;
        TextGroup = b.Text;
        InteractionGroup = b.Interaction;
        // The custom-property map is shared by reference as well, which is exactly what Diff's
        // reference test on CustomProperties compares.
        CustomProperties = b.CustomProperties;
        RootFontSize = b.RootFontSize;
        RootLineHeight = b.RootLineHeight;
        Flags = b.Flags;
    }

    /// <summary>
    /// Compares two non-null styles one group at a time. A group is skipped when both styles hold
    /// the same object. Otherwise every field in it is compared, and each mismatch ORs in its
    /// category with no early exit, so the result lists every category touched. Value fields use
    /// Equals or !=. Reference-typed fields use the static object.Equals, which treats two nulls as
    /// equal and a single null as a difference.
    /// </summary>
    private static StyleDifference DiffGroups(ComputedStyle a, ComputedStyle b)
    {
        StyleDifference diff = StyleDifference.None;
        // Skipping on identity means two distinct box groups with equal contents are still
        // compared field by field, and then contribute no bits.
        if (!ReferenceEquals(a.BoxGroup, b.BoxGroup))
        {
            BoxStyleGroup ga = a.BoxGroup;
            BoxStyleGroup gb = b.BoxGroup;
            // Display is Structure; sizes, margins and padding in this block are Layout.
            if (ga.Display != gb.Display) diff |= StyleDifference.Structure;
            if (ga.BoxSizing != gb.BoxSizing) diff |= StyleDifference.Layout;
            if (!ga.Width.Equals(gb.Width)) diff |= StyleDifference.Layout;
            if (!ga.Height.Equals(gb.Height)) diff |= StyleDifference.Layout;
            if (!ga.MinWidth.Equals(gb.MinWidth)) diff |= StyleDifference.Layout;
            if (!ga.MinHeight.Equals(gb.MinHeight)) diff |= StyleDifference.Layout;
            if (!ga.MaxWidth.Equals(gb.MaxWidth)) diff |= StyleDifference.Layout;
            if (!ga.MaxHeight.Equals(gb.MaxHeight)) diff |= StyleDifference.Layout;
            if (!ga.MarginTop.Equals(gb.MarginTop)) diff |= StyleDifference.Layout;
            if (!ga.MarginRight.Equals(gb.MarginRight)) diff |= StyleDifference.Layout;
            if (!ga.MarginBottom.Equals(gb.MarginBottom)) diff |= StyleDifference.Layout;
            if (!ga.MarginLeft.Equals(gb.MarginLeft)) diff |= StyleDifference.Layout;
            if (!ga.PaddingTop.Equals(gb.PaddingTop)) diff |= StyleDifference.Layout;
            if (!ga.PaddingRight.Equals(gb.PaddingRight)) diff |= StyleDifference.Layout;
            if (!ga.PaddingBottom.Equals(gb.PaddingBottom)) diff |= StyleDifference.Layout;
            if (!ga.PaddingLeft.Equals(gb.PaddingLeft)) diff |= StyleDifference.Layout;
            // Overflow on either axis is Structure, the same class as display.
            if (ga.OverflowX != gb.OverflowX) diff |= StyleDifference.Structure;
            if (ga.OverflowY != gb.OverflowY) diff |= StyleDifference.Structure;
            if (!ga.AspectRatio.Equals(gb.AspectRatio)) diff |= StyleDifference.Layout;
            if (!ga.VerticalAlign.Equals(gb.VerticalAlign)) diff |= StyleDifference.Layout;
            if (ga.FieldSizing != gb.FieldSizing) diff |= StyleDifference.Layout;
            if (ga.ContainerType != gb.ContainerType) diff |= StyleDifference.Layout;
            // ContainerName is a list compared with object.Equals, so the outcome follows whatever
            // equality CssList defines.
            if (!Equals(ga.ContainerName, gb.ContainerName)) diff |= StyleDifference.Layout;
            if (ga.WebkitLineClamp != gb.WebkitLineClamp) diff |= StyleDifference.Layout;
            if (ga.WebkitBoxOrient != gb.WebkitBoxOrient) diff |= StyleDifference.Layout;
            // Content changes are Structure. In this group, counters are Behavior, appearance is
            // Paint and resize is Behavior.
            if (!Equals(ga.Content, gb.Content)) diff |= StyleDifference.Structure;
            if (!Equals(ga.CounterReset, gb.CounterReset)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.CounterIncrement, gb.CounterIncrement)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.CounterSet, gb.CounterSet)) diff |= StyleDifference.Behavior;
            if (ga.TableLayout != gb.TableLayout) diff |= StyleDifference.Layout;
            if (ga.Appearance != gb.Appearance) diff |= StyleDifference.Paint;
            if (ga.Resize != gb.Resize) diff |= StyleDifference.Behavior;
            if (ga.Contain != gb.Contain) diff |= StyleDifference.Layout;
        }

        // Position, z-index and isolation are Structure; the four physical insets are Layout.
        if (!ReferenceEquals(a.PositionGroup, b.PositionGroup))
        {
            PositionStyleGroup ga = a.PositionGroup;
            PositionStyleGroup gb = b.PositionGroup;
            if (ga.Position != gb.Position) diff |= StyleDifference.Structure;
            if (!ga.Top.Equals(gb.Top)) diff |= StyleDifference.Layout;
            if (!ga.Right.Equals(gb.Right)) diff |= StyleDifference.Layout;
            if (!ga.Bottom.Equals(gb.Bottom)) diff |= StyleDifference.Layout;
            if (!ga.Left.Equals(gb.Left)) diff |= StyleDifference.Layout;
            if (!ga.ZIndex.Equals(gb.ZIndex)) diff |= StyleDifference.Structure;
            if (ga.Isolation != gb.Isolation) diff |= StyleDifference.Structure;
        }

        // Besides the flex values, this group holds the grid and justify values, and every one of
        // them is Layout.
        if (!ReferenceEquals(a.FlexGroup, b.FlexGroup))
        {
            FlexStyleGroup ga = a.FlexGroup;
            FlexStyleGroup gb = b.FlexGroup;
            if (ga.FlexDirection != gb.FlexDirection) diff |= StyleDifference.Layout;
            if (ga.FlexWrap != gb.FlexWrap) diff |= StyleDifference.Layout;
            // Exact float comparison: any representable difference in grow or shrink triggers
            // Layout.
            if (ga.FlexGrow != gb.FlexGrow) diff |= StyleDifference.Layout;
            if (ga.FlexShrink != gb.FlexShrink) diff |= StyleDifference.Layout;
            if (!ga.FlexBasis.Equals(gb.FlexBasis)) diff |= StyleDifference.Layout;
            if (ga.JustifyContent != gb.JustifyContent) diff |= StyleDifference.Layout;
            if (ga.AlignItems != gb.AlignItems) diff |= StyleDifference.Layout;
            if (ga.AlignSelf != gb.AlignSelf) diff |= StyleDifference.Layout;
            if (ga.AlignContent != gb.AlignContent) diff |= StyleDifference.Layout;
            if (!ga.RowGap.Equals(gb.RowGap)) diff |= StyleDifference.Layout;
            if (!ga.ColumnGap.Equals(gb.ColumnGap)) diff |= StyleDifference.Layout;
            if (ga.Order != gb.Order) diff |= StyleDifference.Layout;
            if (ga.JustifyItems != gb.JustifyItems) diff |= StyleDifference.Layout;
            if (ga.JustifySelf != gb.JustifySelf) diff |= StyleDifference.Layout;
            // Grid tracks and areas use object.Equals, so equality is whatever those types define,
            // and null equals only null.
            if (!Equals(ga.GridTemplateColumns, gb.GridTemplateColumns)) diff |= StyleDifference.Layout;
            if (!Equals(ga.GridTemplateRows, gb.GridTemplateRows)) diff |= StyleDifference.Layout;
            if (!Equals(ga.GridTemplateAreas, gb.GridTemplateAreas)) diff |= StyleDifference.Layout;
            if (!Equals(ga.GridAutoColumns, gb.GridAutoColumns)) diff |= StyleDifference.Layout;
            if (!Equals(ga.GridAutoRows, gb.GridAutoRows)) diff |= StyleDifference.Layout;
            if (ga.GridAutoFlow != gb.GridAutoFlow) diff |= StyleDifference.Layout;
            if (ga.GridRowStart != gb.GridRowStart) diff |= StyleDifference.Layout;
            if (ga.GridRowEnd != gb.GridRowEnd) diff |= StyleDifference.Layout;
            if (ga.GridColumnStart != gb.GridColumnStart) diff |= StyleDifference.Layout;
            if (ga.GridColumnEnd != gb.GridColumnEnd) diff |= StyleDifference.Layout;
        }

        // Border widths are Layout; styles, colours, radii and all border-image fields are Paint.
        if (!ReferenceEquals(a.BorderGroup, b.BorderGroup))
        {
            BorderStyleGroup ga = a.BorderGroup;
            BorderStyleGroup gb = b.BorderGroup;
            if (ga.BorderTopWidth != gb.BorderTopWidth) diff |= StyleDifference.Layout;
            if (ga.BorderRightWidth != gb.BorderRightWidth) diff |= StyleDifference.Layout;
            if (ga.BorderBottomWidth != gb.BorderBottomWidth) diff |= StyleDifference.Layout;
            if (ga.BorderLeftWidth != gb.BorderLeftWidth) diff |= StyleDifference.Layout;
            if (ga.BorderTopStyle != gb.BorderTopStyle) diff |= StyleDifference.Paint;
            if (ga.BorderRightStyle != gb.BorderRightStyle) diff |= StyleDifference.Paint;
            if (ga.BorderBottomStyle != gb.BorderBottomStyle) diff |= StyleDifference.Paint;
            if (ga.BorderLeftStyle != gb.BorderLeftStyle) diff |= StyleDifference.Paint;
            if (!ga.BorderTopColor.Equals(gb.BorderTopColor)) diff |= StyleDifference.Paint;
            if (!ga.BorderRightColor.Equals(gb.BorderRightColor)) diff |= StyleDifference.Paint;
            if (!ga.BorderBottomColor.Equals(gb.BorderBottomColor)) diff |= StyleDifference.Paint;
            if (!ga.BorderLeftColor.Equals(gb.BorderLeftColor)) diff |= StyleDifference.Paint;
            if (!ga.BorderTopLeftRadius.Equals(gb.BorderTopLeftRadius)) diff |= StyleDifference.Paint;
            if (!ga.BorderTopRightRadius.Equals(gb.BorderTopRightRadius)) diff |= StyleDifference.Paint;
            if (!ga.BorderBottomRightRadius.Equals(gb.BorderBottomRightRadius)) diff |= StyleDifference.Paint;
            if (!ga.BorderBottomLeftRadius.Equals(gb.BorderBottomLeftRadius)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BorderImageSource, gb.BorderImageSource)) diff |= StyleDifference.Paint;
            if (!ga.BorderImageSlice.Equals(gb.BorderImageSlice)) diff |= StyleDifference.Paint;
            if (!ga.BorderImageWidth.Equals(gb.BorderImageWidth)) diff |= StyleDifference.Paint;
            if (!ga.BorderImageOutset.Equals(gb.BorderImageOutset)) diff |= StyleDifference.Paint;
            if (!ga.BorderImageRepeat.Equals(gb.BorderImageRepeat)) diff |= StyleDifference.Paint;
        }

        // Every background field is Paint, and the list fields compare with object.Equals.
        if (!ReferenceEquals(a.BackgroundGroup, b.BackgroundGroup))
        {
            BackgroundStyleGroup ga = a.BackgroundGroup;
            BackgroundStyleGroup gb = b.BackgroundGroup;
            if (!ga.BackgroundColor.Equals(gb.BackgroundColor)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundImage, gb.BackgroundImage)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundBlendMode, gb.BackgroundBlendMode)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundPositionX, gb.BackgroundPositionX)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundPositionY, gb.BackgroundPositionY)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundSize, gb.BackgroundSize)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundRepeat, gb.BackgroundRepeat)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundAttachment, gb.BackgroundAttachment)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundOrigin, gb.BackgroundOrigin)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackgroundClip, gb.BackgroundClip)) diff |= StyleDifference.Paint;
        }

        // The effects group mixes three categories: opacity is Composite, mix-blend-mode is
        // Structure, and everything else is Paint.
        if (!ReferenceEquals(a.EffectsGroup, b.EffectsGroup))
        {
            EffectsStyleGroup ga = a.EffectsGroup;
            EffectsStyleGroup gb = b.EffectsGroup;
            if (ga.Opacity != gb.Opacity) diff |= StyleDifference.Composite;
            if (!Equals(ga.BoxShadow, gb.BoxShadow)) diff |= StyleDifference.Paint;
            if (ga.TextOverflow != gb.TextOverflow) diff |= StyleDifference.Paint;
            if (ga.OutlineWidth != gb.OutlineWidth) diff |= StyleDifference.Paint;
            if (ga.OutlineStyle != gb.OutlineStyle) diff |= StyleDifference.Paint;
            if (!ga.OutlineColor.Equals(gb.OutlineColor)) diff |= StyleDifference.Paint;
            if (!ga.OutlineOffset.Equals(gb.OutlineOffset)) diff |= StyleDifference.Paint;
            if (ga.ObjectFit != gb.ObjectFit) diff |= StyleDifference.Paint;
            if (!ga.ObjectPosition.Equals(gb.ObjectPosition)) diff |= StyleDifference.Paint;
            if (!Equals(ga.Filter, gb.Filter)) diff |= StyleDifference.Paint;
            if (!Equals(ga.BackdropFilter, gb.BackdropFilter)) diff |= StyleDifference.Paint;
            if (!Equals(ga.ClipPath, gb.ClipPath)) diff |= StyleDifference.Paint;
            // The only Structure field in the effects group.
            if (ga.MixBlendMode != gb.MixBlendMode) diff |= StyleDifference.Structure;
            if (ga.TextDecorationLine != gb.TextDecorationLine) diff |= StyleDifference.Paint;
            if (ga.TextDecorationStyle != gb.TextDecorationStyle) diff |= StyleDifference.Paint;
            if (!ga.TextDecorationColor.Equals(gb.TextDecorationColor)) diff |= StyleDifference.Paint;
            if (!ga.TextDecorationThickness.Equals(gb.TextDecorationThickness)) diff |= StyleDifference.Paint;
            if (!Equals(ga.MaskImage, gb.MaskImage)) diff |= StyleDifference.Paint;
            if (!Equals(ga.MaskMode, gb.MaskMode)) diff |= StyleDifference.Paint;
            // These three mask fields are strings, so != here compares their text, not their
            // references.
            if (ga.MaskRepeat != gb.MaskRepeat) diff |= StyleDifference.Paint;
            if (ga.MaskPosition != gb.MaskPosition) diff |= StyleDifference.Paint;
            if (!Equals(ga.MaskClip, gb.MaskClip)) diff |= StyleDifference.Paint;
            if (!Equals(ga.MaskOrigin, gb.MaskOrigin)) diff |= StyleDifference.Paint;
            if (ga.MaskSize != gb.MaskSize) diff |= StyleDifference.Paint;
            if (!Equals(ga.MaskComposite, gb.MaskComposite)) diff |= StyleDifference.Paint;
            if (ga.MaskType != gb.MaskType) diff |= StyleDifference.Paint;
        }

        // Every transform field is Composite, so a change confined to this group never sets Layout
        // or Paint.
        if (!ReferenceEquals(a.TransformGroup, b.TransformGroup))
        {
            TransformStyleGroup ga = a.TransformGroup;
            TransformStyleGroup gb = b.TransformGroup;
            if (!Equals(ga.Transform, gb.Transform)) diff |= StyleDifference.Composite;
            if (!ga.TransformOrigin.Equals(gb.TransformOrigin)) diff |= StyleDifference.Composite;
            if (ga.TransformBox != gb.TransformBox) diff |= StyleDifference.Composite;
            if (!ga.Translate.Equals(gb.Translate)) diff |= StyleDifference.Composite;
            if (!ga.Rotate.Equals(gb.Rotate)) diff |= StyleDifference.Composite;
            if (!ga.Scale.Equals(gb.Scale)) diff |= StyleDifference.Composite;
            if (ga.Perspective != gb.Perspective) diff |= StyleDifference.Composite;
            if (!ga.PerspectiveOrigin.Equals(gb.PerspectiveOrigin)) diff |= StyleDifference.Composite;
            if (ga.BackfaceVisibility != gb.BackfaceVisibility) diff |= StyleDifference.Composite;
            if (ga.TransformStyle != gb.TransformStyle) diff |= StyleDifference.Composite;
        }

        // All animation and transition lists are Behavior, compared with object.Equals.
        if (!ReferenceEquals(a.AnimationGroup, b.AnimationGroup))
        {
            AnimationStyleGroup ga = a.AnimationGroup;
            AnimationStyleGroup gb = b.AnimationGroup;
            if (!Equals(ga.TransitionProperty, gb.TransitionProperty)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.TransitionDuration, gb.TransitionDuration)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.TransitionTimingFunction, gb.TransitionTimingFunction)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.TransitionDelay, gb.TransitionDelay)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.TransitionBehavior, gb.TransitionBehavior)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationName, gb.AnimationName)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationDuration, gb.AnimationDuration)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationTimingFunction, gb.AnimationTimingFunction)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationDelay, gb.AnimationDelay)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationIterationCount, gb.AnimationIterationCount)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationDirection, gb.AnimationDirection)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationFillMode, gb.AnimationFillMode)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationPlayState, gb.AnimationPlayState)) diff |= StyleDifference.Behavior;
            if (!Equals(ga.AnimationComposition, gb.AnimationComposition)) diff |= StyleDifference.Behavior;
        }

        // Everything in the behaviour group is Behavior except scrollbar width and gutter, which
        // are Layout.
        if (!ReferenceEquals(a.BehaviorGroup, b.BehaviorGroup))
        {
            BehaviorStyleGroup ga = a.BehaviorGroup;
            BehaviorStyleGroup gb = b.BehaviorGroup;
            if (ga.UserSelect != gb.UserSelect) diff |= StyleDifference.Behavior;
            if (ga.TouchAction != gb.TouchAction) diff |= StyleDifference.Behavior;
            if (!Equals(ga.WillChange, gb.WillChange)) diff |= StyleDifference.Behavior;
            if (ga.ScrollBehavior != gb.ScrollBehavior) diff |= StyleDifference.Behavior;
            if (ga.OverscrollBehaviorX != gb.OverscrollBehaviorX) diff |= StyleDifference.Behavior;
            if (ga.OverscrollBehaviorY != gb.OverscrollBehaviorY) diff |= StyleDifference.Behavior;
            if (!ga.ScrollSnapType.Equals(gb.ScrollSnapType)) diff |= StyleDifference.Behavior;
            if (!ga.ScrollSnapAlign.Equals(gb.ScrollSnapAlign)) diff |= StyleDifference.Behavior;
            if (ga.ScrollSnapStop != gb.ScrollSnapStop) diff |= StyleDifference.Behavior;
            // Scroll margins are floats compared exactly; the scroll paddings below use Equals.
            if (ga.ScrollMarginTop != gb.ScrollMarginTop) diff |= StyleDifference.Behavior;
            if (ga.ScrollMarginRight != gb.ScrollMarginRight) diff |= StyleDifference.Behavior;
            if (ga.ScrollMarginBottom != gb.ScrollMarginBottom) diff |= StyleDifference.Behavior;
            if (ga.ScrollMarginLeft != gb.ScrollMarginLeft) diff |= StyleDifference.Behavior;
            if (!ga.ScrollPaddingTop.Equals(gb.ScrollPaddingTop)) diff |= StyleDifference.Behavior;
            if (!ga.ScrollPaddingRight.Equals(gb.ScrollPaddingRight)) diff |= StyleDifference.Behavior;
            if (!ga.ScrollPaddingBottom.Equals(gb.ScrollPaddingBottom)) diff |= StyleDifference.Behavior;
            if (!ga.ScrollPaddingLeft.Equals(gb.ScrollPaddingLeft)) diff |= StyleDifference.Behavior;
            if (ga.ScrollbarWidth != gb.ScrollbarWidth) diff |= StyleDifference.Layout;
            if (ga.ScrollbarGutter != gb.ScrollbarGutter) diff |= StyleDifference.Layout;
        }

        // Font fields are Layout except the two smoothing values, which are Paint.
        if (!ReferenceEquals(a.FontGroup, b.FontGroup))
        {
            FontStyleGroup ga = a.FontGroup;
            FontStyleGroup gb = b.FontGroup;
            if (!Equals(ga.FontFamily, gb.FontFamily)) diff |= StyleDifference.Layout;
            if (ga.FontSize != gb.FontSize) diff |= StyleDifference.Layout;
            if (ga.FontWeight != gb.FontWeight) diff |= StyleDifference.Layout;
            if (ga.FontStyle != gb.FontStyle) diff |= StyleDifference.Layout;
            if (ga.FontStretch != gb.FontStretch) diff |= StyleDifference.Layout;
            if (!ga.LineHeight.Equals(gb.LineHeight)) diff |= StyleDifference.Layout;
            if (!Equals(ga.FontFeatureSettings, gb.FontFeatureSettings)) diff |= StyleDifference.Layout;
            if (!Equals(ga.FontVariationSettings, gb.FontVariationSettings)) diff |= StyleDifference.Layout;
            if (ga.FontVariantNumeric != gb.FontVariantNumeric) diff |= StyleDifference.Layout;
            if (ga.FontVariantCaps != gb.FontVariantCaps) diff |= StyleDifference.Layout;
            if (ga.FontKerning != gb.FontKerning) diff |= StyleDifference.Layout;
            if (ga.FontOpticalSizing != gb.FontOpticalSizing) diff |= StyleDifference.Layout;
            if (ga.WebkitFontSmoothing != gb.WebkitFontSmoothing) diff |= StyleDifference.Paint;
            if (ga.MozOsxFontSmoothing != gb.MozOsxFontSmoothing) diff |= StyleDifference.Paint;
        }

        // Text group: colour, visibility, shadow, underline, SVG paint and similar fields are
        // Paint. Alignment, wrapping, spacing, direction, list and table values are Layout.
        if (!ReferenceEquals(a.TextGroup, b.TextGroup))
        {
            TextStyleGroup ga = a.TextGroup;
            TextStyleGroup gb = b.TextGroup;
            // A color change ORs in only Paint.
            if (!ga.Color.Equals(gb.Color)) diff |= StyleDifference.Paint;
            if (ga.TextAlign != gb.TextAlign) diff |= StyleDifference.Layout;
            // Direction is Layout. The logical properties need no checks of their own, since they
            // are read from physical fields plus this value.
            if (ga.Direction != gb.Direction) diff |= StyleDifference.Layout;
            if (ga.WhiteSpace != gb.WhiteSpace) diff |= StyleDifference.Layout;
            if (ga.WordBreak != gb.WordBreak) diff |= StyleDifference.Layout;
            if (ga.OverflowWrap != gb.OverflowWrap) diff |= StyleDifference.Layout;
            if (ga.Visibility != gb.Visibility) diff |= StyleDifference.Paint;
            if (ga.ImageRendering != gb.ImageRendering) diff |= StyleDifference.Paint;
            if (ga.LetterSpacing != gb.LetterSpacing) diff |= StyleDifference.Layout;
            if (ga.WordSpacing != gb.WordSpacing) diff |= StyleDifference.Layout;
            if (!ga.TextIndent.Equals(gb.TextIndent)) diff |= StyleDifference.Layout;
            if (!ga.TabSize.Equals(gb.TabSize)) diff |= StyleDifference.Layout;
            if (ga.TextWrapMode != gb.TextWrapMode) diff |= StyleDifference.Layout;
            if (ga.TextWrapStyle != gb.TextWrapStyle) diff |= StyleDifference.Layout;
            if (ga.TextTransform != gb.TextTransform) diff |= StyleDifference.Layout;
            if (!Equals(ga.TextShadow, gb.TextShadow)) diff |= StyleDifference.Paint;
            if (!ga.TextUnderlineOffset.Equals(gb.TextUnderlineOffset)) diff |= StyleDifference.Paint;
            if (ga.TextUnderlinePosition != gb.TextUnderlinePosition) diff |= StyleDifference.Paint;
            if (ga.Hyphens != gb.Hyphens) diff |= StyleDifference.Layout;
            if (!ga.WebkitTextFillColor.Equals(gb.WebkitTextFillColor)) diff |= StyleDifference.Paint;
            if (!Equals(ga.Quotes, gb.Quotes)) diff |= StyleDifference.Layout;
            if (!ga.ListStyleType.Equals(gb.ListStyleType)) diff |= StyleDifference.Layout;
            if (ga.ListStylePosition != gb.ListStylePosition) diff |= StyleDifference.Layout;
            if (!Equals(ga.ListStyleImage, gb.ListStyleImage)) diff |= StyleDifference.Layout;
            if (ga.BorderCollapse != gb.BorderCollapse) diff |= StyleDifference.Layout;
            if (!ga.BorderSpacing.Equals(gb.BorderSpacing)) diff |= StyleDifference.Layout;
            if (ga.CaptionSide != gb.CaptionSide) diff |= StyleDifference.Layout;
            if (ga.EmptyCells != gb.EmptyCells) diff |= StyleDifference.Paint;
            if (!ga.CaretColor.Equals(gb.CaretColor)) diff |= StyleDifference.Paint;
            if (!ga.AccentColor.Equals(gb.AccentColor)) diff |= StyleDifference.Paint;
            if (!ga.ScrollbarColor.Equals(gb.ScrollbarColor)) diff |= StyleDifference.Paint;
            if (ga.ColorScheme != gb.ColorScheme) diff |= StyleDifference.Paint;
            if (!ga.Fill.Equals(gb.Fill)) diff |= StyleDifference.Paint;
            if (!ga.Stroke.Equals(gb.Stroke)) diff |= StyleDifference.Paint;
            if (!ga.StrokeWidth.Equals(gb.StrokeWidth)) diff |= StyleDifference.Paint;
            if (ga.ForcedColorAdjust != gb.ForcedColorAdjust) diff |= StyleDifference.Paint;
        }

        // The interaction group contributes only Behavior.
        if (!ReferenceEquals(a.InteractionGroup, b.InteractionGroup))
        {
            InteractionStyleGroup ga = a.InteractionGroup;
            InteractionStyleGroup gb = b.InteractionGroup;
            if (ga.Cursor != gb.Cursor) diff |= StyleDifference.Behavior;
            if (ga.PointerEvents != gb.PointerEvents) diff |= StyleDifference.Behavior;
            if (ga.InterpolateSize != gb.InterpolateSize) diff |= StyleDifference.Behavior;
        }

        // None comes back only when every compared field matches. Root metrics, flags and the
        // animated-sample marker are not examined here.
        return diff;
    }

#pragma warning disable IDE0072, IDE0066, IDE0079 // 属性访问器是确定的、无副作用的；显式 switch 保留单次分派结构
    /// <summary>
    /// Formats one longhand from its stored value. Keyword enums go through their KeywordTables
    /// entry by byte value. Compound values use their own ToString or a parser helper. Lists go
    /// through Join with an item formatter and a per-property string. Floats use ValueText.Px,
    /// Number, Percent or Time. Logical ids apply the accessors' Rtl-only swap. Line clamp 0 and
    /// negative perspective print "none", zero letter or word spacing prints "normal", empty
    /// animation names print "none", and infinite iteration counts print "infinite". An unlisted id
    /// returns an empty string, not null.
    /// </summary>
    public string GetPropertyValueText(CssPropertyId id) => id switch
    {
        CssPropertyId.Display => KeywordTables.CssDisplay.NameOf((byte)BoxGroup.Display),
        CssPropertyId.BoxSizing => KeywordTables.CssBoxSizing.NameOf((byte)BoxGroup.BoxSizing),
        CssPropertyId.Width => BoxGroup.Width.ToString(),
        CssPropertyId.Height => BoxGroup.Height.ToString(),
        CssPropertyId.MinWidth => BoxGroup.MinWidth.ToString(),
        CssPropertyId.MinHeight => BoxGroup.MinHeight.ToString(),
        CssPropertyId.MaxWidth => BoxGroup.MaxWidth.ToString(),
        CssPropertyId.MaxHeight => BoxGroup.MaxHeight.ToString(),
        CssPropertyId.MarginTop => BoxGroup.MarginTop.ToString(),
        CssPropertyId.MarginRight => BoxGroup.MarginRight.ToString(),
        CssPropertyId.MarginBottom => BoxGroup.MarginBottom.ToString(),
        CssPropertyId.MarginLeft => BoxGroup.MarginLeft.ToString(),
        CssPropertyId.MarginInlineStart => (TextGroup.Direction == CssDirection.Rtl ? BoxGroup.MarginRight : BoxGroup.MarginLeft).ToString(),
        CssPropertyId.MarginInlineEnd => (TextGroup.Direction == CssDirection.Rtl ? BoxGroup.MarginLeft : BoxGroup.MarginRight).ToString(),
        CssPropertyId.PaddingTop => BoxGroup.PaddingTop.ToString(),
        CssPropertyId.PaddingRight => BoxGroup.PaddingRight.ToString(),
        CssPropertyId.PaddingBottom => BoxGroup.PaddingBottom.ToString(),
        CssPropertyId.PaddingLeft => BoxGroup.PaddingLeft.ToString(),
        CssPropertyId.PaddingInlineStart => (TextGroup.Direction == CssDirection.Rtl ? BoxGroup.PaddingRight : BoxGroup.PaddingLeft).ToString(),
        CssPropertyId.PaddingInlineEnd => (TextGroup.Direction == CssDirection.Rtl ? BoxGroup.PaddingLeft : BoxGroup.PaddingRight).ToString(),
        CssPropertyId.OverflowX => KeywordTables.CssOverflow.NameOf((byte)BoxGroup.OverflowX),
        CssPropertyId.OverflowY => KeywordTables.CssOverflow.NameOf((byte)BoxGroup.OverflowY),
        CssPropertyId.AspectRatio => BoxGroup.AspectRatio.ToString(),
        CssPropertyId.VerticalAlign => BoxGroup.VerticalAlign.ToString(),
        CssPropertyId.FieldSizing => KeywordTables.CssFieldSizing.NameOf((byte)BoxGroup.FieldSizing),
        CssPropertyId.ContainerType => KeywordTables.CssContainerType.NameOf((byte)BoxGroup.ContainerType),
        CssPropertyId.ContainerName => BoxGroup.ContainerName.Join(s => s, "none"),
        CssPropertyId.WebkitLineClamp => BoxGroup.WebkitLineClamp == 0 ? "none" : ValueText.Integer(BoxGroup.WebkitLineClamp),
        CssPropertyId.WebkitBoxOrient => KeywordTables.CssBoxOrient.NameOf((byte)BoxGroup.WebkitBoxOrient),
        CssPropertyId.Content => BoxGroup.Content.ToString(),
        CssPropertyId.CounterReset => BoxGroup.CounterReset.ToString(),
        CssPropertyId.CounterIncrement => BoxGroup.CounterIncrement.ToString(),
        CssPropertyId.CounterSet => BoxGroup.CounterSet.ToString(),
        CssPropertyId.TableLayout => KeywordTables.CssTableLayout.NameOf((byte)BoxGroup.TableLayout),
        CssPropertyId.Appearance => KeywordTables.CssAppearance.NameOf((byte)BoxGroup.Appearance),
        CssPropertyId.Resize => KeywordTables.CssResize.NameOf((byte)BoxGroup.Resize),
        CssPropertyId.Contain => BehaviorParsers.ContainText(BoxGroup.Contain),
        CssPropertyId.Position => KeywordTables.CssPosition.NameOf((byte)PositionGroup.Position),
        CssPropertyId.Top => PositionGroup.Top.ToString(),
        CssPropertyId.Right => PositionGroup.Right.ToString(),
        CssPropertyId.Bottom => PositionGroup.Bottom.ToString(),
        CssPropertyId.Left => PositionGroup.Left.ToString(),
        CssPropertyId.InsetInlineStart => (TextGroup.Direction == CssDirection.Rtl ? PositionGroup.Right : PositionGroup.Left).ToString(),
        CssPropertyId.InsetInlineEnd => (TextGroup.Direction == CssDirection.Rtl ? PositionGroup.Left : PositionGroup.Right).ToString(),
        CssPropertyId.ZIndex => PositionGroup.ZIndex.ToString(),
        CssPropertyId.Isolation => KeywordTables.CssIsolation.NameOf((byte)PositionGroup.Isolation),
        CssPropertyId.FlexDirection => KeywordTables.CssFlexDirection.NameOf((byte)FlexGroup.FlexDirection),
        CssPropertyId.FlexWrap => KeywordTables.CssFlexWrap.NameOf((byte)FlexGroup.FlexWrap),
        CssPropertyId.FlexGrow => ValueText.Number(FlexGroup.FlexGrow),
        CssPropertyId.FlexShrink => ValueText.Number(FlexGroup.FlexShrink),
        CssPropertyId.FlexBasis => FlexGroup.FlexBasis.ToString(),
        CssPropertyId.JustifyContent => AlignmentParsers.Format((byte)FlexGroup.JustifyContent, KeywordTables.CssJustifyContent),
        CssPropertyId.AlignItems => AlignmentParsers.Format((byte)FlexGroup.AlignItems, KeywordTables.CssAlignItems),
        CssPropertyId.AlignSelf => AlignmentParsers.Format((byte)FlexGroup.AlignSelf, KeywordTables.CssAlignSelf),
        CssPropertyId.AlignContent => AlignmentParsers.Format((byte)FlexGroup.AlignContent, KeywordTables.CssAlignContent),
        CssPropertyId.RowGap => FlexGroup.RowGap.ToString(),
        CssPropertyId.ColumnGap => FlexGroup.ColumnGap.ToString(),
        CssPropertyId.Order => ValueText.Integer(FlexGroup.Order),
        CssPropertyId.JustifyItems => AlignmentParsers.Format((byte)FlexGroup.JustifyItems, KeywordTables.CssJustifyItems),
        CssPropertyId.JustifySelf => AlignmentParsers.Format((byte)FlexGroup.JustifySelf, KeywordTables.CssJustifySelf),
        CssPropertyId.GridTemplateColumns => FlexGroup.GridTemplateColumns.ToString(),
        CssPropertyId.GridTemplateRows => FlexGroup.GridTemplateRows.ToString(),
        CssPropertyId.GridTemplateAreas => FlexGroup.GridTemplateAreas.ToString(),
        CssPropertyId.GridAutoColumns => FlexGroup.GridAutoColumns.ToString(),
        CssPropertyId.GridAutoRows => FlexGroup.GridAutoRows.ToString(),
        CssPropertyId.GridAutoFlow => GridText.AutoFlow(FlexGroup.GridAutoFlow),
        CssPropertyId.GridRowStart => FlexGroup.GridRowStart.ToString(),
        CssPropertyId.GridRowEnd => FlexGroup.GridRowEnd.ToString(),
        CssPropertyId.GridColumnStart => FlexGroup.GridColumnStart.ToString(),
        CssPropertyId.GridColumnEnd => FlexGroup.GridColumnEnd.ToString(),
        CssPropertyId.BorderTopWidth => ValueText.Px(BorderGroup.BorderTopWidth),
        CssPropertyId.BorderRightWidth => ValueText.Px(BorderGroup.BorderRightWidth),
        CssPropertyId.BorderBottomWidth => ValueText.Px(BorderGroup.BorderBottomWidth),
        CssPropertyId.BorderLeftWidth => ValueText.Px(BorderGroup.BorderLeftWidth),
        CssPropertyId.BorderTopStyle => KeywordTables.CssLineStyle.NameOf((byte)BorderGroup.BorderTopStyle),
        CssPropertyId.BorderRightStyle => KeywordTables.CssLineStyle.NameOf((byte)BorderGroup.BorderRightStyle),
        CssPropertyId.BorderBottomStyle => KeywordTables.CssLineStyle.NameOf((byte)BorderGroup.BorderBottomStyle),
        CssPropertyId.BorderLeftStyle => KeywordTables.CssLineStyle.NameOf((byte)BorderGroup.BorderLeftStyle),
        CssPropertyId.BorderTopColor => BorderGroup.BorderTopColor.ToString(),
        CssPropertyId.BorderRightColor => BorderGroup.BorderRightColor.ToString(),
        CssPropertyId.BorderBottomColor => BorderGroup.BorderBottomColor.ToString(),
        CssPropertyId.BorderLeftColor => BorderGroup.BorderLeftColor.ToString(),
        CssPropertyId.BorderInlineStartWidth => ValueText.Px(TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderRightWidth : BorderGroup.BorderLeftWidth),
        CssPropertyId.BorderInlineStartStyle => KeywordTables.CssLineStyle.NameOf((byte)(TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderRightStyle : BorderGroup.BorderLeftStyle)),
        CssPropertyId.BorderInlineStartColor => (TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderRightColor : BorderGroup.BorderLeftColor).ToString(),
        CssPropertyId.BorderInlineEndWidth => ValueText.Px(TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderLeftWidth : BorderGroup.BorderRightWidth),
        CssPropertyId.BorderInlineEndStyle => KeywordTables.CssLineStyle.NameOf((byte)(TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderLeftStyle : BorderGroup.BorderRightStyle)),
        CssPropertyId.BorderInlineEndColor => (TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderLeftColor : BorderGroup.BorderRightColor).ToString(),
        CssPropertyId.BorderTopLeftRadius => BorderGroup.BorderTopLeftRadius.ToString(),
        CssPropertyId.BorderTopRightRadius => BorderGroup.BorderTopRightRadius.ToString(),
        CssPropertyId.BorderBottomRightRadius => BorderGroup.BorderBottomRightRadius.ToString(),
        CssPropertyId.BorderBottomLeftRadius => BorderGroup.BorderBottomLeftRadius.ToString(),
        CssPropertyId.BorderStartStartRadius => (TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderTopRightRadius : BorderGroup.BorderTopLeftRadius).ToString(),
        CssPropertyId.BorderStartEndRadius => (TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderTopLeftRadius : BorderGroup.BorderTopRightRadius).ToString(),
        CssPropertyId.BorderEndStartRadius => (TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderBottomRightRadius : BorderGroup.BorderBottomLeftRadius).ToString(),
        CssPropertyId.BorderEndEndRadius => (TextGroup.Direction == CssDirection.Rtl ? BorderGroup.BorderBottomLeftRadius : BorderGroup.BorderBottomRightRadius).ToString(),
        CssPropertyId.BackgroundColor => BackgroundGroup.BackgroundColor.ToString(),
        CssPropertyId.BackgroundImage => BackgroundGroup.BackgroundImage.ToString(),
        CssPropertyId.BackgroundBlendMode => BackgroundGroup.BackgroundBlendMode.Join(e => KeywordTables.CssBlendMode.NameOf((byte)e), "none"),
        CssPropertyId.BackgroundPositionX => BackgroundGroup.BackgroundPositionX.Join(e => e.ToString(), "0%"),
        CssPropertyId.BackgroundPositionY => BackgroundGroup.BackgroundPositionY.Join(e => e.ToString(), "0%"),
        CssPropertyId.BackgroundSize => BackgroundGroup.BackgroundSize.Join(e => e.ToString(), "auto"),
        CssPropertyId.BackgroundRepeat => BackgroundGroup.BackgroundRepeat.Join(e => e.ToString(), "repeat"),
        CssPropertyId.BackgroundAttachment => BackgroundGroup.BackgroundAttachment.Join(e => KeywordTables.CssBackgroundAttachment.NameOf((byte)e), "none"),
        CssPropertyId.BackgroundOrigin => BackgroundGroup.BackgroundOrigin.Join(e => KeywordTables.CssBackgroundOrigin.NameOf((byte)e), "none"),
        CssPropertyId.BackgroundClip => BackgroundGroup.BackgroundClip.Join(e => KeywordTables.CssBackgroundClip.NameOf((byte)e), "none"),
        CssPropertyId.Opacity => ValueText.Number(EffectsGroup.Opacity),
        CssPropertyId.BoxShadow => EffectsGroup.BoxShadow.ToString(),
        CssPropertyId.TextOverflow => KeywordTables.CssTextOverflow.NameOf((byte)EffectsGroup.TextOverflow),
        CssPropertyId.OutlineWidth => ValueText.Px(EffectsGroup.OutlineWidth),
        CssPropertyId.OutlineStyle => KeywordTables.CssLineStyle.NameOf((byte)EffectsGroup.OutlineStyle),
        CssPropertyId.OutlineColor => EffectsGroup.OutlineColor.ToString(),
        CssPropertyId.OutlineOffset => EffectsGroup.OutlineOffset.ToString(),
        CssPropertyId.ObjectFit => KeywordTables.CssObjectFit.NameOf((byte)EffectsGroup.ObjectFit),
        CssPropertyId.ObjectPosition => EffectsGroup.ObjectPosition.ToString(),
        CssPropertyId.Filter => EffectsGroup.Filter.ToString(),
        CssPropertyId.BackdropFilter => EffectsGroup.BackdropFilter.ToString(),
        CssPropertyId.ClipPath => EffectsGroup.ClipPath.ToString(),
        CssPropertyId.MixBlendMode => KeywordTables.CssBlendMode.NameOf((byte)EffectsGroup.MixBlendMode),
        CssPropertyId.TextDecorationLine => TextParsers.DecorationLineText(EffectsGroup.TextDecorationLine),
        CssPropertyId.TextDecorationStyle => KeywordTables.CssTextDecorationStyle.NameOf((byte)EffectsGroup.TextDecorationStyle),
        CssPropertyId.TextDecorationColor => EffectsGroup.TextDecorationColor.ToString(),
        CssPropertyId.TextDecorationThickness => EffectsGroup.TextDecorationThickness.ToString(),
        CssPropertyId.MaskImage => EffectsGroup.MaskImage.ToString(),
        CssPropertyId.MaskMode => EffectsGroup.MaskMode.Join(e => KeywordTables.CssMaskMode.NameOf((byte)e), "none"),
        CssPropertyId.MaskRepeat => EffectsGroup.MaskRepeat,
        CssPropertyId.MaskPosition => EffectsGroup.MaskPosition,
        CssPropertyId.MaskClip => EffectsGroup.MaskClip.Join(e => KeywordTables.CssMaskClip.NameOf((byte)e), "none"),
        CssPropertyId.MaskOrigin => EffectsGroup.MaskOrigin.Join(e => KeywordTables.CssMaskOrigin.NameOf((byte)e), "none"),
        CssPropertyId.MaskSize => EffectsGroup.MaskSize,
        CssPropertyId.MaskComposite => EffectsGroup.MaskComposite.Join(e => KeywordTables.CssMaskComposite.NameOf((byte)e), "none"),
        CssPropertyId.MaskType => KeywordTables.CssMaskType.NameOf((byte)EffectsGroup.MaskType),
        CssPropertyId.Transform => TransformGroup.Transform.ToString(),
        CssPropertyId.TransformOrigin => TransformGroup.TransformOrigin.ToString(),
        CssPropertyId.TransformBox => KeywordTables.CssTransformBox.NameOf((byte)TransformGroup.TransformBox),
        CssPropertyId.Translate => TransformGroup.Translate.ToString(),
        CssPropertyId.Rotate => TransformGroup.Rotate.ToString(),
        CssPropertyId.Scale => TransformGroup.Scale.ToString(),
        CssPropertyId.Perspective => TransformGroup.Perspective < 0f ? "none" : ValueText.Px(TransformGroup.Perspective),
        CssPropertyId.PerspectiveOrigin => TransformGroup.PerspectiveOrigin.ToString(),
        CssPropertyId.BackfaceVisibility => KeywordTables.CssBackfaceVisibility.NameOf((byte)TransformGroup.BackfaceVisibility),
        CssPropertyId.TransformStyle => KeywordTables.CssTransformStyle.NameOf((byte)TransformGroup.TransformStyle),
        CssPropertyId.TransitionProperty => AnimationGroup.TransitionProperty.Join(s => s, "none"),
        CssPropertyId.TransitionDuration => AnimationGroup.TransitionDuration.Join(ValueText.Time, "0s"),
        CssPropertyId.TransitionTimingFunction => AnimationGroup.TransitionTimingFunction.Join(e => e.ToString(), "ease"),
        CssPropertyId.TransitionDelay => AnimationGroup.TransitionDelay.Join(ValueText.Time, "0s"),
        CssPropertyId.TransitionBehavior => AnimationGroup.TransitionBehavior.Join(e => KeywordTables.CssTransitionBehavior.NameOf((byte)e), "none"),
        CssPropertyId.AnimationName => AnimationGroup.AnimationName.Join(s => s.Length == 0 ? "none" : s, "none"),
        CssPropertyId.AnimationDuration => AnimationGroup.AnimationDuration.Join(ValueText.Time, "0s"),
        CssPropertyId.AnimationTimingFunction => AnimationGroup.AnimationTimingFunction.Join(e => e.ToString(), "ease"),
        CssPropertyId.AnimationDelay => AnimationGroup.AnimationDelay.Join(ValueText.Time, "0s"),
        CssPropertyId.AnimationIterationCount => AnimationGroup.AnimationIterationCount.Join(
            n => float.IsPositiveInfinity(n) ? "infinite" : ValueText.Number(n), "1"),
        CssPropertyId.AnimationDirection => AnimationGroup.AnimationDirection.Join(e => KeywordTables.CssAnimationDirection.NameOf((byte)e), "none"),
        CssPropertyId.AnimationFillMode => AnimationGroup.AnimationFillMode.Join(e => KeywordTables.CssAnimationFillMode.NameOf((byte)e), "none"),
        CssPropertyId.AnimationPlayState => AnimationGroup.AnimationPlayState.Join(e => KeywordTables.CssAnimationPlayState.NameOf((byte)e), "none"),
        CssPropertyId.AnimationComposition => AnimationGroup.AnimationComposition.Join(e => KeywordTables.CssAnimationComposition.NameOf((byte)e), "none"),
        CssPropertyId.UserSelect => KeywordTables.CssUserSelect.NameOf((byte)BehaviorGroup.UserSelect),
        CssPropertyId.TouchAction => BehaviorParsers.TouchActionText(BehaviorGroup.TouchAction),
        CssPropertyId.WillChange => BehaviorGroup.WillChange.Join(s => s, "auto"),
        CssPropertyId.ScrollBehavior => KeywordTables.CssScrollBehavior.NameOf((byte)BehaviorGroup.ScrollBehavior),
        CssPropertyId.OverscrollBehaviorX => KeywordTables.CssOverscrollBehavior.NameOf((byte)BehaviorGroup.OverscrollBehaviorX),
        CssPropertyId.OverscrollBehaviorY => KeywordTables.CssOverscrollBehavior.NameOf((byte)BehaviorGroup.OverscrollBehaviorY),
        CssPropertyId.ScrollSnapType => BehaviorGroup.ScrollSnapType.ToString(),
        CssPropertyId.ScrollSnapAlign => BehaviorGroup.ScrollSnapAlign.ToString(),
        CssPropertyId.ScrollSnapStop => KeywordTables.CssScrollSnapStop.NameOf((byte)BehaviorGroup.ScrollSnapStop),
        CssPropertyId.ScrollMarginTop => ValueText.Px(BehaviorGroup.ScrollMarginTop),
        CssPropertyId.ScrollMarginRight => ValueText.Px(BehaviorGroup.ScrollMarginRight),
        CssPropertyId.ScrollMarginBottom => ValueText.Px(BehaviorGroup.ScrollMarginBottom),
        CssPropertyId.ScrollMarginLeft => ValueText.Px(BehaviorGroup.ScrollMarginLeft),
        CssPropertyId.ScrollMarginInlineStart => ValueText.Px(TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollMarginRight : BehaviorGroup.ScrollMarginLeft),
        CssPropertyId.ScrollMarginInlineEnd => ValueText.Px(TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollMarginLeft : BehaviorGroup.ScrollMarginRight),
        CssPropertyId.ScrollPaddingTop => BehaviorGroup.ScrollPaddingTop.ToString(),
        CssPropertyId.ScrollPaddingRight => BehaviorGroup.ScrollPaddingRight.ToString(),
        CssPropertyId.ScrollPaddingBottom => BehaviorGroup.ScrollPaddingBottom.ToString(),
        CssPropertyId.ScrollPaddingLeft => BehaviorGroup.ScrollPaddingLeft.ToString(),
        CssPropertyId.ScrollPaddingInlineStart => (TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollPaddingRight : BehaviorGroup.ScrollPaddingLeft).ToString(),
        CssPropertyId.ScrollPaddingInlineEnd => (TextGroup.Direction == CssDirection.Rtl ? BehaviorGroup.ScrollPaddingLeft : BehaviorGroup.ScrollPaddingRight).ToString(),
        CssPropertyId.ScrollbarWidth => KeywordTables.CssScrollbarWidth.NameOf((byte)BehaviorGroup.ScrollbarWidth),
        CssPropertyId.ScrollbarGutter => BehaviorParsers.ScrollbarGutterText(BehaviorGroup.ScrollbarGutter),
        CssPropertyId.FontFamily => FontGroup.FontFamily.ToString(),
        CssPropertyId.FontSize => ValueText.Px(FontGroup.FontSize),
        CssPropertyId.FontWeight => ValueText.Number(FontGroup.FontWeight),
        CssPropertyId.FontStyle => KeywordTables.CssFontStyle.NameOf((byte)FontGroup.FontStyle),
        CssPropertyId.FontStretch => ValueText.Percent(FontGroup.FontStretch),
        CssPropertyId.LineHeight => FontGroup.LineHeight.ToString(),
        CssPropertyId.FontFeatureSettings => FontGroup.FontFeatureSettings.Join(f => f.ToString(), "normal"),
        CssPropertyId.FontVariationSettings => FontGroup.FontVariationSettings.Join(f => f.ToString(), "normal"),
        CssPropertyId.FontVariantNumeric => TextParsers.FontVariantNumericText(FontGroup.FontVariantNumeric),
        CssPropertyId.FontVariantCaps => KeywordTables.CssFontVariantCaps.NameOf((byte)FontGroup.FontVariantCaps),
        CssPropertyId.FontKerning => KeywordTables.CssFontKerning.NameOf((byte)FontGroup.FontKerning),
        CssPropertyId.FontOpticalSizing => KeywordTables.CssFontOpticalSizing.NameOf((byte)FontGroup.FontOpticalSizing),
        CssPropertyId.WebkitFontSmoothing => KeywordTables.CssFontSmoothing.NameOf((byte)FontGroup.WebkitFontSmoothing),
        CssPropertyId.MozOsxFontSmoothing => KeywordTables.CssOsxFontSmoothing.NameOf((byte)FontGroup.MozOsxFontSmoothing),
        CssPropertyId.Color => TextGroup.Color.ToString(),
        CssPropertyId.TextAlign => KeywordTables.CssTextAlign.NameOf((byte)TextGroup.TextAlign),
        CssPropertyId.Direction => KeywordTables.CssDirection.NameOf((byte)TextGroup.Direction),
        CssPropertyId.WhiteSpace => KeywordTables.CssWhiteSpace.NameOf((byte)TextGroup.WhiteSpace),
        CssPropertyId.WordBreak => KeywordTables.CssWordBreak.NameOf((byte)TextGroup.WordBreak),
        CssPropertyId.OverflowWrap => KeywordTables.CssOverflowWrap.NameOf((byte)TextGroup.OverflowWrap),
        CssPropertyId.Visibility => KeywordTables.CssVisibility.NameOf((byte)TextGroup.Visibility),
        CssPropertyId.ImageRendering => KeywordTables.CssImageRendering.NameOf((byte)TextGroup.ImageRendering),
        CssPropertyId.LetterSpacing => TextGroup.LetterSpacing == 0f ? "normal" : ValueText.Px(TextGroup.LetterSpacing),
        CssPropertyId.WordSpacing => TextGroup.WordSpacing == 0f ? "normal" : ValueText.Px(TextGroup.WordSpacing),
        CssPropertyId.TextIndent => TextGroup.TextIndent.ToString(),
        CssPropertyId.TabSize => TextGroup.TabSize.ToString(),
        CssPropertyId.TextWrapMode => KeywordTables.CssTextWrapMode.NameOf((byte)TextGroup.TextWrapMode),
        CssPropertyId.TextWrapStyle => KeywordTables.CssTextWrapStyle.NameOf((byte)TextGroup.TextWrapStyle),
        CssPropertyId.TextTransform => KeywordTables.CssTextTransform.NameOf((byte)TextGroup.TextTransform),
        CssPropertyId.TextShadow => TextParsers.TextShadowText(TextGroup.TextShadow),
        CssPropertyId.TextUnderlineOffset => TextGroup.TextUnderlineOffset.ToString(),
        CssPropertyId.TextUnderlinePosition => TextParsers.UnderlinePositionText(TextGroup.TextUnderlinePosition),
        CssPropertyId.Hyphens => KeywordTables.CssHyphens.NameOf((byte)TextGroup.Hyphens),
        CssPropertyId.WebkitTextFillColor => TextGroup.WebkitTextFillColor.ToString(),
        CssPropertyId.Quotes => TextGroup.Quotes.ToString(),
        CssPropertyId.ListStyleType => TextGroup.ListStyleType.ToString(),
        CssPropertyId.ListStylePosition => KeywordTables.CssListStylePosition.NameOf((byte)TextGroup.ListStylePosition),
        CssPropertyId.ListStyleImage => TextGroup.ListStyleImage.ToString(),
        CssPropertyId.BorderCollapse => KeywordTables.CssBorderCollapse.NameOf((byte)TextGroup.BorderCollapse),
        CssPropertyId.BorderSpacing => TextGroup.BorderSpacing.ToString(),
        CssPropertyId.CaptionSide => KeywordTables.CssCaptionSide.NameOf((byte)TextGroup.CaptionSide),
        CssPropertyId.EmptyCells => KeywordTables.CssEmptyCells.NameOf((byte)TextGroup.EmptyCells),
        CssPropertyId.CaretColor => TextGroup.CaretColor.ToString(),
        CssPropertyId.AccentColor => TextGroup.AccentColor.ToString(),
        CssPropertyId.ScrollbarColor => TextGroup.ScrollbarColor.ToString(),
        CssPropertyId.ColorScheme => TextParsers.ColorSchemeText(TextGroup.ColorScheme),
        CssPropertyId.Fill => TextGroup.Fill.ToString(),
        CssPropertyId.Stroke => TextGroup.Stroke.ToString(),
        CssPropertyId.StrokeWidth => TextGroup.StrokeWidth.ToString(),
        CssPropertyId.ForcedColorAdjust => KeywordTables.CssForcedColorAdjust.NameOf((byte)TextGroup.ForcedColorAdjust),
        CssPropertyId.Cursor => KeywordTables.CssCursor.NameOf((byte)InteractionGroup.Cursor),
        CssPropertyId.PointerEvents => KeywordTables.CssPointerEvents.NameOf((byte)InteractionGroup.PointerEvents),
        CssPropertyId.InterpolateSize => KeywordTables.CssInterpolateSize.NameOf((byte)InteractionGroup.InterpolateSize),
        CssPropertyId.BorderImageSource => BorderGroup.BorderImageSource.ToString(),
        CssPropertyId.BorderImageSlice => BorderGroup.BorderImageSlice.ToString(),
        CssPropertyId.BorderImageWidth => BorderGroup.BorderImageWidth.ToString(),
        CssPropertyId.BorderImageOutset => BorderGroup.BorderImageOutset.ToString(),
        CssPropertyId.BorderImageRepeat => BorderGroup.BorderImageRepeat.ToString(),
        _ => string.Empty,
    };
#pragma warning restore IDE0072, IDE0066, IDE0079
}
