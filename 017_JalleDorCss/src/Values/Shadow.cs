/*
 * Stores one box-shadow layer as pixel offsets, blur, spread, a colour and an inset flag, with
 * value equality and a CSS text form.
 */
using System;
using System.Text;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// <c>box-shadow</c> 的一个阴影层的计算值。偏移与模糊/扩散半径均为解析后的绝对长度
    /// （像素）。
    /// </summary>
    public readonly struct Shadow : IEquatable<Shadow>
    {
        public Shadow(float offsetX, float offsetY, float blur, float spread, CssColor color, bool inset)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
            Blur = blur;
            Spread = spread;
            Color = color;
            Inset = inset;
        }

        public float OffsetX { get; }
        public float OffsetY { get; }
        public float Blur { get; }
        public float Spread { get; }
        public CssColor Color { get; }
        public bool Inset { get; }

        /// <summary>
        /// Floats compare with Equals, so each field must match exactly and NaN counts as equal to
        /// NaN.
        /// </summary>
        public bool Equals(Shadow o) =>
            OffsetX.Equals(o.OffsetX) && OffsetY.Equals(o.OffsetY) &&
            Blur.Equals(o.Blur) && Spread.Equals(o.Spread) &&
            Color.Equals(o.Color) && Inset == o.Inset;

        public override bool Equals(object obj) => obj is Shadow o && Equals(o);

        /// <summary>
        /// The four lengths are combined first, and that result is then joined with the colour and
        /// the inset flag.
        /// </summary>
        public override int GetHashCode() =>
            HashCodeCompat.Combine(
                HashCodeCompat.Combine(OffsetX.GetHashCode(), OffsetY.GetHashCode(),
                    Blur.GetHashCode(), Spread.GetHashCode()),
                Color.GetHashCode(), Inset ? 1 : 0);

        /// <summary>
        /// The colour comes first, then all four lengths, which are written even when zero, then
        /// inset when set: &lt;colour&gt; &lt;x&gt; &lt;y&gt; &lt;blur&gt; &lt;spread&gt; inset.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Color).Append(' ').Append(ValueText.Px(OffsetX)).Append(' ')
                .Append(ValueText.Px(OffsetY)).Append(' ').Append(ValueText.Px(Blur)).Append(' ')
                .Append(ValueText.Px(Spread));
            if (Inset) sb.Append(" inset");
            return sb.ToString();
        }
    }
}
