/*
 * Immutable four-sided inset with value equality: the operators, Equals and GetHashCode all
 * compare the four sides in Left, Top, Right, Bottom order, so Thickness(1, 2, 3, 4) and
 * Thickness(4, 3, 2, 1) differ.
 */
using System;

namespace JalleDor.Platform
{
    /// Four-sided inset in logical pixels.
    public readonly struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform)
        {
        }

        /// <summary>
        /// No validation: negative, NaN or infinite sides are stored as given.
        /// </summary>
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }

        public static Thickness Zero => default;

        /// <summary>
        /// Uses == on doubles, so a NaN side makes IsZero false, while Equals uses double.Equals
        /// and still treats two NaN sides as equal.
        /// </summary>
        public bool IsZero => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

        public bool Equals(Thickness other) =>
              Left.Equals(other.Left)
           && Top.Equals(other.Top)
           && Right.Equals(other.Right)
           && Bottom.Equals(other.Bottom);

        public override bool Equals(object? obj) =>
            obj is Thickness t && Equals(t);

        public override int GetHashCode()
        {
            // Overflow of hash * 397 wraps instead of throwing, even in checked builds.
            unchecked
            {
                int hash = Left.GetHashCode();
                hash = (hash * 397) ^ Top.GetHashCode();
                hash = (hash * 397) ^ Right.GetHashCode();
                hash = (hash * 397) ^ Bottom.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(Thickness left, Thickness right) => left.Equals(right);
        public static bool operator !=(Thickness left, Thickness right) => !left.Equals(right);

        public override string ToString() => $"({Left}, {Top}, {Right}, {Bottom})";
    }
}
