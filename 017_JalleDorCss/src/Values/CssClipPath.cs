/*
 * Holds one parsed clip-path value in an object that can only be built through None and the
 * factory methods, because the constructor and setters are private. Kind, and ShapeKind for
 * shapes, decide which group of properties is meaningful. Each factory sets only the fields of its
 * shape and leaves the rest at their defaults. Equals compares every field, so unused defaults
 * still match between two values of the same shape. ToString writes the value back as CSS text,
 * omitting a border-box geometry box and omitting inset radii that are all default.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Css.Values;

/// <summary>
/// A clip-path value: none, a reference box, a &lt;basic-shape&gt; (inset,
/// circle, ellipse, polygon, path — CSS Masking 1 §3.2), optionally followed
/// by a geometry box, or a clip-source url (§3.1). A box alone clips against
/// that box. Percentages are kept unresolved
/// against the element's reference box, which is only known at layout; the
/// safe value is none (nothing clipped).
/// </summary>
public sealed class CssClipPath : IEquatable<CssClipPath>
{
    /// <summary>
    /// A single shared instance whose fields are all default apart from Kind.
    /// </summary>
    public static readonly CssClipPath None = new() { Kind = CssClipPathKind.None };

    public CssClipPathKind Kind { get; private set; }
    public CssBasicShapeKind ShapeKind { get; private set; }
    public CssGeometryBox GeometryBox { get; private set; }
    public LengthPercentage InsetTop { get; private set; }
    public LengthPercentage InsetRight { get; private set; }
    public LengthPercentage InsetBottom { get; private set; }
    public LengthPercentage InsetLeft { get; private set; }
    /// <summary>
    /// Starts as an empty array rather than null, so Equals and ToString can iterate it without
    /// null checks.
    /// </summary>
    public IReadOnlyList<CornerRadius> InsetRadii { get; private set; } = Array.Empty<CornerRadius>();
    public CssShapeRadiusKind RadiusXKind { get; private set; }
    public LengthPercentage RadiusX { get; private set; }
    public CssShapeRadiusKind RadiusYKind { get; private set; }
    public LengthPercentage RadiusY { get; private set; }
    public PositionValue Center { get; private set; }
    public CssFillRule FillRule { get; private set; }
    public IReadOnlyList<(LengthPercentage X, LengthPercentage Y)> Points { get; private set; }
        = Array.Empty<(LengthPercentage, LengthPercentage)>();
    public string? PathData { get; private set; }
    public string? Url { get; private set; }

    private CssClipPath() { }

    internal static CssClipPath FromBox(CssGeometryBox box) => new() { Kind = CssClipPathKind.Box, GeometryBox = box };
    internal static CssClipPath FromUrl(string url) => new() { Kind = CssClipPathKind.Url, Url = url };

    internal static CssClipPath Inset(LengthPercentage t, LengthPercentage r, LengthPercentage b,
        LengthPercentage l, CornerRadius[] radii, CssGeometryBox box) => new()
    {
        Kind = CssClipPathKind.Shape, ShapeKind = CssBasicShapeKind.Inset,
        InsetTop = t, InsetRight = r, InsetBottom = b, InsetLeft = l,
        InsetRadii = radii, GeometryBox = box
    };

    /// <summary>
    /// A circle uses the same fields as an ellipse and is told apart only by ShapeKind; ToString
    /// writes only RadiusX for a circle.
    /// </summary>
    internal static CssClipPath Ellipse(bool circle, CssShapeRadiusKind kx, LengthPercentage rx,
        CssShapeRadiusKind ky, LengthPercentage ry, PositionValue center, CssGeometryBox box) => new()
    {
        Kind = CssClipPathKind.Shape, ShapeKind = circle ? CssBasicShapeKind.Circle : CssBasicShapeKind.Ellipse,
        RadiusXKind = kx, RadiusX = rx, RadiusYKind = ky, RadiusY = ry, Center = center, GeometryBox = box
    };

    internal static CssClipPath Polygon(CssFillRule rule, (LengthPercentage X, LengthPercentage Y)[] points, CssGeometryBox box) => new()
    {
        Kind = CssClipPathKind.Shape, ShapeKind = CssBasicShapeKind.Polygon,
        FillRule = rule, Points = points, GeometryBox = box
    };

    internal static CssClipPath Path(CssFillRule rule, string data, CssGeometryBox box) => new()
    {
        Kind = CssClipPathKind.Shape, ShapeKind = CssBasicShapeKind.Path,
        FillRule = rule, PathData = data, GeometryBox = box
    };

    public bool Equals(CssClipPath? o)
    {
        if (ReferenceEquals(this, o)) return true;
        // Fields the current kind does not use are compared too; this works because the factories
        // leave those fields at their defaults.
        if (o is null || Kind != o.Kind || ShapeKind != o.ShapeKind || GeometryBox != o.GeometryBox
            || Url != o.Url || PathData != o.PathData || FillRule != o.FillRule) return false;
        if (!InsetTop.Equals(o.InsetTop) || !InsetRight.Equals(o.InsetRight)
            || !InsetBottom.Equals(o.InsetBottom) || !InsetLeft.Equals(o.InsetLeft)) return false;
        if (RadiusXKind != o.RadiusXKind || RadiusYKind != o.RadiusYKind || !RadiusX.Equals(o.RadiusX)
            || !RadiusY.Equals(o.RadiusY) || !Center.Equals(o.Center)) return false;
        if (InsetRadii.Count != o.InsetRadii.Count || Points.Count != o.Points.Count) return false;
        for (int i = 0; i < InsetRadii.Count; i++) if (!InsetRadii[i].Equals(o.InsetRadii[i])) return false;
        for (int i = 0; i < Points.Count; i++)
            if (!Points[i].X.Equals(o.Points[i].X) || !Points[i].Y.Equals(o.Points[i].Y)) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is CssClipPath o && Equals(o);
    /// <summary>
    /// Hashes only a subset of the fields that Equals compares, so equal values hash alike while
    /// distinct values may collide.
    /// </summary>
    public override int GetHashCode() =>
        HashCodeCompat.Combine((int)Kind, (int)ShapeKind, InsetTop.GetHashCode(), Points.Count);

    public override string ToString()
    {
        switch (Kind)
        {
            case CssClipPathKind.None: return "none";
            // A null Url is written as an empty string, and SerializeString produces the quoted
            // string form.
            case CssClipPathKind.Url: return "url(" + Syntax.CssSerializer.SerializeString(Url ?? string.Empty) + ")";
            case CssClipPathKind.Box: return BoxName(GeometryBox);
        }
        // The closest-side and farthest-side kinds serialise as keywords; any other kind writes
        // the length value itself.
        static string Radius(CssShapeRadiusKind k, LengthPercentage v) => k switch
        {
            CssShapeRadiusKind.ClosestSide => "closest-side",
            CssShapeRadiusKind.FarthestSide => "farthest-side",
            _ => v.ToString()
        };
        var sb = new StringBuilder();
        switch (ShapeKind)
        {
            case CssBasicShapeKind.Inset:
                sb.Append("inset(").Append(InsetTop).Append(' ').Append(InsetRight).Append(' ')
                  .Append(InsetBottom).Append(' ').Append(InsetLeft);
                bool anyR = false;
                // Radii are written only when some corner differs from default: all horizontal
                // values, then a slash, then all vertical values.
                foreach (var r in InsetRadii) if (!r.Equals(default(CornerRadius))) anyR = true;
                if (anyR)
                {
                    sb.Append(" round");
                    foreach (var r in InsetRadii) sb.Append(' ').Append(r.Horizontal);
                    sb.Append(" /");
                    foreach (var r in InsetRadii) sb.Append(' ').Append(r.Vertical);
                }
                sb.Append(')');
                break;
            case CssBasicShapeKind.Circle:
                // The " at " clause and the center are always written, even when the center is
                // default.
                sb.Append("circle(").Append(Radius(RadiusXKind, RadiusX)).Append(" at ").Append(Center).Append(')');
                break;
            case CssBasicShapeKind.Ellipse:
                sb.Append("ellipse(").Append(Radius(RadiusXKind, RadiusX)).Append(' ')
                  .Append(Radius(RadiusYKind, RadiusY)).Append(" at ").Append(Center).Append(')');
                break;
            case CssBasicShapeKind.Polygon:
                sb.Append("polygon(");
                // Only evenodd is written, because any other fill rule is omitted.
                if (FillRule == CssFillRule.EvenOdd) sb.Append("evenodd, ");
                for (int i = 0; i < Points.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(Points[i].X).Append(' ').Append(Points[i].Y);
                }
                sb.Append(')');
                break;
            default:
                // Every shape kind not matched above is written as path().
                sb.Append("path(");
                if (FillRule == CssFillRule.EvenOdd) sb.Append("evenodd, ");
                sb.Append(Syntax.CssSerializer.SerializeString(PathData ?? string.Empty)).Append(')');
                break;
        }
        // border-box is the default box and is omitted, so inset(0 0 0 0) and inset(0 0 0 0)
        // border-box serialise the same way.
        if (GeometryBox != CssGeometryBox.BorderBox)
            sb.Append(' ').Append(BoxName(GeometryBox));
        return sb.ToString();
    }

    /// <summary>
    /// Values with no case of their own, including BorderBox, produce "border-box".
    /// </summary>
    internal static string BoxName(CssGeometryBox b) => b switch
    {
        CssGeometryBox.PaddingBox => "padding-box",
        CssGeometryBox.ContentBox => "content-box",
        CssGeometryBox.MarginBox => "margin-box",
        CssGeometryBox.FillBox => "fill-box",
        CssGeometryBox.StrokeBox => "stroke-box",
        CssGeometryBox.ViewBox => "view-box",
        _ => "border-box"
    };
}
