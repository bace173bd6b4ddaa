using System;
using JalleDor.Css.Values;

namespace JalleDor.Css;

/// <summary>CSS position properties: position, top/right/bottom/left (edge offsets), z-index, and isolation. Zero values represent their default states (static position, 0/auto offsets, auto z-index, and normal isolation).</summary>
public sealed class PositionStyleGroup : IEquatable<PositionStyleGroup>
{
	/// <summary>CSS position property — controls the positioning scheme for the element. Maps from HTML CSS <c>position</c> property. Default is <see cref="CssPosition.Static"/>.</summary>
	public CssPosition Position { get; internal set; }

	/// <summary>CSS top property — distance of the element from the top edge of its containing block. Maps from HTML CSS <c>top</c> property. Only applies to positioned elements. Default is <see cref="SizeValue.Auto"/>.</summary>
	public SizeValue Top { get; internal set; }

	/// <summary>CSS right property — distance of the element from the right edge of its containing block. Maps from HTML CSS <c>right</c> property. Only applies to positioned elements. Default is <see cref="SizeValue.Auto"/>.</summary>
	public SizeValue Right { get; internal set; }

	/// <summary>CSS bottom property — distance of the element from the bottom edge of its containing block. Maps from HTML CSS <c>bottom</c> property. Only applies to positioned elements. Default is <see cref="SizeValue.Auto"/>.</summary>
	public SizeValue Bottom { get; internal set; }

	/// <summary>CSS left property — distance of the element from the left edge of its containing block. Maps from HTML CSS <c>left</c> property. Only applies to positioned elements. Default is <see cref="SizeValue.Auto"/>.</summary>
	public SizeValue Left { get; internal set; }

	/// <summary>CSS z-index property — the stacking order of positioned elements. Maps from HTML CSS <c>z-index</c> property. Default is <see cref="IntegerOrAuto.Auto"/>.</summary>
	public IntegerOrAuto ZIndex { get; internal set; }

	/// <summary>CSS isolation property — whether the element creates a new stacking context. Maps from HTML CSS <c>isolation</c> property. Default is <see cref="CssIsolation.Auto"/>.</summary>
	public CssIsolation Isolation { get; internal set; }

	/// <summary>
	/// MemberwiseClone makes a shallow copy in one step. Every backing field is copied as it
	/// stands, so any member of reference type points at the same object as in the source. The
	/// clone stays independent only while such shared members are not changed in place. This also
	/// picks up new auto-properties without edits, unlike CopyFrom.
	/// </summary>
	internal PositionStyleGroup Clone() => (PositionStyleGroup)MemberwiseClone();

	/// <summary>
	/// Overwrites every property of this instance with the values of other and allocates nothing,
	/// so an existing group can be refreshed in place. Each property must appear here, in Equals
	/// and in GetHashCode. A property left out here keeps its previous value after the copy, and
	/// nothing flags it. A null other throws NullReferenceException at the first read. Passing this
	/// instance itself leaves it unchanged.
	/// </summary>
	internal void CopyFrom(PositionStyleGroup other)
	{
		Position = other.Position;
		Top = other.Top;
		Right = other.Right;
		Bottom = other.Bottom;
		Left = other.Left;
		ZIndex = other.ZIndex;
		Isolation = other.Isolation;
	}

	/// <inheritdoc />
	public bool Equals(PositionStyleGroup? other)
	{
		// The same instance is equal without comparing members. This is the quick path when a
		// computed style still shares an unchanged group. The class is sealed, so no subclass can
		// add state that this member-by-member comparison would miss.
		if (ReferenceEquals(this, other)) return true;
		if (other is null) return false;
		if (Position != other.Position) return false;
		if (!Top.Equals(other.Top)) return false;
		if (!Right.Equals(other.Right)) return false;
		if (!Bottom.Equals(other.Bottom)) return false;
		if (!Left.Equals(other.Left)) return false;
		if (!ZIndex.Equals(other.ZIndex)) return false;
		if (Isolation != other.Isolation) return false;
		return true;
	}

	/// <inheritdoc />
	public override bool Equals(object? obj) => obj is PositionStyleGroup other && Equals(other);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Every member that Equals compares is folded in here, so equal groups produce equal
		// hashes. Keep the two member lists in step. The setters are internal, so the library can
		// change this hash later, for example through CopyFrom. A group held as a dictionary or
		// set key must not be mutated while it is stored.
		var hash = 0;
		hash = HashCodeCompat.Combine(hash, (int)Position);
		hash = HashCodeCompat.Combine(hash, Top.GetHashCode());
		hash = HashCodeCompat.Combine(hash, Right.GetHashCode());
		hash = HashCodeCompat.Combine(hash, Bottom.GetHashCode());
		hash = HashCodeCompat.Combine(hash, Left.GetHashCode());
		hash = HashCodeCompat.Combine(hash, ZIndex.GetHashCode());
		hash = HashCodeCompat.Combine(hash, (int)Isolation);
		return hash;
	}
}

/// <summary>CSS flexbox and grid properties: flex-direction, flex-wrap, flex-grow, flex-shrink, flex-basis, justify-content, align-items, align-self, align-content, row-gap, column-gap, order, justify-items, justify-self, grid-template-columns, grid-template-rows, grid-template-areas, grid-auto-columns, grid-auto-rows, grid-auto-flow, grid-row-start/end, and grid-column-start/end. Zero values represent their default states.</summary>
public sealed class FlexStyleGroup : IEquatable<FlexStyleGroup>
{
	/// <summary>CSS flex-direction property — the main axis direction of the flex container. Maps from HTML CSS <c>flex-direction</c> property. Only applies to flex containers (<c>display: flex</c>). Default is <see cref="CssFlexDirection.Row"/>.</summary>
	public CssFlexDirection FlexDirection { get; internal set; }

	/// <summary>CSS flex-wrap property — whether flex items are forced onto a single line or can wrap. Maps from HTML CSS <c>flex-wrap</c> property. Only applies to flex containers (<c>display: flex</c>). Default is <see cref="CssFlexWrap.Nowrap"/>.</summary>
	public CssFlexWrap FlexWrap { get; internal set; }

