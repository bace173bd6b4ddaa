/*
 * Represents a grid line placement as a kind tag, an integer and an optional name. It compares by
 * those three fields and prints itself back as CSS text.
 */
using System;
using System.Globalization;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// 网格线放置的计算值（<c>auto</c> / <c>&lt;integer&gt;</c> / <c>&lt;name&gt;</c> /
    /// <c>span &lt;integer&gt;</c> / <c>span &lt;name&gt;</c>）。
    /// </summary>
    public readonly struct CssGridLine : IEquatable<CssGridLine>
    {
        /// <summary>
        /// The default struct: zero integer, null name and the kind enum's default value.
        /// </summary>
        public static CssGridLine Auto => default;

        internal CssGridLine(CssGridLineKind kind, int integer, string name)
        {
            Kind = kind;
            Integer = integer;
            Name = name;
        }

        public CssGridLineKind Kind { get; }
        public int Integer { get; }
        public string Name { get; }

        public bool IsAuto => Kind == CssGridLineKind.Auto;
        /// <summary>
        /// True for a bare name: a Line whose integer is zero, which ToString prints as the name
        /// alone.
        /// </summary>
        public bool IsIdentOnly => Kind == CssGridLineKind.Line && Integer == 0;

        public bool Equals(CssGridLine o) =>
            Kind == o.Kind && Integer == o.Integer &&
            string.Equals(Name, o.Name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is CssGridLine o && Equals(o);

        public override int GetHashCode() =>
            HashCodeCompat.Combine((byte)Kind, Integer, Name == null ? 0 : StringComparer.Ordinal.GetHashCode(Name));

        public static bool operator ==(CssGridLine a, CssGridLine b) => a.Equals(b);
        public static bool operator !=(CssGridLine a, CssGridLine b) => !a.Equals(b);

        /// <summary>
        /// Line prints "3", "3 a", or just "a" when the integer is zero. Span drops the count when
        /// it is 1 and a name is present, so (Span, 1, "a") gives "span a", (Span, 2, "a") gives
        /// "span 2 a" and (Span, 2, null) gives "span 2". Any other kind prints "auto".
        /// </summary>
        public override string ToString()
        {
            var i = Integer.ToString(CultureInfo.InvariantCulture);
            return Kind switch
            {
                CssGridLineKind.Line => Integer == 0 ? Name : Name == null ? i : i + " " + Name,
                CssGridLineKind.Span => Name == null
                    ? "span " + i
                    : Integer == 1 ? "span " + Name : "span " + i + " " + Name,
                _ => "auto"
            };
        }
    }
}
