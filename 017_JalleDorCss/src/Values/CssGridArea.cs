/*
 * Holds one named grid region as a name plus start and end line numbers for rows and columns, with
 * value equality so areas can be compared and used as hash keys.
 */
using System;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// <c>grid-template-areas</c> 命名区域的计算值：区域名及其所占的行、列线范围。
    /// </summary>
    public readonly struct CssGridArea : IEquatable<CssGridArea>
    {
        internal CssGridArea(string name, int rowStart, int rowEnd, int columnStart, int columnEnd)
        {
            Name = name;
            RowStart = rowStart;
            RowEnd = rowEnd;
            ColumnStart = columnStart;
            ColumnEnd = columnEnd;
        }

        public string Name { get; }
        public int RowStart { get; }
        public int RowEnd { get; }
        public int ColumnStart { get; }
        public int ColumnEnd { get; }

        /// <summary>
        /// Names compare ordinally, so names differing only in case make two areas unequal, and all
        /// five members must match.
        /// </summary>
        public bool Equals(CssGridArea o) =>
            string.Equals(Name, o.Name, StringComparison.Ordinal) &&
            RowStart == o.RowStart && RowEnd == o.RowEnd &&
            ColumnStart == o.ColumnStart && ColumnEnd == o.ColumnEnd;

        public override bool Equals(object obj) => obj is CssGridArea o && Equals(o);

        /// <summary>
        /// Only the name, row start and column start feed the hash, and areas equal under Equals
        /// always agree on these three.
        /// </summary>
        public override int GetHashCode() =>
            HashCodeCompat.Combine(StringComparer.Ordinal.GetHashCode(Name), RowStart, ColumnStart);
    }
}