	/// <summary>CSS flex-grow property — the factor by which the item grows relative to sibling flex items. Maps from HTML CSS <c>flex-grow</c> property. Only applies to items in a flex container. Default is <c>0</c>.</summary>
	public float FlexGrow { get; internal set; }

	/// <summary>CSS flex-shrink property — the factor by which the item shrinks relative to sibling flex items. Maps from HTML CSS <c>flex-shrink</c> property. Only applies to items in a flex container. Default is <c>1</c>.</summary>
	public float FlexShrink { get; internal set; }

	/// <summary>CSS flex-basis property — the initial main size of a flex item before flex-grow and flex-shrink are applied. Maps from HTML CSS <c>flex-basis</c> property. Only applies to items in a flex container. Default is <see cref="SizeValue.Auto"/>.</summary>
	public SizeValue FlexBasis { get; internal set; }

	/// <summary>CSS justify-content property — how flex items are aligned along the main axis. Maps from HTML CSS <c>justify-content</c> property. Only applies to flex containers. Default is <see cref="CssJustifyContent.FlexStart"/>.</summary>
	public CssJustifyContent JustifyContent { get; internal set; }

	/// <summary>CSS align-items property — default alignment of items along the cross axis within a flex container. Maps from HTML CSS <c>align-items</c> property. Only applies to flex containers. Default is <see cref="CssAlignItems.Stretch"/>.</summary>
	public CssAlignItems AlignItems { get; internal set; }

	/// <summary>CSS align-self property — overrides the flex container's align-items for individual flex items. Maps from HTML CSS <c>align-self</c> property. Only applies to items in a flex container. Default is <see cref="CssAlignSelf.Auto"/>.</summary>
	public CssAlignSelf AlignSelf { get; internal set; }

	/// <summary>CSS align-content property — alignment of flex lines along the cross axis. Maps from HTML CSS <c>align-content</c> property. Only applies to multi-line flex containers. Default is <see cref="CssAlignContent.Stretch"/>.</summary>
	public CssAlignContent AlignContent { get; internal set; }

	/// <summary>CSS row-gap property — gap between rows (or columns in column direction) of a flex or grid container. Maps from HTML CSS <c>row-gap</c> property. Only applies to flex and grid containers. Default is <see cref="SizeValue.Zero"/>.</summary>
	public SizeValue RowGap { get; internal set; }

	/// <summary>CSS column-gap property — gap between columns (or rows in row direction) of a flex or grid container. Maps from HTML CSS <c>column-gap</c> property. Only applies to flex and grid containers. Default is <see cref="SizeValue.Zero"/>.</summary>
	public SizeValue ColumnGap { get; internal set; }

	/// <summary>CSS order property — the order in which flex items are laid out within their flex container. Maps from HTML CSS <c>order</c> property. Only applies to items in a flex container. Default is <c>0</c>.</summary>
	public int Order { get; internal set; }

	/// <summary>CSS justify-items property — default alignment of items along the inline axis within a grid container. Maps from HTML CSS <c>justify-items</c> property. Only applies to grid containers. Default is <see cref="CssJustifyItems.Normal"/>, which behaves as <see cref="CssJustifyItems.Stretch"/> in the absence of other constraints.</summary>
	public CssJustifyItems JustifyItems { get; internal set; }

	/// <summary>CSS justify-self property — alignment of an item along the inline axis within a grid container, overriding the container's <see cref="JustifyItems"/> value. Maps from HTML CSS <c>justify-self</c> property. Only applies to items in a grid container. Default is <see cref="CssJustifySelf.Auto"/>.</summary>
	public CssJustifySelf JustifySelf { get; internal set; }

	/// <summary>CSS grid-template-columns property — the column track sizing for a grid container. Maps from HTML CSS <c>grid-template-columns</c> property. Only applies to grid containers. Default is <see langword="null"/>, defering to the default configuration of <see cref="CssGridTrackList.Default"/> (i.e., one implicit column track sized by <c>auto</c>).</summary>
	public CssGridTrackList? GridTemplateColumns { get; internal set; } = null;

	/// <summary>CSS grid-template-rows property — the row track sizing for a grid container. Maps from HTML <c>grid-template-rows</c> property. Only applies to grid containers. Default is <see langword="null"/>, defering to the default configuration of <see cref="CssGridTrackList.Default"/> (i.e., one implicit row track sized by <c>auto</c>).</summary>
	public CssGridTrackList? GridTemplateRows { get; internal set; } = null;

	/// <summary>CSS grid-template-areas property — named regions of the grid container mapped to grid lines by <c>grid-area</c> declarations. Maps from HTML CSS <c>grid-template-areas</c> property. Only applies to grid containers. Default is <see langword="null"/> — no named areas declared.</summary>
	public CssGridTemplateAreas? GridTemplateAreas { get; internal set; } = null;

	/// <summary>CSS grid-auto-columns property — the size of grid tracks auto-generated along the inline axis when placement exceeds explicit columns. Maps from HTML CSS <c>grid-auto-columns</c> property. Only applies to grid containers. Default is <see langword="null"/>, defering to the default configuration of <see cref="CssGridTrackList.Default"/> (i.e., one implicit column track sized by <c>auto</c>).</summary>
	public CssGridTrackList? GridAutoColumns { get; internal set; } = null;

	/// <summary>CSS grid-auto-rows property — the size of grid tracks auto-generated along the block axis when placement exceeds explicit rows. Maps from HTML CSS <c>grid-auto-rows</c> property. Only applies to grid containers. Default is <see langword="null"/>, defering to the default configuration of <see cref="CssGridTrackList.Default"/> (i.e., one implicit row track sized by <c>auto</c>).</summary>
	public CssGridTrackList? GridAutoRows { get; internal set; } = null;

	/// <summary>CSS grid-auto-flow property — how items are auto-placed on the grid. Maps from HTML CSS <c>grid-auto-flow</c> property. Only applies to grid containers. Default is <see cref="CssGridAutoFlow.Row"/>.</summary>
	public CssGridAutoFlow GridAutoFlow { get; internal set; }

	/// <summary>CSS grid-row-start property — the start edge of the item in the grid's block axis. Maps from HTML CSS <c>grid-row-start</c> property. Only applies to items in a grid container. Default is <see cref="CssGridLine.Auto"/>.</summary>
	public CssGridLine GridRowStart { get; internal set; }

