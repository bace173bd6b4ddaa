/*
 * Parses `clip-path` values into `ClipPathValue` records and later resolves them into
 * `CssClipPath`. `ClipPath` finishes `none` and `url` forms at once and stores a complete
 * `Computed` value. Otherwise it reads up to two parts, a geometry-box keyword and a shape
 * function, in either order, and hands the function to `Shape`. `Shape` turns inset, xywh and rect
 * alike into four inset `CalcNode`s plus corner radii from `Round`, circle and ellipse into radius
 * kinds and a center, polygon into a flat x/y list, and path into its raw string. `Compute`
 * resolves the stored nodes through `dd` against a `LengthContext`.
 */
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// <c>clip-path</c>: the basic shapes (inset/xywh/rect/circle/ellipse/polygon, CSS Shapes §3) and SVG
/// shapes (<c>path()</c>). Lengths inside are kept as small resolved-agnostic trees so
/// percentages resolve against the box at paint time.
/// </summary>
internal static class ClipPathParsers
{
    /// <summary>
    /// The cap is compared with `pts.Count &gt;= MaxPoints * 2` because the list holds two nodes
    /// per vertex, so at most 10000 vertices are accepted.
    /// </summary>
    private const int MaxPoints = 10000;

    /// <summary>
    /// Returns null when the input is not a valid clip-path; the reader is advanced only past the
    /// parts it accepts.
    /// </summary>
    public static CssValue? ClipPath(ref ValueReader r)
    {
        if (r.TryIdent("none")) return new ClipPathValue { Kind = CssClipPathKind.None, Computed = CssClipPath.None };
        var c = r.Peek();
        if (c is CssToken { Type: CssTokenType.Url } url)
        {
            r.Advance();
            return new ClipPathValue { Kind = CssClipPathKind.Url, Computed = CssClipPath.FromUrl(url.Value) };
        }
        // The function form must hold exactly one quoted string; unquoted or extra arguments
        // reject the value before `r` is advanced.
        if (c is CssFunction { } uf && CssSerializer.EqualsIgnoreAsciiCase(uf.Name, "url"))
        {
            // `url('…')` as a function token.
            var ar = new ValueReader(uf.Arguments);
            if (ar.Next() is not CssToken { Type: CssTokenType.String } us || !ar.AtEnd) return null;
            r.Advance();
            return new ClipPathValue { Kind = CssClipPathKind.Url, Computed = CssClipPath.FromUrl(us.Value) };
        }

        ClipPathValue? shape = null;
        CssGeometryBox? geo = null;
        // Runs at most two rounds, and each kind is taken once: a second box keyword or second
        // function reaches `return null`. Tokens after the second part are left unread here.
        for (int i = 0; i < 2 && !r.AtEnd; i++)
        {
            var v = r.Peek();
            // The keyword is lower-cased first, so `Padding-Box` matches.
            if (geo is null && v is CssToken { Type: CssTokenType.Ident } id && TryBox(CssSerializer.ToAsciiLower(id.Value), out var b))
            {
                r.Advance(); geo = b; continue;
            }

            if (shape is null && v is CssFunction { } f)
            {
                shape = Shape(f);
                if (shape is null) return null;
                r.Advance(); continue;
            }
            return null;
        }
        if (shape is null && geo is null) return null;
        // A box with no shape is complete at parse time and gets its `Computed` value now.
        if (shape is null) return new ClipPathValue { Kind = CssClipPathKind.Box, Box = geo!.Value, Computed = CssClipPath.FromBox(geo.Value) };
        // A shape without a box defaults to border-box; `circle(10px) padding-box` keeps
        // `PaddingBox`.
        shape.Box = geo ?? CssGeometryBox.BorderBox;
        return shape;
    }

    /// <summary>
    /// An unknown keyword still sets `b` to `BorderBox` but returns false, so callers ignore it.
    /// </summary>
    private static bool TryBox(string k, out CssGeometryBox b)
    {
        switch (k)
        {
            case "border-box": b = CssGeometryBox.BorderBox; return true;
            case "padding-box": b = CssGeometryBox.PaddingBox; return true;
            case "content-box": b = CssGeometryBox.ContentBox; return true;
            case "margin-box": b = CssGeometryBox.MarginBox; return true;
            case "fill-box": b = CssGeometryBox.FillBox; return true;
            case "stroke-box": b = CssGeometryBox.StrokeBox; return true;
            case "view-box": b = CssGeometryBox.ViewBox; return true;
            default: b = CssGeometryBox.BorderBox; return false;
        }
    }

    // ---- functions --------------------------------------------------------

    private static CalcNode? Lp(CssComponentValue? v, bool nonNegative = false)
        => ValueParsers.LengthPercentageNode(v, nonNegative);

