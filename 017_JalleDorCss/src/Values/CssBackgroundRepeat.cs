/*
 * Holds a computed background-repeat as an x and y style pair, compares and hashes both axes as
 * values, and serializes the pair in its shortest keyword form.
 */
using System;

namespace JalleDor.Css.Values;

/// <summary>
/// A computed <c>background-repeat</c> pair: `repeat-x` computes as
/// <c>repeat no-repeat</c> and `repeat-y` as its transposition, so the
/// pair is the whole identity.
/// </summary>
public readonly struct CssBackgroundRepeat : IEquatable<CssBackgroundRepeat> {
	public CssBackgroundRepeat(CssBackgroundRepeatStyle x, CssBackgroundRepeatStyle y) {
		X = x;
		Y = y;
	}

	public static CssBackgroundRepeat Repeat => default;

	public CssBackgroundRepeatStyle X { get; }
	public CssBackgroundRepeatStyle Y { get; }

	public bool Equals(CssBackgroundRepeat other) => X == other.X && Y == other.Y;
	public override bool Equals(object? obj) => obj is CssBackgroundRepeat other && Equals(other);
	/// <summary>
	/// Packs the pair as X*4+Y, so distinct pairs hash apart as long as each style's byte value
	/// stays below 4.
	/// </summary>
	public override int GetHashCode() => (byte)X * 4 + (byte)Y;
	public static bool operator ==(CssBackgroundRepeat a, CssBackgroundRepeat b) => a.Equals(b);
	public static bool operator !=(CssBackgroundRepeat a, CssBackgroundRepeat b) => !a.Equals(b);

	internal static string Name(CssBackgroundRepeatStyle s) => s switch {
		CssBackgroundRepeatStyle.Space => "space",
		CssBackgroundRepeatStyle.Round => "round",
		CssBackgroundRepeatStyle.NoRepeat => "no-repeat",
		_ => "repeat",
	};

	/// <summary>
	/// repeat no-repeat prints as "repeat-x" and no-repeat repeat as "repeat-y". Equal axes
	/// collapse to one keyword, so space space gives "space". Any other pair prints both names.
	/// </summary>
	public override string ToString() =>
		X == CssBackgroundRepeatStyle.Repeat && Y == CssBackgroundRepeatStyle.NoRepeat ? "repeat-x"
		: X == CssBackgroundRepeatStyle.NoRepeat && Y == CssBackgroundRepeatStyle.Repeat ? "repeat-y"
		: X == Y ? Name(X)
		: Name(X) + " " + Name(Y);
}
