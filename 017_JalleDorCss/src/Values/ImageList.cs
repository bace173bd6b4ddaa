/*
 * Holds a comma-separated list of image layers, where a null layer means none. It compares layers
 * pairwise and prints them back as CSS text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// 多层图像列表（<c>&lt;image-list&gt;</c>）：逗号分隔的一层或多层，层本身是
    /// <c>&lt;image&gt;</c>（null = <c>none</c>）。用于 <c>list-style-image</c>（§9.6）、
    /// <c>background-image</c>/<c>mask-image</c>。
    /// </summary>
    public sealed class ImageList : IEquatable<ImageList>
    {
        /// <summary>
        /// None is a single null layer, not an empty list, since the constructor requires at least
        /// one layer.
        /// </summary>
        public static readonly ImageList None = new(new CssImage[1]);

        public ImageList(IReadOnlyList<CssImage> layers)
        {
            // A null or empty list is rejected, so Layers always has at least one entry; the list
            // is stored as given.
            if (layers is null || layers.Count == 0)
                throw new ArgumentException("至少需要一层。", nameof(layers));
            Layers = layers;
        }

        /// <summary>各层（null 表示 <c>none</c>）。</summary>
        public IReadOnlyList<CssImage> Layers { get; }

        /// <summary>是否全部为 <c>none</c>。</summary>
        public bool IsNone
        {
            get
            {
                for (var i = 0; i < Layers.Count; i++)
                    if (Layers[i] != null) return false;
                return true;
            }
        }

        /// <summary>
        /// Layers compare position by position: two null layers are equal, and a null layer never
        /// equals a non-null one.
        /// </summary>
        public bool Equals(ImageList other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null || other.Layers.Count != Layers.Count) return false;
            for (var i = 0; i < Layers.Count; i++)
                if (!(Layers[i] is null ? other.Layers[i] is null : Layers[i].Equals(other.Layers[i])))
                    return false;
            return true;
        }

        public override bool Equals(object obj) => obj is ImageList o && Equals(o);

        public override int GetHashCode()
        {
            // The seed is the layer count and null layers add 0, so lists of different lengths
            // start from different seeds.
            var h = Layers.Count;
            for (var i = 0; i < Layers.Count; i++)
                h = HashCodeCompat.Combine(h, Layers[i]?.GetHashCode() ?? 0);
            return h;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            for (var i = 0; i < Layers.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                // Layers are joined with ", ", so a url layer followed by a null layer prints as
                // url(...), none.
                sb.Append(Layers[i]?.ToString() ?? "none");
            }
            return sb.ToString();
        }
    }
}