	/// <summary>CSS grid-row-end property — the end edge of the item in the grid's block axis. Maps from HTML CSS <c>grid-row-end</c> property. Only applies to items in a grid container. Default is <see cref="CssGridLine.Auto"/>.</summary>
	public CssGridLine GridRowEnd { get; internal set; }

	/// <summary>CSS grid-column-start property — the start edge of the item in the grid's inline axis. Maps from HTML CSS <c>grid-column-start</c> property. Only applies to items in a grid container. Default is <see cref="CssGridLine.Auto"/>.</summary>
	public CssGridLine GridColumnStart { get; internal set; }

	/// <summary>CSS grid-column-end property — the end edge of the item in the grid's inline axis. Maps from HTML CSS <c>grid-column-end</c> property. Only applies to items in a grid container. Default is <see cref="CssGridLine.Auto"/>.</summary>
	public CssGridLine GridColumnEnd { get; internal set; }

	/// <summary>
	/// Grid template, template-area and auto-track members are carried over as they are, not
	/// rebuilt. A clone and its source therefore hold the same instances of those members wherever
	/// they are reference types.
	/// </summary>
	internal FlexStyleGroup Clone() => (FlexStyleGroup)MemberwiseClone();

	/// <summary>
	/// Each assignment is independent of the others, so their order carries no meaning. The flex
	/// and grid blocks can be reordered freely. Every one of the properties must still be assigned.
	/// </summary>
	internal void CopyFrom(FlexStyleGroup other)
	{
		FlexDirection = other.FlexDirection;
		FlexWrap = other.FlexWrap;
		FlexGrow = other.FlexGrow;
		FlexShrink = other.FlexShrink;
		FlexBasis = other.FlexBasis;
		JustifyContent = other.JustifyContent;
		AlignItems = other.AlignItems;
		AlignSelf = other.AlignSelf;
		AlignContent = other.AlignContent;
		RowGap = other.RowGap;
		ColumnGap = other.ColumnGap;
		// Order is a plain int. Negative values are copied and compared like any other value.
		Order = other.Order;

		// Grid properties
		JustifyItems = other.JustifyItems;
		JustifySelf = other.JustifySelf;
		// The track lists and areas are assigned, not duplicated. A null in the source stays null
		// here, so the unset state is copied as unset rather than turned into a default list.
		GridTemplateColumns = other.GridTemplateColumns;
		GridTemplateRows = other.GridTemplateRows;
		GridTemplateAreas = other.GridTemplateAreas;
		GridAutoColumns = other.GridAutoColumns;
		GridAutoRows = other.GridAutoRows;
		GridAutoFlow = other.GridAutoFlow;
		GridRowStart = other.GridRowStart;
		GridRowEnd = other.GridRowEnd;
		GridColumnStart = other.GridColumnStart;
		GridColumnEnd = other.GridColumnEnd;
	}

	/// <inheritdoc />
	public bool Equals(FlexStyleGroup? other)
	{
		// Any change to the properties this comparison covers must be matched in GetHashCode
		// below. Otherwise equal groups could hash apart and break dictionary lookups.
		if (ReferenceEquals(this, other)) return true;
		if (other is null) return false;
		if (FlexDirection != other.FlexDirection) return false;
		if (FlexWrap != other.FlexWrap) return false;
		// The float comparison is exact, with no tolerance: a FlexGrow of 0.5f and one of 0.50001f
		// make the groups unequal. NaN never equals NaN. Two distinct groups that both hold NaN
		// here are therefore always unequal, and only the reference check above makes a group
		// equal to itself.
		if (FlexGrow != other.FlexGrow) return false;
		if (FlexShrink != other.FlexShrink) return false;
		if (!FlexBasis.Equals(other.FlexBasis)) return false;
		if (JustifyContent != other.JustifyContent) return false;
		if (AlignItems != other.AlignItems) return false;
		if (AlignSelf != other.AlignSelf) return false;
		if (AlignContent != other.AlignContent) return false;
		if (!RowGap.Equals(other.RowGap)) return false;
		if (!ColumnGap.Equals(other.ColumnGap)) return false;
		if (Order != other.Order) return false;
		if (JustifyItems != other.JustifyItems) return false;
		if (JustifySelf != other.JustifySelf) return false;
		// The static object.Equals treats two nulls as equal and null against any instance as
		// unequal, and only then calls the instance's own Equals. An unset (null) track list
		// therefore differs from one set explicitly to CssGridTrackList.Default, even though the
		// property docs treat null as that default.
		if (!Equals(GridTemplateColumns, other.GridTemplateColumns)) return false;
		if (!Equals(GridTemplateRows, other.GridTemplateRows)) return false;
		if (!Equals(GridTemplateAreas, other.GridTemplateAreas)) return false;
		if (!Equals(GridAutoColumns, other.GridAutoColumns)) return false;
		if (!Equals(GridAutoRows, other.GridAutoRows)) return false;
		if (GridAutoFlow != other.GridAutoFlow) return false;
		if (GridRowStart != other.GridRowStart) return false;
		if (GridRowEnd != other.GridRowEnd) return false;
		if (GridColumnStart != other.GridColumnStart) return false;
		if (GridColumnEnd != other.GridColumnEnd) return false;
		return true;
	}