    /// <summary>a − b − c … as a percent-stack sum.</summary>
    private static CalcNode Sub(CalcNode a, params CalcNode[] minus)
    {
        // Builds `Sum(a, Negate(m1), Negate(m2), …)`. Each negation keeps its operand's own
        // category, while the sum is labelled length-percent. `Sub(100%, 20px, 30%)` computes to
        // 70% − 20px.
        var ch = new CalcNode[minus.Length + 1]; ch[0] = a;
        for (int i = 0; i < minus.Length; i++)
            ch[i + 1] = new CalcOperation(CalcOperation.Op.Negate, minus[i].Category, new[] { minus[i] });
        return new CalcOperation(CalcOperation.Op.Sum, CalcCategory.LengthPercent, ch);
    }

    private static ClipPathValue? Shape(CssFunction f)
    {
        var fn = CssSerializer.ToAsciiLower(f.Name);
        var ar = new ValueReader(f.Arguments);
        switch (fn)
        {
            case "inset":
            {
                // CSS Shapes §3: 1-4 lengths/percentages + optional `round <border-radius>`.
                var vals = new List<CalcNode>(4);
                // Reads at most four values and stops early at `round`. A fifth value stays in the
                // reader and fails the `AtEnd` check below.
                while (!ar.AtEnd && vals.Count < 4)
                {
                    if (ar.Peek() is CssToken t && t.IsIdent("round")) break;
                    var v = Lp(ar.Next(), nonNegative: false);
                    if (v is null) return null;
                    vals.Add(v);
                }
                if (vals.Count == 0) return null;
                // Expands like the margin shorthand. `inset(10px 20%)` gives top 10px, right 20%,
                // bottom 10px, left 20%. With three values, left copies right.
                var top = vals[0]; var right = vals.Count > 1 ? vals[1] : top;
                var bottom = vals.Count > 2 ? vals[2] : top; var left = vals.Count > 3 ? vals[3] : right;
                var outline = Round(ref ar);
                // `Round` yields null for bad radii; when `round` is absent, leftover tokens
                // reject the shape.
                if (outline is null || !ar.AtEnd) return null;
                return new ClipPathValue { Kind = CssClipPathKind.Shape, Shape = CssBasicShapeKind.Inset, Insets = new[] { top, right, bottom, left }, Radii = outline! };
            }
            case "xywh":
            {
                // xywh(x y w h) — converted to insets: y, 100% - x - w, 100% - y - h, x.
                var x = Lp(ar.Next());
                var y = Lp(ar.Next());
                var w = Lp(ar.Next(), nonNegative: true);
                var h = Lp(ar.Next(), nonNegative: true);
                // `w` and `h` must be non-negative, while `x` and `y` may be negative. `xywh(10px
                // 20px 30% 40%)` becomes insets top 20px, right 100% − 10px − 30%, bottom 100% −
                // 20px − 40%, left 10px.
                if (x is null || y is null || w is null || h is null) return null;
                var outline = Round(ref ar);
                if (outline is null || !ar.AtEnd) return null;
                var hundred = CalcLeaf.Percent(100);
                return new ClipPathValue { Kind = CssClipPathKind.Shape, Shape = CssBasicShapeKind.Inset,
                    Insets = new[] { y, Sub(hundred, x, w), Sub(hundred, y, h), x },
                    Radii = outline! };
            }
            case "rect":
            {
                // rect(top, right, bottom, left) — lengths or auto (auto = inset 0).
                var v = new CalcNode?[4];
                // Exactly four values are read. `auto` is kept as null and later becomes a 0%
                // inset on that side.
                for (int i = 0; i < 4; i++)
                {
                    var t = ar.Next();
                    if (t is CssToken { } id && id.IsIdent("auto")) v[i] = null;
                    else { v[i] = Lp(t); if (v[i] is null) return null; }
                }
                var outline = Round(ref ar);
                if (outline is null || !ar.AtEnd) return null;
                // Convert to insets (top, right, bottom, left): top, 100% - right, 100% - bottom, left.
                var zero = CalcLeaf.Percent(0); var hundred = CalcLeaf.Percent(100);
                // Right and bottom are edges measured from the left and top, so they become insets
                // as 100% minus the edge. `rect(10px auto 50px 0)` gives insets 10px, 0%, 100% −
                // 50px, 0.
                return new ClipPathValue { Kind = CssClipPathKind.Shape, Shape = CssBasicShapeKind.Inset,
                    Insets = new[] { v[0] ?? zero, v[1] is null ? zero : Sub(hundred, v[1]!), v[2] is null ? zero : Sub(hundred, v[2]!), v[3] ?? zero },
                    Radii = outline! };
            }
            case "circle":
            case "ellipse":
            {
                bool circle = fn == "circle";
                // Both radius kinds start as closest-side, so `ellipse()` with no radii is
                // accepted with closest-side on both axes.
                var sh = new ClipPathValue { Kind = CssClipPathKind.Shape, Shape = circle ? CssBasicShapeKind.Circle : CssBasicShapeKind.Ellipse, Kx = CssShapeRadiusKind.ClosestSide, Ky = CssShapeRadiusKind.ClosestSide };
                int radii = 0;
                while (!ar.AtEnd)
                {
                    if (ar.Peek() is CssToken t && t.IsIdent("at")) break;
                    // A circle takes one radius and an ellipse two; any further radius before `at`
                    // rejects the shape.
                    if (radii == (circle ? 1 : 2)) return null;
                    var x = ar.Next();
                    CalcNode? len = null;
                    if (x is CssToken { } k && k.IsIdent("closest-side")) { if (radii == 0) { sh.Kx = CssShapeRadiusKind.ClosestSide; } else { sh.Ky = CssShapeRadiusKind.ClosestSide; } }
                    else if (x is CssToken { } k2 && k2.IsIdent("farthest-side")) { if (radii == 0) { sh.Kx = CssShapeRadiusKind.FarthestSide; } else { sh.Ky = CssShapeRadiusKind.FarthestSide; } }
                    else { len = Lp(x, nonNegative: true); if (len is null) return null; if (radii == 0) { sh.Kx = CssShapeRadiusKind.Length; sh.Rx = len; } else { sh.Ky = CssShapeRadiusKind.Length; sh.Ry = len; } }
                    radii++;
                }
                if (!circle && radii == 1) return null;   // ellipse(<rx>) is invalid — only circle may take one radius
                // The circle's single radius is copied to the y axis, so `circle(farthest-side)`
                // sets `Ky` to farthest-side as well.
                if (circle) { sh.Ry = sh.Rx; sh.Ky = sh.Kx; }
                // The center defaults to 50% 50% and is replaced only when `at <position>`
                // follows.
                sh.Cx = sh.Cy = CalcLeaf.Percent(50);
                if (ar.TryIdent("at"))
                {
                    if (!ValueParsers.Position(ref ar, out var cx, out var cy)) return null;
                    sh.Cx = cx; sh.Cy = cy;
                }
                if (!ar.AtEnd) return null;
                return sh;
            }
            case "polygon":
            {
                var sh = new ClipPathValue { Kind = CssClipPathKind.Shape, Shape = CssBasicShapeKind.Polygon };
                var fr = ar.PeekIdentLower();
                // An optional fill rule must be followed by a comma. Without one, `FillRule` keeps
                // the enum's default value.
                if (fr == "nonzero" || fr == "evenodd") { ar.Advance(); sh.FillRule = fr == "evenodd" ? CssFillRule.EvenOdd : CssFillRule.NonZero; if (!ar.TryComma()) return null; }
                var pts = new List<CalcNode>();
                // At least one x/y pair is required, and pairs are separated by commas; anything
                // else between them rejects the polygon.
                while (true)
                {
                    var x = Lp(ar.Next());
                    var y = Lp(ar.Next());
                    // The size check runs before adding, so the pair that would exceed the cap is
                    // rejected rather than dropped.
                    if (x is null || y is null || pts.Count >= MaxPoints * 2) return null;
                    pts.Add(x); pts.Add(y);
                    if (ar.AtEnd) break;
                    if (!ar.TryComma()) return null;
                }
                sh.Points = pts.ToArray();
                return sh;
            }
            case "path":
            {
                var sh = new ClipPathValue { Kind = CssClipPathKind.Shape, Shape = CssBasicShapeKind.Path };
                var fr = ar.PeekIdentLower();
                if (fr == "nonzero" || fr == "evenodd") { ar.Advance(); sh.FillRule = fr == "evenodd" ? CssFillRule.EvenOdd : CssFillRule.NonZero; if (!ar.TryComma()) return null; }
                // Only one string is allowed, and it is stored as given. Its path data is not
                // parsed here.
                if (ar.Next() is not CssToken { Type: CssTokenType.String } s || !ar.AtEnd) return null;
                sh.Text = s.Value;
                return sh;
            }
        }
        // Any other function name lands here, which makes `ClipPath` reject the whole value.
        return null;
    }

