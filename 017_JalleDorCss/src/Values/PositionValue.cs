/*
 * An x and y pair of length-percentages for a position, each resolved against its own free extent,
 * with value equality and "X Y" text output.
 */
using System;

namespace JalleDor.Css.Values
{
	public readonly struct PositionValue : IEquatable<PositionValue>
	{
		public PositionValue(LengthPercentage x, LengthPercentage y)
		{
			X = x;
			Y = y;
		}

		public LengthPercentage X { get; }
		public LengthPercentage Y { get; }

		/// <summary>
		/// Both axes are 50 percent.
		/// </summary>
		public static PositionValue Center
			=> new PositionValue(LengthPercentage.FromPercentage(50), LengthPercentage.FromPercentage(50));

		public float ResolveX(float freeWidth)  => X.Resolve(freeWidth);
		public float ResolveY(float freeHeight) => Y.Resolve(freeHeight);

		/// <summary>
		/// Equal only when both axes are equal, and the hash combines both axes to match.
		/// </summary>
		public bool Equals(PositionValue other) => X.Equals(other.X) && Y.Equals(other.Y);

		public override bool Equals(object? obj) => obj is PositionValue pv && Equals(pv);

		public override int GetHashCode() => HashCodeCompat.Combine(X.GetHashCode(), Y.GetHashCode());

		public static bool operator ==(PositionValue a, PositionValue b) => a.Equals(b);

		public static bool operator !=(PositionValue a, PositionValue b) => !a.Equals(b);

		public override string ToString() => $"{X} {Y}";
	}
}
