/*
 * Tests SvgDocument parsing from strings and from encoded bytes, the diagnostics it keeps for
 * malformed, DOCTYPE and over-limit input, and rendering through ToDisplayList. Fills and
 * FirstPath walk a display list reader to pull out fill colours in order and the path resource
 * named by a command's PathRef index. Together they check colour syntaxes, style sheets, fill
 * rules, bounding-box clip paths, marker placement and opacity.
 */
using System.Text;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;

namespace JalleDor.Svg.Tests;

public class SvgTests
{
    private const string RedSquare = "<svg width=\"10\" height=\"10\"><rect width=\"10\" height=\"10\" fill=\"red\"/></svg>";

    /// <summary>The fill colours of the FillPath commands, in order.</summary>
    private static List<Color> Fills(DisplayList list)
    {
        // MoveNext steps over every op; only FillPath commands are read, so other commands are
        // skipped without decoding.
        var fills = new List<Color>();
        var r = list.GetReader();
        while (r.MoveNext())
            if (r.Op == DrawOp.FillPath) fills.Add(r.Read<FillPathCmd>().Paint.Color);
        return fills;
    }

    private static VectorPath FirstPath(DisplayList list, DrawOp op)
    {
        var r = list.GetReader();
        while (r.MoveNext())
        {
            if (r.Op != op) continue;
            // Both command types refer to their path by index into the list's Resources, so the
            // index is read from whichever command matches op.
            int index = op == DrawOp.ClipPath ? r.Read<ClipPathCmd>().PathRef : r.Read<FillPathCmd>().PathRef;
            return (VectorPath)list.Resources[index];
        }
        // Reached only when the list holds no command of the requested op.
        throw new InvalidOperationException($"No {op} command.");
    }

    [Fact]
    public void RedSquareParsesAndRendersOneRedFill()
    {
        var doc = SvgDocument.Parse(RedSquare);
        Assert.Equal(new Size(10, 10), doc.IntrinsicSize);
        Assert.Empty(doc.Diagnostics);
        // The named colour red must resolve to 255,0,0, with no diagnostics and exactly one fill.
        Assert.Equal(new[] { Color.FromRgb(255, 0, 0) }, Fills(doc.ToDisplayList()));
    }