	/// <inheritdoc />
	public override bool Equals(object? obj) => obj is FlexStyleGroup other && Equals(other);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// The hash starts from 0, and members are folded in the same order in which Equals checks
		// them. Enum members go in through their integer value.
		var hash = 0;
		hash = HashCodeCompat.Combine(hash, (int)FlexDirection);
		hash = HashCodeCompat.Combine(hash, (int)FlexWrap);
		hash = HashCodeCompat.Combine(hash, FlexGrow.GetHashCode());
		hash = HashCodeCompat.Combine(hash, FlexShrink.GetHashCode());
		hash = HashCodeCompat.Combine(hash, FlexBasis.GetHashCode());
		hash = HashCodeCompat.Combine(hash, (int)JustifyContent);
		hash = HashCodeCompat.Combine(hash, (int)AlignItems);
		hash = HashCodeCompat.Combine(hash, (int)AlignSelf);
		hash = HashCodeCompat.Combine(hash, (int)AlignContent);
		hash = HashCodeCompat.Combine(hash, RowGap.GetHashCode());
		hash = HashCodeCompat.Combine(hash, ColumnGap.GetHashCode());
		hash = HashCodeCompat.Combine(hash, Order);
		hash = HashCodeCompat.Combine(hash, (int)JustifyItems);
		hash = HashCodeCompat.Combine(hash, (int)JustifySelf);
		// A null track list contributes 0. That can collide with a list whose own hash is 0. The
		// collision only costs a lookup, because Equals still tells the two apart.
		hash = HashCodeCompat.Combine(hash, GridTemplateColumns?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, GridTemplateRows?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, GridTemplateAreas?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, GridAutoColumns?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, GridAutoRows?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, (int)GridAutoFlow);
		// The grid line members are folded in after the auto-flow value, matching their position
		// in Equals.
		hash = HashCodeCompat.Combine(hash, GridRowStart.GetHashCode());
		hash = HashCodeCompat.Combine(hash, GridRowEnd.GetHashCode());
		hash = HashCodeCompat.Combine(hash, GridColumnStart.GetHashCode());
		hash = HashCodeCompat.Combine(hash, GridColumnEnd.GetHashCode());
		return hash;
	}
}

/// <summary>CSS border properties: border-width, border-style, border-color, and border-radius for all four sides. Zero values represent their default states.</summary>
public sealed class BorderStyleGroup : IEquatable<BorderStyleGroup>
{
	/// <summary>CSS border-top-width — width of the top border in layout units. Maps from HTML <c>border-top-width</c> property. Default is <c>0</c> (no border).</summary>
	public float BorderTopWidth { get; internal set; }

	/// <summary>CSS border-right-width — width of the right border in layout units. Maps from HTML <c>border-right-width</c> property. Default is <c>0</c> (no border).</summary>
	public float BorderRightWidth { get; internal set; }

	/// <summary>CSS border-bottom-width — width of the bottom border in layout units. Maps from HTML <c>border-bottom-width</c> property. Default is <c>0</c> (no border).</summary>
	public float BorderBottomWidth { get; internal set; }

	/// <summary>CSS border-left-width — width of the left border in layout units. Maps from HTML <c>border-left-width</c> property. Default is <c>0</c> (no border).</summary>
	public float BorderLeftWidth { get; internal set; }

	/// <summary>CSS border-top-style — style of the top border line. Maps from HTML <c>border-top-style</c> property. Default is <see cref="CssLineStyle.None"/>.</summary>
	public CssLineStyle BorderTopStyle { get; internal set; }

	/// <summary>CSS border-right-style — style of the right border line. Maps from HTML <c>border-right-style</c> property. Default is <see cref="CssLineStyle.None"/>.</summary>
	public CssLineStyle BorderRightStyle { get; internal set; }

	/// <summary>CSS border-bottom-style — style of the bottom border line. Maps from HTML <c>border-bottom-style</c> property. Default is <see cref="CssLineStyle.None"/>.</summary>
	public CssLineStyle BorderBottomStyle { get; internal set; }

	/// <summary>CSS border-left-style — style of the left border line. Maps from HTML <c>border-left-style</c> property. Default is <see cref="CssLineStyle.None"/>.</summary>
	public CssLineStyle BorderLeftStyle { get; internal set; }

	/// <summary>CSS border-top-color — color of the top border. Maps from HTML <c>border-top-color</c> property. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor BorderTopColor { get; internal set; }

	/// <summary>CSS border-right-color — color of the right border. Maps from HTML <c>border-right-color</c> property. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor BorderRightColor { get; internal set; }

	/// <summary>CSS border-bottom-color — color of the bottom border. Maps from HTML <c>border-bottom-color</c> property. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor BorderBottomColor { get; internal set; }

	/// <summary>CSS border-left-color — color of the left border. Maps from HTML <c>border-left-color</c> property. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor BorderLeftColor { get; internal set; }

	/// <summary>CSS border-top-left-radius — corner radius for the top-left corner of the element. Maps from HTML <c>border-top-left-radius</c> property. Default is <see cref="CornerRadius.Zero"/> (sharp corner).</summary>
	public CornerRadius BorderTopLeftRadius { get; internal set; }

	/// <summary>CSS border-top-right-radius — corner radius for the top-right corner of the element. Maps from HTML <c>border-top-right-radius</c> property. Default is <see cref="CornerRadius.Zero"/> (sharp corner).</summary>
	public CornerRadius BorderTopRightRadius { get; internal set; }

	/// <summary>CSS border-bottom-right-radius — corner radius for the bottom-right corner of the element. Maps from HTML <c>border-bottom-right-radius</c> property. Default is <see cref="CornerRadius.Zero"/> (sharp corner).</summary>
	public CornerRadius BorderBottomRightRadius { get; internal set; }

	/// <summary>CSS border-bottom-left-radius — corner radius for the bottom-left corner of the element. Maps from HTML <c>border-bottom-left-radius</c> property. Default is <see cref="CornerRadius.Zero"/> (sharp corner).</summary>
	public CornerRadius BorderBottomLeftRadius { get; internal set; }

	/// <summary>CSS border-image-source property — the source of the border's image. Maps from HTML <c>border-image-source</c> property. Default is <see langword="null"/> (no image, and image borders defer to their respective non-image border properties).</summary>
	public ImageList? BorderImageSource { get; internal set; } = null;

	/// <summary>CSS border-image-slice property — slicing box used to construct an image border. Maps from HTML <c>border-image-slice</c> property. Default is the zero value, resolving to <see cref="CssBorderImageSlice.Default"/>.</summary>
	public CssBorderImageSlice BorderImageSlice { get; internal set; }

	/// <summary>CSS border-image-width property — widths of the image border's slices. Maps from HTML <c>border-image-width</c> property. Default is <see cref="CssBorderImageSides.Default"/>.</summary>
	public CssBorderImageSides BorderImageWidth { get; internal set; }

	/// <summary>CSS border-image-outset property — amount by which the image border area extends beyond the border box. Maps from HTML <c>border-image-outset</c> property. Default is <see cref="CssBorderImageSides.Zero"/>.</summary>
	public CssBorderImageSides BorderImageOutset { get; internal set; }