    /// <summary>`round <border-radius>` tail: optional; per-corner h/v radii (CalcNodes). Lengths: ≥0.</summary>
    private static RadiusValue[]? Round(ref ValueReader r)
    {
        // Without `round`, all four corners get zero-pixel radii on both axes.
        var zero = new RadiusValue(CalcLeaf.Length(CssLength.Px(0)), CalcLeaf.Length(CssLength.Px(0)));
        // When `round` is present, every remaining token is collected as radius input, so nothing
        // may follow the radii.
        if (!r.TryIdent("round")) return new[] { zero, zero, zero, zero };
        var toks = new List<CssComponentValue>();
        while (!r.AtEnd) toks.Add(r.Next());
        // Reuse the length/percentage list grammar by feeding the shorthand machinery through the token list.
        var vals = new List<PropertyValue>(4);
        // The tokens are handed to the `border-radius` shorthand parser. It must succeed and
        // produce exactly four longhand values, one per corner, each holding a `RadiusValue`.
        var ids = CssProperties.Get(CssPropertyId.BorderRadius).LonghandIds;
        if (!Shorthands.BorderRadius(toks, vals, ids) || vals.Count != 4) return null;
        var outv = new RadiusValue[4];
        for (int i = 0; i < 4; i++) outv[i] = (RadiusValue)vals[i].Value!;
        return outv;
    }

