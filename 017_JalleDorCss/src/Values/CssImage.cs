/*
 * Defines the computed image values: a url image and linear, radial and conic gradients, each
 * compared by value and printable as CSS text. Gradients share a base that holds the repeating
 * flag, the colour stops and optional interpolation settings. The base also supplies stop
 * comparison, a stop hash and the ", stop" tail that each gradient appends before its closing
 * parenthesis. A colour stop is either a colour with an optional position or a colourless
 * transition hint that carries only a position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// <c>&lt;image&gt;</c> 的计算值：<c>url()</c>、渐变或 <c>image-set()</c>。
    /// 相同 <c>&lt;image&gt;</c> 语法复用于 <c>background-image</c>、<c>list-style-image</c>、
    /// <c>mask-image</c> 与 <c>content: url()</c>（§9.6）。
    /// </summary>
    public closed class CssImage : IEquatable<CssImage>
    {
        /// <summary>
        /// Each image kind supplies its own typed equality, and the object overload routes to it;
        /// every override shown first checks that the other image is the same concrete kind.
        /// </summary>
        public abstract bool Equals(CssImage other);

        public override bool Equals(object obj) => obj is CssImage o && Equals(o);

        public abstract override int GetHashCode();
    }

    /// <summary>外部资源图像：<c>url()</c>（保存解析后的地址文本）。</summary>
    public sealed class UrlImage : CssImage
    {
        /// <summary>
        /// A null url is rejected here, so Url is never null and GetHashCode can call it directly.
        /// </summary>
        public UrlImage(string url) => Url = url ?? throw new ArgumentNullException(nameof(url));

        public string Url { get; }

        public override bool Equals(CssImage other) => other is UrlImage u && u.Url == Url;
        public override int GetHashCode() => Url.GetHashCode();
        /// <summary>
        /// The url is always passed through SerializeString inside url( ) rather than written as
        /// raw text.
        /// </summary>
        public override string ToString() => "url(" + CssSerializer.SerializeString(Url) + ")";
    }

    /// <summary>
    /// 渐变色标：颜色 +（可选）长度/百分比位置；过渡提示（transition hint，无颜色的
    /// <c>&lt;length-percentage&gt;</c>）另存位置。
    /// </summary>
    public readonly struct ColorStop : IEquatable<ColorStop>
    {
        /// <summary>
        /// A real stop always clears IsHint, and its position may be null, in which case only the
        /// colour is printed.
        /// </summary>
        public ColorStop(CssColor color, LengthPercentage? position)
        {
            Color = color;
            Position = position;
            IsHint = false;
        }

        /// <summary>
        /// Hints are built only through Hint, which stores the position, leaves the colour at its
        /// default and sets IsHint.
        /// </summary>
        private ColorStop(LengthPercentage hint)
        {
            Color = default;
            Position = hint;
            IsHint = true;
        }

        public static ColorStop Hint(LengthPercentage position) => new(position);

        public CssColor Color { get; }
        public LengthPercentage? Position { get; }
        public bool IsHint { get; }

        /// <summary>
        /// A hint never equals a stop, even at the same position, because IsHint must match.
        /// </summary>
        public bool Equals(ColorStop other) =>
            IsHint == other.IsHint && Color.Equals(other.Color) &&
            Nullable.Equals(Position, other.Position);

        public override bool Equals(object obj) => obj is ColorStop o && Equals(o);

        public override int GetHashCode() =>
            HashCodeCompat.Combine(Color.GetHashCode(), Position?.GetHashCode() ?? 0, IsHint ? 1 : 0);

        public override string ToString()
        {
            // A hint prints only its position; a stop prints the colour, then a space and the
            // position when one is given.
            if (IsHint) return Position.ToString();
            return Position == null ? Color.ToString() : Color + " " + Position;
        }
    }

    /// <summary>渐变基类：重复标志 + 色标列表。</summary>
    public closed class Gradient : CssImage
    {
        /// <summary>
        /// Protected, so only the gradient kinds below construct it; the stop list is stored as
        /// given.
        /// </summary>
        protected Gradient(bool repeating, IReadOnlyList<ColorStop> stops)
        {
            Repeating = repeating;
            Stops = stops;
        }

        public bool Repeating { get; }
        public IReadOnlyList<ColorStop> Stops { get; }

        /// <summary>§11.2 插值色彩空间（null 表示未指定）。</summary>
        public CssColorSpace? Interpolation { get; internal set; }
        /// <summary>
        /// Both interpolation settings have internal setters, so they are filled in after
        /// construction; they take part in StopsEqual but not in StopsHash.
        /// </summary>
        public CssHueInterpolation HueInterpolation { get; internal set; }

        /// <summary>
        /// Shared by the subclasses: compares the repeating flag, the stop count and both
        /// interpolation settings, then each stop in order, so reordered stops make gradients
        /// unequal.
        /// </summary>
        private protected bool StopsEqual(Gradient other)
        {
            if (Repeating != other.Repeating || Stops.Count != other.Stops.Count ||
                Interpolation != other.Interpolation || HueInterpolation != other.HueInterpolation)
                return false;
            for (var i = 0; i < Stops.Count; i++)
                if (!Stops[i].Equals(other.Stops[i])) return false;
            return true;
        }

        private protected int StopsHash()
        {
            // Folds the repeating flag and every stop in order; each subclass mixes its own
            // geometry in on top.
            var h = Repeating ? 1 : 0;
            for (var i = 0; i < Stops.Count; i++) h = HashCodeCompat.Combine(h, Stops[i].GetHashCode());
            return h;
        }

        /// <summary>
        /// Every stop is preceded by ", ", so this must come after the direction or shape text: two
        /// stops append ", &lt;stop1&gt;, &lt;stop2&gt;".
        /// </summary>
        private protected void WriteStops(StringBuilder sb)
        {
            for (var i = 0; i < Stops.Count; i++)
            {
                sb.Append(", ");
                sb.Append(Stops[i].ToString());
            }
        }
    }

    /// <summary>
    /// 线性渐变。渐变线方向二选一存储：角度（度）或四个固定方位角
    /// （<see cref="GradientCorner"/>）。<c>repeating-linear-gradient()</c> 用
    /// <see cref="Gradient.Repeating"/> 标志。
    /// </summary>
    public sealed class LinearGradient : Gradient
    {
        /// <summary>
        /// Both an angle and a corner are stored. ToString uses the corner when it is one of the
        /// four named corners and the angle otherwise, while equality compares both.
        /// </summary>
        public LinearGradient(double angleDegrees, GradientCorner corner, bool repeating,
                              IReadOnlyList<ColorStop> stops)
            : base(repeating, stops)
        {
            AngleDegrees = angleDegrees;
            Corner = corner;
        }

        public double AngleDegrees { get; }
        public GradientCorner Corner { get; }

        public override bool Equals(CssImage other) =>
            other is LinearGradient g && g.AngleDegrees.Equals(AngleDegrees) &&
            g.Corner == Corner && StopsEqual(g);

        public override int GetHashCode() =>
            HashCodeCompat.Combine(AngleDegrees.GetHashCode(), (int)Corner, StopsHash());

        public override string ToString()
        {
            var sb = new StringBuilder(Repeating ? "repeating-linear-gradient(" : "linear-gradient(");
            // Any Corner value other than the four named ones falls to the angle branch, so the
            // output is always either "to <corner>" or "<n>deg".
            sb.Append(Corner switch
            {
                GradientCorner.TopLeft => "to top left",
                GradientCorner.TopRight => "to top right",
                GradientCorner.BottomRight => "to bottom right",
                GradientCorner.BottomLeft => "to bottom left",
                _ => CssSerializer.FormatNumber(AngleDegrees) + "deg"
            });
            WriteStops(sb);
            sb.Append(')');
            return sb.ToString();
        }
    }

    /// <summary>
    /// 径向渐变：形状、大小关键字（<c>closest-side</c>/<c>closest-corner</c>/
    /// <c>farthest-side</c>/<c>farthest-corner</c>）或显式半径，以及中心点。
    /// </summary>
    public sealed class RadialGradient : Gradient
    {
        /// <summary>
        /// The radii are printed only when Size is Explicit, and RadiusY only for an ellipse; the
        /// centre is always printed.
        /// </summary>
        public RadialGradient(RadialShape shape, RadialSizeKeyword size,
                              LengthPercentage radiusX, LengthPercentage radiusY,
                              LengthPercentage centerX, LengthPercentage centerY,
                              bool repeating, IReadOnlyList<ColorStop> stops)
            : base(repeating, stops)
        {
            Shape = shape;
            Size = size;
            RadiusX = radiusX;
            RadiusY = radiusY;
            CenterX = centerX;
            CenterY = centerY;
        }

        public RadialShape Shape { get; }
        public RadialSizeKeyword Size { get; }

        /// <summary>显式大小时的 x 半径（圆为唯一半径）。</summary>
        public LengthPercentage RadiusX { get; }
        /// <summary>显式大小且为椭圆时的 y 半径；否则忽略。</summary>
        public LengthPercentage RadiusY { get; }

        /// <summary>渐变中心 x。</summary>
        public LengthPercentage CenterX { get; }
        public LengthPercentage CenterY { get; }

        public override bool Equals(CssImage other) =>
            other is RadialGradient g && g.Shape == Shape && g.Size == Size &&
            g.RadiusX.Equals(RadiusX) && g.RadiusY.Equals(RadiusY) &&
            g.CenterX.Equals(CenterX) && g.CenterY.Equals(CenterY) && StopsEqual(g);

        public override int GetHashCode() =>
            HashCodeCompat.Combine(
                HashCodeCompat.Combine((int)Shape, (int)Size, RadiusX.GetHashCode(), RadiusY.GetHashCode()),
                CenterX.GetHashCode(), CenterY.GetHashCode(), StopsHash());

        public override string ToString()
        {
            var sb = new StringBuilder(Repeating ? "repeating-radial-gradient(" : "radial-gradient(");
            sb.Append(Shape == RadialShape.Circle ? "circle" : "ellipse");
            // Any size value without its own case writes no keyword. An explicit ellipse with
            // radii rx and ry prints "ellipse <rx> <ry>", while a circle prints only RadiusX.
            switch (Size)
            {
                case RadialSizeKeyword.Explicit:
                    sb.Append(' ').Append(RadiusX);
                    if (Shape == RadialShape.Ellipse) sb.Append(' ').Append(RadiusY);
                    break;
                case RadialSizeKeyword.ClosestSide: sb.Append(" closest-side"); break;
                case RadialSizeKeyword.ClosestCorner: sb.Append(" closest-corner"); break;
                case RadialSizeKeyword.FarthestSide: sb.Append(" farthest-side"); break;
                default: break;
            }
            // The centre is always written, giving for example "radial-gradient(circle
            // closest-side at <cx> <cy>, <stop1>, <stop2>)".
            sb.Append(" at ").Append(CenterX).Append(' ').Append(CenterY);
            WriteStops(sb);
            sb.Append(')');
            return sb.ToString();
        }
    }

    /// <summary>
    /// Conic gradient: a start angle in degrees and a centre point, always printed as "from
    /// &lt;n&gt;deg at &lt;cx&gt; &lt;cy&gt;" before the stops.
    /// </summary>
    public sealed class ConicGradient : Gradient
    {
        public ConicGradient(double fromDegrees, LengthPercentage centerX, LengthPercentage centerY,
                             bool repeating, IReadOnlyList<ColorStop> stops)
            : base(repeating, stops)
        {
            FromDegrees = fromDegrees;
            CenterX = centerX;
            CenterY = centerY;
        }

        /// <summary><c>from &lt;angle&gt;</c> 起始角（度）。</summary>
        public double FromDegrees { get; }
        public LengthPercentage CenterX { get; }
        public LengthPercentage CenterY { get; }

        public override bool Equals(CssImage other) =>
            other is ConicGradient g && g.FromDegrees.Equals(FromDegrees) &&
            g.CenterX.Equals(CenterX) && g.CenterY.Equals(CenterY) && StopsEqual(g);

        public override int GetHashCode() =>
            HashCodeCompat.Combine(FromDegrees.GetHashCode(), CenterX.GetHashCode(), CenterY.GetHashCode(), StopsHash());

        public override string ToString()
        {
            var sb = new StringBuilder(Repeating ? "repeating-conic-gradient(" : "conic-gradient(");
            sb.Append("from ").Append(CssSerializer.FormatNumber(FromDegrees)).Append("deg at ")
                .Append(CenterX).Append(' ').Append(CenterY);
            WriteStops(sb);
            sb.Append(')');
            return sb.ToString();
        }
    }
}