	/// <summary>CSS border-image-repeat property — how each side and the middle image slice are tiled or scaled. Maps from HTML <c>border-image-repeat</c> property. Default is <see cref="CssBorderImageRepeat.Stretch"/>.</summary>
	public CssBorderImageRepeat BorderImageRepeat { get; internal set; }

	/// <summary>
	/// A shallow copy is made. The border image source, if set, is shared with the source group and
	/// not duplicated.
	/// </summary>
	internal BorderStyleGroup Clone() => (BorderStyleGroup)MemberwiseClone();

	/// <summary>
	/// All the border members are copied, the image members included. The image source is assigned
	/// rather than duplicated, so both groups then share the same image list instance when one is
	/// set.
	/// </summary>
	internal void CopyFrom(BorderStyleGroup other)
	{
		BorderTopWidth = other.BorderTopWidth;
		BorderRightWidth = other.BorderRightWidth;
		BorderBottomWidth = other.BorderBottomWidth;
		BorderLeftWidth = other.BorderLeftWidth;
		BorderTopStyle = other.BorderTopStyle;
		BorderRightStyle = other.BorderRightStyle;
		BorderBottomStyle = other.BorderBottomStyle;
		BorderLeftStyle = other.BorderLeftStyle;
		BorderTopColor = other.BorderTopColor;
		BorderRightColor = other.BorderRightColor;
		BorderBottomColor = other.BorderBottomColor;
		BorderLeftColor = other.BorderLeftColor;
		BorderTopLeftRadius = other.BorderTopLeftRadius;
		BorderTopRightRadius = other.BorderTopRightRadius;
		BorderBottomRightRadius = other.BorderBottomRightRadius;
		BorderBottomLeftRadius = other.BorderBottomLeftRadius;
		BorderImageSource = other.BorderImageSource;
		BorderImageSlice = other.BorderImageSlice;
		BorderImageWidth = other.BorderImageWidth;
		BorderImageOutset = other.BorderImageOutset;
		BorderImageRepeat = other.BorderImageRepeat;
	}

	/// <inheritdoc />
	public bool Equals(BorderStyleGroup? other)
	{
		// Comparing an instance with itself returns here and skips all the member comparisons.
		if (ReferenceEquals(this, other)) return true;
		// A null other is never equal. Together with the check above, this lets the member
		// comparisons below read other without further null checks.
		if (other is null) return false;
		// Widths are compared exactly as floats. For example, 1f and 1.0000001f differ, because
		// the second rounds to the next float above 1. Small arithmetic drift in a computed width
		// therefore counts as a change.
		if (BorderTopWidth != other.BorderTopWidth) return false;
		if (BorderRightWidth != other.BorderRightWidth) return false;
		if (BorderBottomWidth != other.BorderBottomWidth) return false;
		if (BorderLeftWidth != other.BorderLeftWidth) return false;
		if (BorderTopStyle != other.BorderTopStyle) return false;
		if (BorderRightStyle != other.BorderRightStyle) return false;
		if (BorderBottomStyle != other.BorderBottomStyle) return false;
		if (BorderLeftStyle != other.BorderLeftStyle) return false;
		if (!BorderTopColor.Equals(other.BorderTopColor)) return false;
		if (!BorderRightColor.Equals(other.BorderRightColor)) return false;
		if (!BorderBottomColor.Equals(other.BorderBottomColor)) return false;
		if (!BorderLeftColor.Equals(other.BorderLeftColor)) return false;
		if (!BorderTopLeftRadius.Equals(other.BorderTopLeftRadius)) return false;
		if (!BorderTopRightRadius.Equals(other.BorderTopRightRadius)) return false;
		if (!BorderBottomRightRadius.Equals(other.BorderBottomRightRadius)) return false;
		if (!BorderBottomLeftRadius.Equals(other.BorderBottomLeftRadius)) return false;
		// A null image source and an explicitly empty or default image list compare as different.
		// Only a null on both sides counts as equal.
		if (!Equals(BorderImageSource, other.BorderImageSource)) return false;
		if (!BorderImageSlice.Equals(other.BorderImageSlice)) return false;
		if (!BorderImageWidth.Equals(other.BorderImageWidth)) return false;
		if (!BorderImageOutset.Equals(other.BorderImageOutset)) return false;
		if (!BorderImageRepeat.Equals(other.BorderImageRepeat)) return false;
		return true;
	}

	/// <inheritdoc />
	public override bool Equals(object? obj) => obj is BorderStyleGroup other && Equals(other);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Each of the border members is folded in here, in the same order as in Equals. A member
		// added to Equals but not here keeps the hash consistent, but a member added here and not
		// to Equals breaks it.
		var hash = 0;
		hash = HashCodeCompat.Combine(hash, BorderTopWidth.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderRightWidth.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderBottomWidth.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderLeftWidth.GetHashCode());
		hash = HashCodeCompat.Combine(hash, (int)BorderTopStyle);
		hash = HashCodeCompat.Combine(hash, (int)BorderRightStyle);
		hash = HashCodeCompat.Combine(hash, (int)BorderBottomStyle);
		hash = HashCodeCompat.Combine(hash, (int)BorderLeftStyle);
		hash = HashCodeCompat.Combine(hash, BorderTopColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderRightColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderBottomColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderLeftColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderTopLeftRadius.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderTopRightRadius.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderBottomRightRadius.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderBottomLeftRadius.GetHashCode());
		// An unset image source contributes 0. This can match the hash of an explicit list, which
		// Equals still separates.
		hash = HashCodeCompat.Combine(hash, BorderImageSource?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BorderImageSlice.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderImageWidth.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderImageOutset.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BorderImageRepeat.GetHashCode());
		return hash;
	}
}

/// <summary>CSS background properties: background-color, background-image, and all background layer configurations. Zero values represent their default states (transparent background, no image, and init states for background layers).</summary>
public sealed class BackgroundStyleGroup : IEquatable<BackgroundStyleGroup>
{
	/// <summary>CSS background-color property — the background color behind the element's content. Maps from HTML CSS <c>background-color</c> property. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor BackgroundColor { get; internal set; }

	/// <summary>CSS background-image property — the background image layers of an element. Maps from HTML CSS <c>background-image</c> property. Default is <see langword="null"/> (no background image, treated as <see cref="ImageList.Default"/> when reconstituting CSS rules).</summary>
	public ImageList? BackgroundImage { get; internal set; }