    // ---- computation ------------------------------------------------------

    public static CssClipPath Compute(CssValue v, in LengthContext ctx)
    {
        var cp = (ClipPathValue)v;
        // None, url and box values were resolved at parse time. Only shapes reach the switch.
        if (cp.Computed is not null) return cp.Computed;
        // Clamps only fixed negative lengths to zero; percentages and mixed values pass through
        // unchanged.
        LengthPercentage NonNeg(LengthPercentage lp) => lp.IsFixed && lp.Length < 0 ? LengthPercentage.Zero : lp;
        switch (cp.Shape)
        {
            case CssBasicShapeKind.Inset:
            {
                var radii = new CornerRadius[4];
                for (int i = 0; i < 4; i++) radii[i] = new CornerRadius(NonNeg(dd(cp.Radii![i].Horizontal, ctx)), NonNeg(dd(cp.Radii[i].Vertical, ctx)));
                // Insets are not clamped, so negative insets reach `CssClipPath.Inset` as
                // computed.
                return CssClipPath.Inset(dd(cp.Insets![0], ctx), dd(cp.Insets[1], ctx), dd(cp.Insets[2], ctx), dd(cp.Insets[3], ctx), radii, cp.Box);
            }
            case CssBasicShapeKind.Circle:
            case CssBasicShapeKind.Ellipse:
                // For closest-side or farthest-side, `Rx`/`Ry` are null and `dd` yields a default
                // `LengthPercentage`; the kinds carry the meaning instead.
                return CssClipPath.Ellipse(cp.Shape == CssBasicShapeKind.Circle, cp.Kx, dd(cp.Rx, ctx), cp.Ky, dd(cp.Ry, ctx), new PositionValue(dd(cp.Cx, ctx), dd(cp.Cy, ctx)), cp.Box);
            case CssBasicShapeKind.Polygon:
            {
                // `Points` always has an even length by construction, so halving gives the vertex
                // count with no element left over.
                var pts = new (LengthPercentage, LengthPercentage)[cp.Points!.Length / 2];
                for (int i = 0; i < pts.Length; i++) pts[i] = (dd(cp.Points[2 * i], ctx), dd(cp.Points[2 * i + 1], ctx));
                return CssClipPath.Polygon(cp.FillRule, pts, cp.Box);
            }
            // Only `Path` remains here, and it relies on `Text` set by the path branch.
            default:
                return CssClipPath.Path(cp.FillRule, cp.Text!, cp.Box);
        }
    }

    /// <summary>
    /// A null node maps to the default `LengthPercentage`; otherwise the node is computed in the
    /// given context and then converted.
    /// </summary>
    internal static LengthPercentage dd(CalcNode? n, in LengthContext x) => n is null ? default : n.Compute(in x).ToLengthPercentage();

    /// <summary>
    /// We keep CalcNodes for clip-path shapes (lengths resolve at paint time).
    /// </summary>
    internal sealed class ClipPathValue : CssValue
    {
        /// <summary>
        /// `Kind` and `Shape` decide which of the following fields are filled; the others stay null
        /// or default.
        /// </summary>
        public CssClipPathKind Kind;
        public CssBasicShapeKind Shape;
        public CssGeometryBox Box;
        // inset
        public CalcNode[]? Insets;        // top, right, bottom, left
        public RadiusValue[]? Radii;      // round radii per corner
        // circle/ellipse
        public CssShapeRadiusKind Kx, Ky;
        public CalcNode? Rx, Ry;
        public CalcNode? Cx, Cy;
        // polygon / path
        public CssFillRule FillRule;
        public CalcNode[]? Points;
        public string? Text;
        /// <summary>
        /// Set only for none, url and box values, where no lengths remain to resolve. `Compute`
        /// returns it unchanged.
        /// </summary>
        public CssClipPath? Computed;     // box / none / url are fully resolvable at parse time
    }
}
