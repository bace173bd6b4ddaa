
namespace JalleDor.Css;

/// <summary>
/// Properties that cascade and support the all-property CSS-wide keywords.
/// </summary>
public sealed class TextStyleGroup : IEquatable<TextStyleGroup>
{
    #region Declaration

    /// <summary>
    /// The value of the color property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see cref="Props.Color"/>.
    /// </remarks>
    public Values.CssColor Color { get; internal set; }


    /// <summary>
    /// The value of the text-align property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="start"/>.
    /// </remarks>
    public Values.CssTextAlign TextAlign { get; internal set; }


    /// <summary>
    /// The value of the direction property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="ltr"/>.
    /// </remarks>
    public Values.CssDirection Direction { get; internal set; }


    /// <summary>
    /// The value of the white-space property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="normal"/>.
    /// </remarks>
    public Values.CssWhiteSpace WhiteSpace { get; internal set; }


    /// <summary>
    /// The value of the word-break property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="normal"/>.
    /// </remarks>
    public Values.CssWordBreak WordBreak { get; internal set; }


    /// <summary>
    /// The value of the overflow-wrap property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="normal"/>.
    /// </remarks>
    public Values.CssOverflowWrap OverflowWrap { get; internal set; }


    /// <summary>
    /// The value of the visibility property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="visible"/>.
    /// </remarks>
    public Values.CssVisibility Visibility { get; internal set; }


    /// <summary>
    /// The value of the image-rendering property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssImageRendering ImageRendering { get; internal set; }


    /// <summary>
    /// The value of the letter-spacing property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="0"/>.
    /// </remarks>
    public float LetterSpacing { get; internal set; }


    /// <summary>
    /// The value of the word-spacing property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="0"/>.
    /// </remarks>
    public float WordSpacing { get; internal set; }


    /// <summary>
    /// The value of the text-indent property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="0"/>.
    /// </remarks>
    public Values.CssTextIndent TextIndent { get; internal set; }


    /// <summary>
    /// The value of the tab-size property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see cref="Values.TabSizeLength(float)">1</see>.
    /// </remarks>
    public Values.CssTabSize TabSize { get; internal set; }


    /// <summary>
    /// The value of the text-wrap-mode property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="wrap"/>.
    /// </remarks>
    public Values.CssTextWrapMode TextWrapMode { get; internal set; }


    /// <summary>
    /// The value of the text-wrap-style property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssTextWrapStyle TextWrapStyle { get; internal set; }


    /// <summary>
    /// The value of the text-transform property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="none"/>.
    /// </remarks>
    public Values.CssTextTransform TextTransform { get; internal set; }


    /// <summary>
    /// The value of the text-shadow property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="none"/>.
    /// </remarks>
    public Values.ShadowList TextShadow { get; internal set; }


    /// <summary>
    /// The value of the text-underline-offset property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.SizeValue TextUnderlineOffset { get; internal set; }


    /// <summary>
    /// The value of the text-underline-position property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssTextUnderlinePosition TextUnderlinePosition { get; internal set; }


    /// <summary>
    /// The value of the hyphens property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="manual"/>.
    /// </remarks>
    public Values.CssHyphens Hyphens { get; internal set; }


    /// <summary>
    /// The value of the -webkit-text-fill-color property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="currentcolor"/>.
    /// </remarks>
    public Values.CssColor WebkitTextFillColor { get; internal set; }


    /// <summary>
    /// The value of the quotes property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see cref="Values.QuotePair(string, string)">“.”</see>.
    /// </remarks>
    public Values.CssQuotes Quotes { get; internal set; }


    /// <summary>
    /// The value of the list-style-type property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="disc"/>.
    /// </remarks>
    public Values.CssListStyleType ListStyleType { get; internal set; }


    /// <summary>
    /// The value of the list-style-position property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="outside"/>.
    /// </remarks>
    public Values.CssListStylePosition ListStylePosition { get; internal set; }


    /// <summary>
    /// The value of the list-style-image property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="none"/>.
    /// </remarks>
    public Values.ImageList ListStyleImage { get; internal set; }