	/// <summary>CSS background-blend-mode property — the blend mode used for each background layer. Maps from HTML CSS <c>background-blend-mode</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (Normal).</summary>
	public CssList<CssBlendMode>? BackgroundBlendMode { get; internal set; }

	/// <summary>CSS background-position-x property — the horizontal background position offset values. Maps from HTML CSS <c>background-position-x</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (0%).</summary>
	public CssList<LengthPercentage>? BackgroundPositionX { get; internal set; }

	/// <summary>CSS background-position-y property — the vertical background position offset values. Maps from HTML CSS <c>background-position-y</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (0%).</summary>
	public CssList<LengthPercentage>? BackgroundPositionY { get; internal set; }

	/// <summary>CSS background-size property — the sizing scheme of the background layers. Maps from HTML CSS <c>background-size</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (auto auto).</summary>
	public CssList<CssBackgroundSize>? BackgroundSize { get; internal set; }

	/// <summary>CSS background-repeat property — how the background layers tile. Maps from HTML CSS <c>background-repeat</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (repeat repeat).</summary>
	public CssList<CssBackgroundRepeat>? BackgroundRepeat { get; internal set; }

	/// <summary>CSS background-attachment property — how the background layers scroll with their content. Maps from HTML CSS <c>background-attachment</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (scroll).</summary>
	public CssList<CssBackgroundAttachment>? BackgroundAttachment { get; internal set; }

	/// <summary>CSS background-origin property — the background painting area of the background layers. Maps from HTML CSS <c>background-origin</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (Padding).</summary>
	public CssList<CssBackgroundOrigin>? BackgroundOrigin { get; internal set; }

	/// <summary>CSS background-clip property — the background painting area of the background layers. Maps from HTML CSS <c>background-clip</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (Border).</summary>
	public CssList<CssBackgroundClip>? BackgroundClip { get; internal set; }

	/// <summary>
	/// A shallow copy is made. The background layer lists are shared with the source group and not
	/// rebuilt.
	/// </summary>
	internal BackgroundStyleGroup Clone() => (BackgroundStyleGroup)MemberwiseClone();

	/// <summary>
	/// The image and layer lists are assigned, not duplicated. After this call both groups hold the
	/// same list instances, and a null in the source stays null here.
	/// </summary>
	internal void CopyFrom(BackgroundStyleGroup other)
	{
		BackgroundColor = other.BackgroundColor;
		BackgroundImage = other.BackgroundImage;
		BackgroundBlendMode = other.BackgroundBlendMode;
		BackgroundPositionX = other.BackgroundPositionX;
		BackgroundPositionY = other.BackgroundPositionY;
		BackgroundSize = other.BackgroundSize;
		BackgroundRepeat = other.BackgroundRepeat;
		BackgroundAttachment = other.BackgroundAttachment;
		BackgroundOrigin = other.BackgroundOrigin;
		BackgroundClip = other.BackgroundClip;
	}

	/// <inheritdoc />
	public bool Equals(BackgroundStyleGroup? other)
	{
		// Reference equality here also covers a computed style that reuses one background group
		// for many elements.
		if (ReferenceEquals(this, other)) return true;
		if (other is null) return false;
		if (!BackgroundColor.Equals(other.BackgroundColor)) return false;
		// A null image list, meaning no background image, differs from any list instance,
		// including one equal to ImageList.Default. Only a null on both sides counts as equal.
		if (!Equals(BackgroundImage, other.BackgroundImage)) return false;
		// The same null rule applies to every per-layer list below. A property left unset is never
		// equal to that property set to its CssList default.
		if (!Equals(BackgroundBlendMode, other.BackgroundBlendMode)) return false;
		if (!Equals(BackgroundPositionX, other.BackgroundPositionX)) return false;
		if (!Equals(BackgroundPositionY, other.BackgroundPositionY)) return false;
		if (!Equals(BackgroundSize, other.BackgroundSize)) return false;
		if (!Equals(BackgroundRepeat, other.BackgroundRepeat)) return false;
		if (!Equals(BackgroundAttachment, other.BackgroundAttachment)) return false;
		if (!Equals(BackgroundOrigin, other.BackgroundOrigin)) return false;
		if (!Equals(BackgroundClip, other.BackgroundClip)) return false;
		return true;
	}

	/// <inheritdoc />
	public override bool Equals(object? obj) => obj is BackgroundStyleGroup other && Equals(other);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// A null layer list contributes 0. Two groups that differ only by null versus a list
		// hashing to 0 collide, but they still compare unequal.
		var hash = 0;
		hash = HashCodeCompat.Combine(hash, BackgroundColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BackgroundImage?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundBlendMode?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundPositionX?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundPositionY?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundSize?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundRepeat?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundAttachment?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundOrigin?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackgroundClip?.GetHashCode() ?? 0);
		return hash;
	}
}

/// <summary>CSS effects and visual properties: opacity, box-shadow, text-overflow, outline, object-fit, object-position, filter, backdrop-filter, clip-path, mix-blend-mode, text-decoration (line, style, color, thickness), and mask (image, mode, repeat, position, clip, origin, size, composite, type). Zero values represent their default states.</summary>
public sealed class EffectsStyleGroup : IEquatable<EffectsStyleGroup>
{
	// Opacity & Shadow
	/// <summary>CSS opacity property — whether the element and its descendants are painted with their paint effects, regardless of filters, blend modes, etc. and any of the element's other paint operation. Maps from HTML CSS <c>opacity</c> property. Default is <c>1.0</c>.</summary>
	public float Opacity { get; internal set; }

	/// <summary>CSS box-shadow property — shadow layers painted behind the element's background. Maps from HTML CSS <c>box-shadow</c> property. Default is <see langword="null"/> (no shadows).</summary>
	public ShadowList? BoxShadow { get; internal set; } = null;

	// Overflow & Clipping
	/// <summary>CSS text-overflow property — how overflowed line content is signaled to users. Maps from HTML CSS <c>text-overflow</c> property. Default is <see cref="CssTextOverflow.Clip"/>.</summary>
	public CssTextOverflow TextOverflow { get; internal set; }

