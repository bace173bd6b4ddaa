/*
 * Holds an ordered list of shadows as a value, with None as a shared empty list. Equality and
 * hashing walk the shadows in order, and ToString writes "none" or the shadows separated by
 * commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalleDor.Css.Values
{
    public sealed class ShadowList : IEquatable<ShadowList>
    {
        public static readonly ShadowList None = new ShadowList(Array.Empty<Shadow>());

        public ShadowList(IReadOnlyList<Shadow> shadows)
        {
            Shadows = shadows ?? throw new ArgumentNullException(nameof(shadows));
        }

        public IReadOnlyList<Shadow> Shadows { get; }

        public bool IsNone => Shadows.Count == 0;

        public bool Equals(ShadowList other)
        {
            if (ReferenceEquals(this, other)) return true;
            // Order matters, so the same shadows in a different order are unequal.
            if (other is null || other.Shadows.Count != Shadows.Count) return false;
            for (int i = 0; i < Shadows.Count; i++)
                if (!Shadows[i].Equals(other.Shadows[i])) return false;
            return true;
        }

        public override bool Equals(object? obj) => obj is ShadowList l && Equals(l);

        public override int GetHashCode()
        {
            var list = Shadows;
            // Seeded with the count so that lists of different lengths start from different
            // hashes.
            int h = list.Count;
            for (int i = 0; i < list.Count; i++) h = HashCodeCompat.Combine(h, list[i].GetHashCode());
            return h;
        }

        public override string ToString()
        {
            // An empty list serializes as the keyword and not as an empty string.
            if (IsNone) return "none";
            var sb = new StringBuilder();
            for (int i = 0; i < Shadows.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Shadows[i].ToString());
            }
            return sb.ToString();
        }
    }
}
