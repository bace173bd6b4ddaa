/*
 * Stores a grid template as its row strings, a column count and a table of named areas; none is a
 * shared instance with no rows. Equality and hashing look only at the column count and the row
 * strings. ToString writes each row back through the serializer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// <c>grid-template-areas</c> 的计算值：<c>none</c>，或轨道行字符串、列数与命名区域表。
    /// </summary>
    public sealed class CssGridTemplateAreas : IEquatable<CssGridTemplateAreas>
    {
        public static readonly CssGridTemplateAreas None
            = new CssGridTemplateAreas(Array.Empty<string>(), 0, Array.Empty<CssGridArea>());

        internal CssGridTemplateAreas(string[] rows, int columns, CssGridArea[] areas)
        {
            RowStrings = rows;
            Columns = columns;
            Areas = areas;
        }

        /// <summary>
        /// None depends on the row count alone, so a value with any rows is not none, whatever its
        /// column count.
        /// </summary>
        public bool IsNone => RowStrings.Count == 0;

        /// <summary>轨道行的原始字符串，语义等同 <c>&lt;string&gt;+</c>。</summary>
        public IReadOnlyList<string> RowStrings { get; }
        public int Rows => RowStrings.Count;
        public int Columns { get; }
        public IReadOnlyList<CssGridArea> Areas { get; }

        public bool Equals(CssGridTemplateAreas o)
        {
            if (o == null) return false;
            if (ReferenceEquals(this, o)) return true;
            // Row strings compare ordinally and in order, so the same rows in another order are
            // unequal; the area table is not consulted.
            if (Columns != o.Columns || RowStrings.Count != o.RowStrings.Count) return false;
            for (var r = 0; r < RowStrings.Count; r++)
                if (!string.Equals(RowStrings[r], o.RowStrings[r], StringComparison.Ordinal)) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is CssGridTemplateAreas o && Equals(o);

        public override int GetHashCode() => HashCodeCompat.Combine(Columns, RowStrings.Count);

        /// <summary>
        /// Rows are written one by one through CssSerializer.WriteString with a single space
        /// between them, so two rows give &lt;row1&gt; &lt;row2&gt;.
        /// </summary>
        public override string ToString()
        {
            if (IsNone) return "none";
            var sb = new StringBuilder();
            foreach (var row in RowStrings)
            {
                if (sb.Length > 0) sb.Append(' ');
                CssSerializer.WriteString(sb, row);
            }
            return sb.ToString();
        }
    }
}