	// Outline
	/// <summary>CSS outline-width — width of the element's outline. Maps from HTML CSS <c>outline-width</c> property. Default is <c>0</c> (no outline).</summary>
	public float OutlineWidth { get; internal set; }

	/// <summary>CSS outline-style — sytle of the element's outline. Maps from HTML CSS <c>outline-style</c> property. Default is <see cref="CssLineStyle.None"/>.</summary>
	public CssLineStyle OutlineStyle { get; internal set; }

	/// <summary>CSS outline-color — color of the element's outline. Maps from HTML CSS <c>outline-color</c> property. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor OutlineColor { get; internal set; }

	/// <summary>CSS outline-offset — offset of the element's outline from the nearest point. Maps from HTML CSS <c>outline-offset</c> property. Default is <see cref="LengthPercentage.Zero"/>.</summary>
	public LengthPercentage OutlineOffset { get; internal set; }

	/// <summary>CSS object-fit property — how replaced content within a box is to be resized in order to fit the box. Maps from HTML CSS <c>object-fit</c> property. Default is <see cref="CssObjectFit.Fill"/>.</summary>
	public CssObjectFit ObjectFit { get; internal set; }

	/// <summary>CSS object-position property — how replaced content within a box is to be aligned when sized to not fit the box. Maps from HTML CSS <c>object-position</c> property. Default is <see cref="PositionValue.Center"/>.</summary>
	public PositionValue ObjectPosition { get; internal set; }

	// Filter & Backdrop Filter
	/// <summary>CSS filter property — visual effects applied to the element before it composites onto its backdrop. Maps from HTML CSS <c>filter</c> property. Default is <see langword="null"/> (no filters).</summary>
	public CssFilterList? Filter { get; internal set; } = null;
	
	/// <summary>CSS backdrop-filter property — visual effects applied to the backdrop behind the element. Maps from HTML CSS <c>backdrop-filter</c> property. Default is <see langword="null"/> (no filters).</summary>
	public CssFilterList? BackdropFilter { get; internal set; } = null;

	// Clip & Blend
	/// <summary>CSS clip-path property — the clipping region applied to the element's rendering. Maps from HTML CSS <c>clip-path</c> property. Default is <see cref="CssClipPath.None"/>.</summary>
	public CssClipPath? ClipPath { get; internal set; } = null;

	/// <summary>CSS mix-blend-mode property — the blend mode used when compositing the element with its backdrop. Maps from HTML CSS <c>mix-blend-mode</c> property. Default is <see cref="CssBlendMode.Normal"/>.</summary>
	public CssBlendMode MixBlendMode { get; internal set; }

	// Text Decoration
	/// <summary>CSS text-decoration-line property — which line decorations are applied to the element's text. Maps from HTML CSS <c>text-decoration-line</c> property. Default is <see cref="CssTextDecorationLine.None"/>.</summary>
	public CssTextDecorationLine TextDecorationLine { get; internal set; }

	/// <summary>CSS text-decoration-style property — the style of the text decoration lines. Maps from HTML CSS <c>text-decoration-style</c> property. Is ineffective if and only if line is <see cref="CssTextDecorationLine.None"/>. Default is <see cref="CssTextDecorationStyle.Solid"/>.</summary>
	public CssTextDecorationStyle TextDecorationStyle { get; internal set; }

	/// <summary>CSS text-decoration-color — color of the text decoration lines. Maps from HTML CSS <c>text-decoration-color</c> property. Is ineffective if and only if line is <see cref="CssTextDecorationLine.None"/>. Default is <see cref="CssColor.Transparent"/>.</summary>
	public CssColor TextDecorationColor { get; internal set; }

	/// <summary>CSS text-decoration-thickness — thickness of the text decoration lines. Maps from HTML CSS <c>text-decoration-thickness</c> property. Is ineffective if and only if line is <see cref="CssTextDecorationLine.None"/>. Default is <see cref="CssDecorationThickness.Auto"/>.</summary>
	public CssDecorationThickness TextDecorationThickness { get; internal set; }

	// Mask
	/// <summary>CSS mask-image property — the image used as a mask for the element's rendering. Maps from HTML CSS <c>mask-image</c> property. Default is <see langword="null"/>.</summary>
	public ImageList? MaskImage { get; internal set; } = null;

	/// <summary>CSS mask-mode property — the mode by which the mask layer should be interpreted. Maps from HTML CSS <c>mask-mode</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (MatchSource).</summary>
	public CssList<CssMaskMode>? MaskMode { get; internal set; }

	/// <summary>CSS mask-repeat property — how the mask image is tiled or scaled. Maps from HTML CSS <c>mask-repeat</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (repeat repeat).</summary>
	public string? MaskRepeat { get; internal set; }

	/// <summary>CSS mask-position property — the initial offset of the mask image. Maps from HTML CSS <c>mask-position</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (0% 0%).</summary>
	public string? MaskPosition { get; internal set; }

	/// <summary>CSS mask-clip property — the painting area of the mask. Maps from HTML CSS <c>mask-clip</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (BorderBox).</summary>
	public CssList<CssMaskClip>? MaskClip { get; internal set; }

	/// <summary>CSS mask-origin property — the underlying positioning box of the mask image before applying mask-position and mask-repeat. Maps from HTML CSS <c>mask-origin</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (BorderBox).</summary>
	public CssList<CssMaskOrigin>? MaskOrigin { get; internal set; }

	/// <summary>CSS mask-size property — the size of the mask's image layer. Maps from HTML CSS <c>mask-size</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (auto auto).</summary>
	public string? MaskSize { get; internal set; }

	/// <summary>CSS mask-composite property — how multiple mask layers are composited together. Maps from HTML CSS <c>mask-composite</c> property. Default is <see langword="null"/>, resolving to <see cref="CssList{T}.Default"/> (Add).</summary>
	public CssList<CssMaskComposite>? MaskComposite { get; internal set; }

	/// <summary>CSS mask-type property — whether an SVG mask element is used in luminance or alpha mode for determining mask amounts. Maps from HTML CSS <c>mask-type</c> property. Default is <see cref="CssMaskType.Luminance"/>.</summary>
	public CssMaskType MaskType { get; internal set; }

	/// <summary>
	/// A shallow copy is made. The filter, shadow, clip-path, mask and string members are shared
	/// with the source group.
	/// </summary>
	internal EffectsStyleGroup Clone() => (EffectsStyleGroup)MemberwiseClone();

