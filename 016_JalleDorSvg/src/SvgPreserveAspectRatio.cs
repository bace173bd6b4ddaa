/*
 * Describes how an SVG view box is fitted into a viewport and computes the matrix that does it.
 * The scale is set per axis and made uniform unless the alignment is None. A translation then
 * places the scaled box at the minimum, middle or maximum of the leftover space on each axis.
 */
using System.Numerics;
using JalleDor.Svg.Values;

namespace JalleDor.Svg;

/// <summary>SVG aspect ratio alignment (<c>preserveAspectRatio</c> aligned part).</summary>
public enum SvgAlign : byte
{
    None,
    XMinYMin, XMidYMin, XMaxYMin,
    XMinYMid, XMidYMid, XMaxYMid,
    XMinYMax, XMidYMax, XMaxYMax
}

/// <summary><c>preserveAspectRatio</c> = <see cref="Align"/> [<c>meet</c>|<c>slice</c>] (maps the view box onto the viewport).</summary>
public readonly struct SvgPreserveAspectRatio : IEquatable<SvgPreserveAspectRatio>
{
    public SvgPreserveAspectRatio(SvgAlign align, bool slice = false)
    {
        Align = align;
        Slice = slice;
    }

    public SvgAlign Align { get; }

    /// <remarks>When false (default), the smaller scale is used (meet); when true, the larger one (slice, may clip).</remarks>
    public bool Slice { get; }

    public static SvgPreserveAspectRatio Default => new(SvgAlign.XMidYMid);

    /// <summary>Returns the transform mapping view box coordinates onto the viewport.</summary>
    public Matrix3x2 GetTransform(Rect viewBox, Rect viewport)
    {
        // A view box with no positive area gives nothing to scale from, so no mapping is applied.
        if (viewBox.Width <= 0f || viewBox.Height <= 0f)
        {
            return Matrix3x2.Identity;
        }

        float scaleX = viewport.Width / viewBox.Width;
        float scaleY = viewport.Height / viewBox.Height;
        if (Align != SvgAlign.None)
        {
            // Meet takes the smaller scale so the whole box fits, and slice takes the larger so it
            // covers. A view box of 0 0 100 50 in a 200×200 viewport gives 2 for meet and 4 for
            // slice.
            float uniform = Slice ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
            scaleX = uniform;
            scaleY = uniform;
        }

        float x = viewport.X - viewBox.X * scaleX;
        float y = viewport.Y - viewBox.Y * scaleY;
        // Leftover space is negative under slice. With XMidYMid and the meet scale of 2, the 100
        // units of vertical leftover move the image 50 down, giving Matrix3x2(2,0,0,2,0,50).
        float leftover = viewport.Width - viewBox.Width * scaleX;
        float topover = viewport.Height - viewBox.Height * scaleY;

        switch (Align)
        {
            case SvgAlign.XMidYMin:
            case SvgAlign.XMidYMid:
            case SvgAlign.XMidYMax:
                x += leftover / 2f;
                break;
            case SvgAlign.XMaxYMin:
            case SvgAlign.XMaxYMid:
            case SvgAlign.XMaxYMax:
                x += leftover;
                break;
        }
        switch (Align)
        {
            case SvgAlign.XMinYMid:
            case SvgAlign.XMidYMid:
            case SvgAlign.XMaxYMid:
                y += topover / 2f;
                break;
            case SvgAlign.XMinYMax:
            case SvgAlign.XMidYMax:
            case SvgAlign.XMaxYMax:
                y += topover;
                break;
        }

        return new Matrix3x2(scaleX, 0f, 0f, scaleY, x, y);
    }

    public bool Equals(SvgPreserveAspectRatio other) => Align == other.Align && Slice == other.Slice;
    public override bool Equals(object? obj) => obj is SvgPreserveAspectRatio o && Equals(o);
    /// <summary>
    /// Slice takes the low bit and the alignment the bits above, so each pair of values hashes to a
    /// distinct code.
    /// </summary>
    public override int GetHashCode() => ((int)Align << 1) | (Slice ? 1 : 0);
    public static bool operator ==(SvgPreserveAspectRatio a, SvgPreserveAspectRatio b) => a.Equals(b);
    public static bool operator !=(SvgPreserveAspectRatio a, SvgPreserveAspectRatio b) => !a.Equals(b);
}
