namespace JalleDor.Text
{
    /// <summary>
    /// The extent reserved for an inline placeholder: its width, its height and, optionally, the
    /// baseline it should sit on. The text unit reserves the space; what fills it is the caller's concern.
    /// </summary>
    public readonly struct PlaceholderSize
    {
        /// <summary>Creates a placeholder extent. A <see cref="float.NaN"/> <paramref name="baseline"/>
        /// — the default — means the placeholder has no baseline of its own.</summary>
        public PlaceholderSize(float width, float height, float baseline = float.NaN)
        {
            // Width and height are stored as given, without the clamp that InlineBoxEdges applies.
            Width = width;
            Height = height;
            // Check for the sentinel with float.IsNaN. NaN never compares equal, so "== float.NaN"
            // is always false.
            Baseline = baseline;
        }

        /// <summary>The width, in layout units.</summary>
        public float Width { get; }

        /// <summary>The height, in layout units.</summary>
        public float Height { get; }

        /// <summary>Its own baseline, in layout units below its top — or <see cref="float.NaN"/>
        /// when it has none.</summary>
        public float Baseline { get; }
    }
}