	/// <summary>
	/// The string mask members are assigned by reference. Strings are immutable, so sharing them
	/// with the source group cannot leak later changes. The list-typed members are shared in the
	/// same way as in Clone.
	/// </summary>
	internal void CopyFrom(EffectsStyleGroup other)
	{
		Opacity = other.Opacity;
		BoxShadow = other.BoxShadow;
		TextOverflow = other.TextOverflow;
		OutlineWidth = other.OutlineWidth;
		OutlineStyle = other.OutlineStyle;
		OutlineColor = other.OutlineColor;
		OutlineOffset = other.OutlineOffset;
		ObjectFit = other.ObjectFit;
		ObjectPosition = other.ObjectPosition;
		Filter = other.Filter;
		BackdropFilter = other.BackdropFilter;
		ClipPath = other.ClipPath;
		MixBlendMode = other.MixBlendMode;
		TextDecorationLine = other.TextDecorationLine;
		TextDecorationStyle = other.TextDecorationStyle;
		TextDecorationColor = other.TextDecorationColor;
		TextDecorationThickness = other.TextDecorationThickness;
		MaskImage = other.MaskImage;
		MaskMode = other.MaskMode;
		MaskRepeat = other.MaskRepeat;
		MaskPosition = other.MaskPosition;
		MaskClip = other.MaskClip;
		MaskOrigin = other.MaskOrigin;
		// MaskSize is a string like MaskRepeat and MaskPosition. It is copied as the same string
		// instance.
		MaskSize = other.MaskSize;
		MaskComposite = other.MaskComposite;
		MaskType = other.MaskType;
	}

	/// <inheritdoc />
	public bool Equals(EffectsStyleGroup? other)
	{
		// Scalars, colors and lists are compared member by member. A single differing property,
		// such as MaskType, makes the whole effects group count as changed.
		if (ReferenceEquals(this, other)) return true;
		if (other is null) return false;
		// Opacity is compared exactly. An opacity of 0.5f and one of 0.50001f are different styles
		// here, even though they may paint alike. A NaN opacity makes two distinct groups unequal.
		if (Opacity != other.Opacity) return false;
		// An unset box shadow (null) differs from any shadow list instance, even one that holds no
		// shadows.
		if (!Equals(BoxShadow, other.BoxShadow)) return false;
		if (TextOverflow != other.TextOverflow) return false;
		if (OutlineWidth != other.OutlineWidth) return false;
		if (OutlineStyle != other.OutlineStyle) return false;
		if (!OutlineColor.Equals(other.OutlineColor)) return false;
		if (!OutlineOffset.Equals(other.OutlineOffset)) return false;
		if (ObjectFit != other.ObjectFit) return false;
		if (!ObjectPosition.Equals(other.ObjectPosition)) return false;
		if (!Equals(Filter, other.Filter)) return false;
		if (!Equals(BackdropFilter, other.BackdropFilter)) return false;
		// A null clip path and an explicit CssClipPath.None compare as different, although the
		// property docs give None as the default.
		if (!Equals(ClipPath, other.ClipPath)) return false;
		if (MixBlendMode != other.MixBlendMode) return false;
		if (TextDecorationLine != other.TextDecorationLine) return false;
		if (TextDecorationStyle != other.TextDecorationStyle) return false;
		if (!TextDecorationColor.Equals(other.TextDecorationColor)) return false;
		if (!TextDecorationThickness.Equals(other.TextDecorationThickness)) return false;
		if (!Equals(MaskImage, other.MaskImage)) return false;
		if (!Equals(MaskMode, other.MaskMode)) return false;
		// String != compares content ordinally and is case-sensitive, not by reference. So
		// "repeat" and "Repeat" count as different values here.
		if (MaskRepeat != other.MaskRepeat) return false;
		if (MaskPosition != other.MaskPosition) return false;
		if (!Equals(MaskClip, other.MaskClip)) return false;
		if (!Equals(MaskOrigin, other.MaskOrigin)) return false;
		if (MaskSize != other.MaskSize) return false;
		if (!Equals(MaskComposite, other.MaskComposite)) return false;
		if (MaskType != other.MaskType) return false;
		return true;
	}

	/// <inheritdoc />
	public override bool Equals(object? obj) => obj is EffectsStyleGroup other && Equals(other);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// string.GetHashCode is randomized per process in .NET. So this hash differs between runs
		// whenever MaskRepeat, MaskPosition or MaskSize is set. Use it only in memory; never store
		// it or compare it across processes.
		var hash = 0;
		hash = HashCodeCompat.Combine(hash, Opacity.GetHashCode());
		hash = HashCodeCompat.Combine(hash, BoxShadow?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, (int)TextOverflow);
		hash = HashCodeCompat.Combine(hash, OutlineWidth.GetHashCode());
		hash = HashCodeCompat.Combine(hash, (int)OutlineStyle);
		hash = HashCodeCompat.Combine(hash, OutlineColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, OutlineOffset.GetHashCode());
		hash = HashCodeCompat.Combine(hash, (int)ObjectFit);
		hash = HashCodeCompat.Combine(hash, ObjectPosition.GetHashCode());
		hash = HashCodeCompat.Combine(hash, Filter?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, BackdropFilter?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, ClipPath?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, (int)MixBlendMode);
		hash = HashCodeCompat.Combine(hash, (int)TextDecorationLine);
		hash = HashCodeCompat.Combine(hash, (int)TextDecorationStyle);
		hash = HashCodeCompat.Combine(hash, TextDecorationColor.GetHashCode());
		hash = HashCodeCompat.Combine(hash, TextDecorationThickness.GetHashCode());
		hash = HashCodeCompat.Combine(hash, MaskImage?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, MaskMode?.GetHashCode() ?? 0);
		// A null string contributes 0. A non-null value contributes its per-process hash, so the
		// result is stable only within one run.
		hash = HashCodeCompat.Combine(hash, MaskRepeat?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, MaskPosition?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, MaskClip?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, MaskOrigin?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, MaskSize?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, MaskComposite?.GetHashCode() ?? 0);
		hash = HashCodeCompat.Combine(hash, (int)MaskType);
		return hash;
	}
}