    /// <summary>
    /// The value of the border-collapse property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="separate"/>.
    /// </remarks>
    public Values.CssBorderCollapse BorderCollapse { get; internal set; }


    /// <summary>
    /// The value of the border-spacing property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see cref="Values.BorderSpacingLength(float)">0</see>.
    /// </remarks>
    public Values.CssBorderSpacing BorderSpacing { get; internal set; }


    /// <summary>
    /// The value of the caption-side property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="top"/>.
    /// </remarks>
    public Values.CssCaptionSide CaptionSide { get; internal set; }


    /// <summary>
    /// The value of the empty-cells property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="show"/>.
    /// </remarks>
    public Values.CssEmptyCells EmptyCells { get; internal set; }


    /// <summary>
    /// The value of the caret-color property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssAutoColor CaretColor { get; internal set; }


    /// <summary>
    /// The value of the accent-color property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssAutoColor AccentColor { get; internal set; }


    /// <summary>
    /// The value of the scrollbar-color property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssScrollbarColor ScrollbarColor { get; internal set; }


    /// <summary>
    /// The value of the color-scheme property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="normal"/>.
    /// </remarks>
    public Values.CssColorScheme ColorScheme { get; internal set; }


    /// <summary>
    /// The value of the fill property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see cref="Values.SvgPaint(Values.CssColor)">rgb(0 0 0)</see>.
    /// </remarks>
    public Values.CssSvgPaint Fill { get; internal set; }


    /// <summary>
    /// The value of the stroke property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="none"/>.
    /// </remarks>
    public Values.CssSvgPaint Stroke { get; internal set; }


    /// <summary>
    /// The value of the stroke-width property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see cref="Values.LengthToken(float)">1px</see>.
    /// </remarks>
    public Values.LengthPercentage StrokeWidth { get; internal set; }


    /// <summary>
    /// The value of the forced-color-adjust property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssForcedColorAdjust ForcedColorAdjust { get; internal set; }

    #endregion


    /// <summary>
    /// Shallow copy made by MemberwiseClone. Value-typed properties are duplicated, but TextShadow,
    /// Quotes and ListStyleImage hold references (GetHashCode null-checks them), so the clone
    /// shares those objects with this instance. Replacing one through a setter on the clone leaves
    /// this instance alone. A change made inside a shared object would show through both.
    /// </summary>
    internal TextStyleGroup Clone()
    {
        return (TextStyleGroup)MemberwiseClone();
    }


    /// <summary>
    /// Overwrites every property in place instead of returning a new object, so code already
    /// holding this instance sees the copied values. Reference-typed values end up shared with
    /// other, as in Clone. This list, Equals and GetHashCode must name the same properties. A
    /// property left out here silently keeps its old value after the copy.
    /// </summary>
    internal void CopyFrom(TextStyleGroup other)
    {
        Color = other.Color;
        TextAlign = other.TextAlign;
        Direction = other.Direction;
        WhiteSpace = other.WhiteSpace;
        WordBreak = other.WordBreak;
        OverflowWrap = other.OverflowWrap;
        Visibility = other.Visibility;
        ImageRendering = other.ImageRendering;
        LetterSpacing = other.LetterSpacing;
        WordSpacing = other.WordSpacing;
        TextIndent = other.TextIndent;
        TabSize = other.TabSize;
        TextWrapMode = other.TextWrapMode;
        TextWrapStyle = other.TextWrapStyle;
        TextTransform = other.TextTransform;
        TextShadow = other.TextShadow;
        TextUnderlineOffset = other.TextUnderlineOffset;
        TextUnderlinePosition = other.TextUnderlinePosition;
        Hyphens = other.Hyphens;
        WebkitTextFillColor = other.WebkitTextFillColor;
        Quotes = other.Quotes;
        ListStyleType = other.ListStyleType;
        ListStylePosition = other.ListStylePosition;
        ListStyleImage = other.ListStyleImage;
        BorderCollapse = other.BorderCollapse;
        BorderSpacing = other.BorderSpacing;
        CaptionSide = other.CaptionSide;
        EmptyCells = other.EmptyCells;
        CaretColor = other.CaretColor;
        AccentColor = other.AccentColor;
        ScrollbarColor = other.ScrollbarColor;
        ColorScheme = other.ColorScheme;
        Fill = other.Fill;
        Stroke = other.Stroke;
        StrokeWidth = other.StrokeWidth;
        ForcedColorAdjust = other.ForcedColorAdjust;
    }


