/*
 * Represents one computed background-size layer: either a cover or contain keyword, or an explicit
 * width and height in which a missing axis means auto. Whether each axis is auto is tracked in
 * separate flags. Equality, hashing and ToString check those flags first and ignore the stored
 * length of an auto axis, which is only the default LengthPercentage.
 */
using System;

namespace JalleDor.Css.Values;

/// <summary>
/// A computed `background-size` component: the `cover`/`contain`
/// keywords or an explicit width/height pair in which either axis
/// may be `auto`.
/// </summary>
public readonly partial struct CssBackgroundSize : IEquatable<CssBackgroundSize> {
	/// <summary>
	/// False means the axis is auto; the matching Width or Height getter then returns a default
	/// value, not a real length.
	/// </summary>
	private readonly bool _hasWidth, _hasHeight;

	public CssBackgroundSize(LengthPercentage? width, LengthPercentage? height) {
		Kind = CssBackgroundSizeKind.Explicit;
		_hasWidth = width.HasValue;
		_hasHeight = height.HasValue;
		Width = width.GetValueOrDefault();
		Height = height.GetValueOrDefault();
	}

	/// <summary>The cover/contain keywords; both axes read as auto.</summary>
	private CssBackgroundSize(CssBackgroundSizeKind kind) => Kind = kind;

	public static CssBackgroundSize Auto => default;
	public static CssBackgroundSize Cover => new(CssBackgroundSizeKind.Cover);
	public static CssBackgroundSize Contain => new(CssBackgroundSizeKind.Contain);

	public CssBackgroundSizeKind Kind { get; }
	public bool WidthIsAuto => !_hasWidth;
	public bool HeightIsAuto => !_hasHeight;
	public LengthPercentage Width { get; }
	public LengthPercentage Height { get; }

	public bool Equals(CssBackgroundSize other) =>
		Kind == other.Kind
		&& _hasWidth == other._hasWidth
		&& _hasHeight == other._hasHeight
		&& (!_hasWidth || Width.Equals(other.Width))
		&& (!_hasHeight || Height.Equals(other.Height));

	public override bool Equals(object? obj) => obj is CssBackgroundSize other && Equals(other);

	/// <summary>
	/// The kind byte is ORed with 4 when a width is set and 8 when a height is set. The length of
	/// an auto axis hashes as 0, which matches Equals ignoring it.
	/// </summary>
	public override int GetHashCode() => HashCodeCompat.Combine(
		(byte)Kind | (_hasWidth ? 4 : 0) | (_hasHeight ? 8 : 0),
		_hasWidth ? Width.GetHashCode() : 0,
		_hasHeight ? Height.GetHashCode() : 0);

	public static bool operator ==(CssBackgroundSize a, CssBackgroundSize b) => a.Equals(b);
	public static bool operator !=(CssBackgroundSize a, CssBackgroundSize b) => !a.Equals(b);

	public override string ToString() {
		// Null marks the explicit kind, which falls through to the width and height text: an auto
		// width prints as "auto" and an auto height is left out.
		string keyword = Kind switch { CssBackgroundSizeKind.Cover => "cover", CssBackgroundSizeKind.Contain => "contain", _ => null! };
		if (keyword != null)
			return keyword;
		string result = _hasWidth ? Width.ToString() : "auto";
		return !_hasHeight ? result : result + " " + Height.ToString();
	}
}