    [Fact]
    public void ParseReadsViewBoxSizeAndCurrentColor()
    {
        // The input is UTF-16 bytes with their byte-order mark, so the parser must pick the
        // encoding from the preamble rather than assume UTF-8.
        var doc = SvgDocument.Parse(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(
            "<?xml version=\"1.0\"?><svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 20 10\" width=\"40\">" +
            "<circle cx=\"5\" cy=\"5\" r=\"5\" fill=\"currentColor\"/></svg>")).ToArray());
        // Only width 40 is given; height follows the viewBox aspect of 20:10, giving 40 by 20.
        Assert.Equal(new Size(40, 20), doc.IntrinsicSize);
        Assert.True(doc.HasViewBox);
        Assert.Equal(new Rect(0, 0, 20, 10), doc.ViewBox);
        Assert.True(doc.UsesCurrentColor);
        var blue = Color.FromRgb(0, 0, 255);
        // currentColor is not fixed at parse time; it is taken from the render options, here blue.
        Assert.Equal(new[] { blue }, Fills(doc.ToDisplayList(new SvgRenderOptions { CurrentColor = blue })));
    }

    [Fact]
    public void MalformedXmlGivesADiagnosticAndKeepsWhatParsed()
    {
        var doc = SvgDocument.Parse("<svg width=\"10\" height=\"10\"><g><rect width=\"10\" height=\"10\" fill=\"red\"></svg>");
        Assert.Contains(doc.Diagnostics, d => d.Code == SvgDiagnosticCode.InvalidValue && d.Line == 1);
        Assert.Single(Fills(doc.ToDisplayList()));
    }

    [Fact]
    public void DoctypeEntitiesAreNeverExpanded()
    {
        // The entity declared in the internal DOCTYPE subset is not expanded: the DOCTYPE is
        // ignored with a diagnostic, so &big; is reported as undefined.
        var doc = SvgDocument.Parse("<!DOCTYPE svg [<!ENTITY big \"x\">]><svg width=\"4\" height=\"4\"><title>&big;&amp;</title></svg>");
        Assert.Contains(doc.Diagnostics, d => d.Code == SvgDiagnosticCode.DoctypeIgnored);
        Assert.Contains(doc.Diagnostics, d => d.Code == SvgDiagnosticCode.UndefinedEntity);
    }

    [Fact]
    public void ElementLimitDropsTheRestWithADiagnostic()
    {
        // With MaxElements 2 the svg root and the first rect fill the limit, so the second rect is
        // dropped and only one fill is drawn.
        var doc = SvgDocument.Parse(
            "<svg width=\"10\" height=\"10\"><rect width=\"1\" height=\"1\"/><rect width=\"2\" height=\"2\"/></svg>",
            new SvgParseOptions { MaxElements = 2 });
        Assert.Contains(doc.Diagnostics, d => d.Code == SvgDiagnosticCode.LimitExceeded);
        Assert.Single(Fills(doc.ToDisplayList()));
    }

    [Fact]
    public void NonSvgRootFailsTryParse()
    {
        // A root other than svg makes TryParse return false with a null document and an error; a
        // document holding only whitespace and a comment fails too.
        Assert.False(SvgDocument.TryParse("<html/>", out var doc, out var error));
        Assert.Null(doc);
        Assert.NotNull(error);
        Assert.False(SvgDocument.TryParse("  <!-- nothing -->  ", out _, out _));
    }

    /// <summary>
    /// Every syntax names the same pure green, so each must render exactly 0,255,0; hsl(120deg,
    /// 100%, 50%) and the eight-digit hex with full alpha included.
    /// </summary>
    [Theory]
    [InlineData("#0f0")]
    [InlineData("#00ff00ff")]
    [InlineData("lime")]
    [InlineData("rgb(0, 255, 0)")]
    [InlineData("rgb(0% 100% 0% / 1)")]
    [InlineData("hsl(120deg, 100%, 50%)")]
    public void ColorSyntaxesParse(string color)
    {
        var doc = SvgDocument.Parse($"<svg width=\"10\" height=\"10\"><rect width=\"10\" height=\"10\" fill=\"{color}\"/></svg>");
        Assert.Equal(new[] { Color.FromRgb(0, 255, 0) }, Fills(doc.ToDisplayList()));
    }

    [Fact]
    public void CdataStyleSheetAndFillRuleApply()
    {
        // The CDATA content is read as a style sheet, and the path selector gives the unstyled
        // path both its blue fill and its even-odd fill rule.
        var doc = SvgDocument.Parse("<svg width=\"10\" height=\"10\"><style><![CDATA[ path { fill: #0000ff; fill-rule: evenodd } ]]></style>" +
            "<path d=\"M0 0H10V10H0Z\"/></svg>");
        var list = doc.ToDisplayList();
        Assert.Equal(new[] { Color.FromRgb(0, 0, 255) }, Fills(list));
        Assert.Equal(FillRule.EvenOdd, FirstPath(list, DrawOp.FillPath).FillRule);
    }

    [Fact]
    public void BoundingBoxClipPathIsMappedOntoTheShape()
    {
        // In objectBoundingBox units the clip rect 0.5 by 1 maps onto the shape box (4,4,10,10): x
        // 4, y 4, width 0.5*10=5, height 1*10=10.
        var doc = SvgDocument.Parse("<svg width=\"20\" height=\"20\"><clipPath id=\"c\" clipPathUnits=\"objectBoundingBox\">" +
            "<rect width=\"0.5\" height=\"1\"/></clipPath><rect x=\"4\" y=\"4\" width=\"10\" height=\"10\" clip-path=\"url(#c)\"/></svg>");
        Assert.Equal(new Rect(4, 4, 5, 10), FirstPath(doc.ToDisplayList(), DrawOp.ClipPath).Bounds);
    }

    [Fact]
    public void MarkerWithCenteredViewBoxSitsOnTheVertex()
    {
        // markerWidth 2 over a viewBox width 2 gives scale 1, and the viewBox is centred on the
        // origin, so the marker's origin lands on the start vertex (10,10).
        var doc = SvgDocument.Parse("<svg width=\"20\" height=\"20\"><marker id=\"m\" markerUnits=\"userSpaceOnUse\" " +
            "markerWidth=\"2\" markerHeight=\"2\" viewBox=\"-1 -1 2 2\"><rect x=\"-1\" y=\"-1\" width=\"2\" height=\"2\" fill=\"blue\"/></marker>" +
            "<path d=\"M10 10H15\" stroke=\"red\" marker-start=\"url(#m)\"/></svg>");
        var r = doc.ToDisplayList().GetReader();
        // Skips ahead to the first Transform command, which is expected to be the marker's
        // placement.
        while (r.MoveNext() && r.Op != DrawOp.Transform) { }
        var m = r.Read<TransformCmd>().Matrix;
        Assert.Equal((10f, 10f), (m.M31, m.M32));
    }

    [Fact]
    public void TranslucentShapeWithMarkersIsFadedOnlyOnce()
    {
        // The first fill must still be opaque red, so the 0.5 opacity is not multiplied into the
        // shape's paint as well as being applied to the whole group.
        var doc = SvgDocument.Parse("<svg width=\"20\" height=\"20\"><marker id=\"m\" markerUnits=\"userSpaceOnUse\">" +
            "<rect width=\"1\" height=\"1\" fill=\"blue\"/></marker>" +
            "<path d=\"M0 0H10V10Z\" fill=\"red\" opacity=\"0.5\" marker-start=\"url(#m)\"/></svg>");
        Assert.Equal(Color.FromRgb(255, 0, 0), Fills(doc.ToDisplayList())[0]);
    }
}