    #region IEquatable

    /// <summary>
    /// Value equality over all thirty-six properties, checked in the same order GetHashCode folds
    /// them. Enum-valued properties use !=, struct-valued ones use Equals, and the three
    /// reference-typed ones use the static object.Equals. The first difference returns false, so
    /// the order only affects how soon a mismatch is found, not the result.
    /// </summary>
    public bool Equals(TextStyleGroup? other)
    {
        // The same reference, including an instance compared with itself, is equal without looking
        // at any property.
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        if (!Color.Equals(other.Color))
            return false;
        if (TextAlign != other.TextAlign)
            return false;
        if (Direction != other.Direction)
            return false;
        if (WhiteSpace != other.WhiteSpace)
            return false;
        if (WordBreak != other.WordBreak)
            return false;
        if (OverflowWrap != other.OverflowWrap)
            return false;
        if (Visibility != other.Visibility)
            return false;
        if (ImageRendering != other.ImageRendering)
            return false;
        // Spacing floats compare exactly, with no tolerance, so values that differ only by
        // rounding count as different.
        if (LetterSpacing != other.LetterSpacing)
            return false;
        if (WordSpacing != other.WordSpacing)
            return false;
        if (!TextIndent.Equals(other.TextIndent))
            return false;
        if (!TabSize.Equals(other.TabSize))
            return false;
        if (TextWrapMode != other.TextWrapMode)
            return false;
        if (TextWrapStyle != other.TextWrapStyle)
            return false;
        if (TextTransform != other.TextTransform)
            return false;
        // Static object.Equals treats two nulls as equal and one null as unequal, and otherwise
        // defers to the value's own Equals. Quotes and ListStyleImage below rely on the same
        // handling.
        if (!Equals(TextShadow, other.TextShadow))
            return false;
        if (!TextUnderlineOffset.Equals(other.TextUnderlineOffset))
            return false;
        if (TextUnderlinePosition != other.TextUnderlinePosition)
            return false;
        if (Hyphens != other.Hyphens)
            return false;
        if (!WebkitTextFillColor.Equals(other.WebkitTextFillColor))
            return false;
        if (!Equals(Quotes, other.Quotes))
            return false;
        if (!ListStyleType.Equals(other.ListStyleType))
            return false;
        if (ListStylePosition != other.ListStylePosition)
            return false;
        if (!Equals(ListStyleImage, other.ListStyleImage))
            return false;
        if (BorderCollapse != other.BorderCollapse)
            return false;
        if (!BorderSpacing.Equals(other.BorderSpacing))
            return false;
        if (CaptionSide != other.CaptionSide)
            return false;
        if (EmptyCells != other.EmptyCells)
            return false;
        if (!CaretColor.Equals(other.CaretColor))
            return false;
        if (!AccentColor.Equals(other.AccentColor))
            return false;
        if (!ScrollbarColor.Equals(other.ScrollbarColor))
            return false;
        if (ColorScheme != other.ColorScheme)
            return false;
        if (!Fill.Equals(other.Fill))
            return false;
        if (!Stroke.Equals(other.Stroke))
            return false;
        if (!StrokeWidth.Equals(other.StrokeWidth))
            return false;
        if (ForcedColorAdjust != other.ForcedColorAdjust)
            return false;
        return true;
    }


