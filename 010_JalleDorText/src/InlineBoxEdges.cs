using System;
using System.Runtime.CompilerServices;

namespace JalleDor.Text
{
    /// <summary>
    /// How much space surrounds an inline element's contribution to a line, in layout units.
    /// Opening the element reserves these at its start edge — ahead of the first glyph — and
    /// closing reserves them at its end edge. Either may be negative, which pulls its edge inward.
    /// </summary>
    public readonly struct InlineBoxEdges : IEquatable<InlineBoxEdges>
    {
        /// <summary>The largest magnitude a single edge may have, in layout units.</summary>
        public const float MaxEdge = 1_000_000f;

        /// <summary>Creates an edge extent, sanitized like every other layout metric: non-finite
        /// or out-of-range values snap into the representable range.</summary>
        public InlineBoxEdges(float start, float end)
        {
            // Both edges go through the same clamp, so stored values are always finite and within
            // plus or minus MaxEdge. Equality and hashing can therefore rely on plain float
            // comparison.
            Start = TextStyle.Sanitize(start, -MaxEdge, MaxEdge);
            End = TextStyle.Sanitize(end, -MaxEdge, MaxEdge);
        }

        /// <summary>No reserved edges: the element occupies exactly its glyphs' extent.</summary>
        public static InlineBoxEdges None => default;

        /// <summary>The edge ahead of the element's first glyph, in flow direction.</summary>
        public float Start { get; }

        /// <summary>The edge after the element's last glyph, in flow direction.</summary>
        public float End { get; }

        /// <summary>Whether both edges are zero — the element reserves nothing on either side.</summary>
        public bool IsEmpty => Start == 0f && End == 0f;

        /// <summary>Whether both edges are equal.</summary>
        public bool Equals(InlineBoxEdges other) => Start.Equals(other.Start) && End.Equals(other.End);

        /// <summary>
        /// The boxed comparison delegates to the typed one, so Equals(object), Equals and == always
        /// agree.
        /// </summary>
        public override bool Equals(object obj) => obj is InlineBoxEdges other && Equals(other);

        /// <summary>
        /// The hash is built from the same two fields that Equals compares.
        /// </summary>
        public override int GetHashCode() => HashCodeCompat.Combine(Start.GetHashCode(), End.GetHashCode());

        public static bool operator ==(InlineBoxEdges a, InlineBoxEdges b) => a.Equals(b);

        public static bool operator !=(InlineBoxEdges a, InlineBoxEdges b) => !a.Equals(b);

        /// <inheritdoc />
        public override string ToString() => FormattableString.Invariant($"start={Start} end={End}");
    }
}