    /// <summary>
    /// Only another TextStyleGroup can match, and the class is sealed, so no derived type can
    /// compare equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is TextStyleGroup other && Equals(other);
    }


    /// <summary>
    /// Folds the properties into a seed of 0, innermost first, in the order Equals checks them:
    /// Color, then TextAlign, and so on to ForcedColorAdjust. Enum values enter as their int value,
    /// and a null reference-typed value enters as 0. The setters are internal, so an instance
    /// changed after being added to a hash-keyed collection can no longer be found there.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(0,
                Color.GetHashCode()),
                (int)TextAlign),
                (int)Direction),
                (int)WhiteSpace),
                (int)WordBreak),
                (int)OverflowWrap),
                (int)Visibility),
                (int)ImageRendering),
                LetterSpacing.GetHashCode()),
                WordSpacing.GetHashCode()),
                TextIndent.GetHashCode()),
                TabSize.GetHashCode()),
                (int)TextWrapMode),
                (int)TextWrapStyle),
                (int)TextTransform),
                TextShadow?.GetHashCode() ?? 0),
                TextUnderlineOffset.GetHashCode()),
                (int)TextUnderlinePosition),
                (int)Hyphens),
                WebkitTextFillColor.GetHashCode()),
                Quotes?.GetHashCode() ?? 0),
                ListStyleType.GetHashCode()),
                (int)ListStylePosition),
                ListStyleImage?.GetHashCode() ?? 0),
                (int)BorderCollapse),
                BorderSpacing.GetHashCode()),
                (int)CaptionSide),
                (int)EmptyCells),
                CaretColor.GetHashCode()),
                AccentColor.GetHashCode()),
                ScrollbarColor.GetHashCode()),
                (int)ColorScheme),
                Fill.GetHashCode()),
                Stroke.GetHashCode()),
                StrokeWidth.GetHashCode()),
                (int)ForcedColorAdjust);
    }


    #endregion
}


/// <summary>
/// Properties that conflict with the all-property <see langword="revert"/> value.
/// </summary>
public sealed class InteractionStyleGroup : IEquatable<InteractionStyleGroup>
{
    #region Declaration

    /// <summary>
    /// The value of the cursor property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssCursor Cursor { get; internal set; }


    /// <summary>
    /// The value of the pointer-events property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="auto"/>.
    /// </remarks>
    public Values.CssPointerEvents PointerEvents { get; internal set; }


    /// <summary>
    /// The value of the interpolate-size property.
    /// </summary>
    /// <remarks>
    /// Initial value is <see langword="numeric-only"/>.
    /// </remarks>
    public Values.CssInterpolateSize InterpolateSize { get; internal set; }

    #endregion


    /// <summary>
    /// Shallow copy by MemberwiseClone. Setting a property on the clone does not change this
    /// instance.
    /// </summary>
    internal InteractionStyleGroup Clone()
    {
        return (InteractionStyleGroup)MemberwiseClone();
    }


    /// <summary>
    /// Overwrites the three properties in place, so existing holders of this instance see the new
    /// values. Keep this list in step with Equals and GetHashCode when a property is added.
    /// </summary>
    internal void CopyFrom(InteractionStyleGroup other)
    {
        Cursor = other.Cursor;
        PointerEvents = other.PointerEvents;
        InterpolateSize = other.InterpolateSize;
    }


    #region IEquatable

    /// <summary>
    /// An instance always equals itself through the reference check. Otherwise all three properties
    /// must match.
    /// </summary>
    public bool Equals(InteractionStyleGroup? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        if (Cursor != other.Cursor)
            return false;
        if (PointerEvents != other.PointerEvents)
            return false;
        if (InterpolateSize != other.InterpolateSize)
            return false;
        return true;
    }


    public override bool Equals(object? obj)
    {
        return obj is InteractionStyleGroup other && Equals(other);
    }


    /// <summary>
    /// Seed 0, then Cursor, PointerEvents and InterpolateSize as ints, in the order Equals checks
    /// them.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCodeCompat.Combine(
            HashCodeCompat.Combine(
            HashCodeCompat.Combine(0,
                (int)Cursor),
                (int)PointerEvents),
                (int)InterpolateSize);
    }


    #endregion
}
