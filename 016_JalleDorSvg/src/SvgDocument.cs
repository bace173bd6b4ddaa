/*
 * Turns SVG text or encoded bytes into a drawable image and draws it. Parsing decodes bytes
 * through XmlEncoding, reads the markup with XmlLiteParser and shapes it with SvgTreeBuilder. It
 * then takes the root viewBox, preserveAspectRatio, width and height to fix the intrinsic size and
 * view box, and builds a render tree with SvgRenderBuilder. The later stages share one
 * DiagnosticBag, which the document keeps as an array. Drawing maps the view box onto a
 * destination and replays the tree inside a saved state or an opacity layer.
 */
using JalleDor.Graphics;
using JalleDor.Svg.Model;
using JalleDor.Svg.Rendering;
using JalleDor.Svg.Values;
using JalleDor.Svg.Xml;

namespace JalleDor.Svg;
 
/// <summary>Graphics-toolkit-neutral representation of an SVG image.</summary>
public sealed class SvgDocument
{
    /// <summary>
    /// Null when the intrinsic size came out empty; Draw then draws nothing and IsEmpty reports
    /// true.
    /// </summary>
    private readonly RenderNode? _root;

    private SvgDocument(Size intrinsicSize, Rect viewBox, bool hasViewBox,
        SvgPreserveAspectRatio aspect, RenderNode? root, SvgDiagnostic[] diagnostics)
    {
        IntrinsicSize = intrinsicSize;
        ViewBox = viewBox;
        HasViewBox = hasViewBox;
        PreserveAspectRatio = aspect;
        _root = root;
        Diagnostics = diagnostics;
        UsesCurrentColor = root?.DependsOnCurrentColor ?? false;
    }

    /// <summary>Intrinsic (CSS px) size; the root <c>width</c>/<c>height</c> (viewBox-derived when absent).</summary>
    public Size IntrinsicSize { get; }

    /// <summary>Root <c>viewBox</c>; the intrinsic size in CSS px when absent.</summary>
    public Rect ViewBox { get; }

    public bool HasViewBox { get; }

    /// <summary>Default <c>preserveAspectRatio</c> declared on the root element.</summary>
    public SvgPreserveAspectRatio PreserveAspectRatio { get; }

    /// <summary>Diagnostics collected during parsing; parsing does not fail on malformed content.</summary>
    public IReadOnlyList<SvgDiagnostic> Diagnostics { get; }

    /// <summary>True if the image references <c>currentColor</c> anywhere.</summary>
    public bool UsesCurrentColor { get; }

    public bool IsEmpty => _root == null;

    /// <summary>Parses an SVG document; malformed content is reported via diagnostics, not exceptions.</summary>
    /// <exception cref="SvgParseException">The input exceeds <see cref="SvgParseOptions.MaxInputLength"/>.</exception>
    public static SvgDocument Parse(string text, SvgParseOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        options ??= SvgParseOptions.Default;
        // The limit is compared with the char count here and with the byte count in the byte
        // overload, so one setting bounds both units.
        if (text.Length > options.MaxInputLength)
        {
            throw new SvgParseException($"The input is longer than {options.MaxInputLength} characters.", 0, 0);
        }
        return ParseCore(text, options);
    }

    /// <summary>Parses encoded SVG data; malformed content is reported via diagnostics.</summary>
    /// <exception cref="SvgParseException">The input exceeds <see cref="SvgParseOptions.MaxInputLength"/>.</exception>
    public static SvgDocument Parse(ReadOnlySpan<byte> data, SvgParseOptions? options = null)
    {
        options ??= SvgParseOptions.Default;
        if (data.Length > options.MaxInputLength)
        {
            throw new SvgParseException($"The input is longer than {options.MaxInputLength} bytes.", 0, 0);
        }
        return ParseCore(XmlEncoding.Decode(data), options);
    }

    /// <summary>Parses an SVG document without throwing.</summary>
    public static bool TryParse(string text, out SvgDocument? document, out SvgParseException? error,
        SvgParseOptions? options = null)
    {
        // Only SvgParseException is caught, which covers the length limit and a document without a
        // root element; a null text still throws ArgumentNullException.
        try
        {
            document = Parse(text, options);
            error = null;
            return true;
        }
        catch (SvgParseException e)
        {
            document = null;
            error = e;
            return false;
        }
    }

    private static SvgDocument ParseCore(string text, SvgParseOptions options)
    {
        var locator = new SourceLocator(text);
        var diag = new DiagnosticBag(locator, options.MaxDiagnostics);
        // The tree builder and, later, the render builder get the same bag and locator, so every
        // diagnostic shares one limit and lands in one array.
        var root = SvgTreeBuilder.Build(XmlLiteParser.Parse(text, options, diag, locator), options,
            diag, locator, out var idMap, out _);

        // A syntactically malformed root `viewBox` is ignored (not intrinsic-size participating).
        Rect? rootViewBox = null;
        var vb = root.Attr("viewBox");
        if (vb != null)
        {
            // A viewBox that parses but comes back flagged as deferred is treated like a malformed
            // one: it is reported and kept out of the intrinsic size.
            if (SvgRenderBuilder.TryParseViewBox(vb, out var rect, out var deferred) && !deferred)
            {
                rootViewBox = rect;
            }
            else
            {
                diag.Add(SvgDiagnosticCode.InvalidValue, "Invalid root viewBox was ignored.", root.Offset);
            }
        }
        var rootAspect = SvgPreserveAspectRatio.Default;
        var par = root.Attr("preserveAspectRatio");
        if (par != null && !SvgRenderBuilder.TryParseAspect(par, out rootAspect))
        {
            diag.Add(SvgDiagnosticCode.InvalidValue, "Invalid root preserveAspectRatio was ignored.", root.Offset);
            // TryParseAspect may have written to rootAspect before failing, so the default is put
            // back.
            rootAspect = SvgPreserveAspectRatio.Default;
        }

        // Intrinsic size: explicit width/height, then the viewBox aspect ratio, then 300×150.
        float? widthPx = AbsoluteLength(root.Attr("width"));
        float? heightPx = AbsoluteLength(root.Attr("height"));
        Size intrinsic;
        // Two explicit lengths win outright. With only width 200 and a viewBox of 0 0 100 50, the
        // height follows the view box ratio: 200 × 50 / 100 = 100.
        if (widthPx is { } w && heightPx is { } h)
        {
            intrinsic = new Size(w, h);
        }
        else if (widthPx is { } ww && rootViewBox is { } vb1)
        {
            intrinsic = new Size(ww, ww * vb1.Height / vb1.Width);
        }
        else if (heightPx is { } hh && rootViewBox is { } vb2)
        {
            intrinsic = new Size(hh * vb2.Width / vb2.Height, hh);
        }
        else
        {
            // With no usable pairing, the view box size is used. Without a view box, any single
            // given length keeps its value and the missing one falls back, so width 400 alone
            // gives 400×150.
            intrinsic = rootViewBox is { } vb3 ? vb3.Size : new Size(widthPx ?? 300f, heightPx ?? 150f);
        }
        // If a view box dimension is zero, the ratios above become infinite or NaN. The negated
        // comparison also catches NaN, and any such or negative dimension becomes 0.
        if (!float.IsFinite(intrinsic.Width) || !(intrinsic.Width >= 0f)) intrinsic = new Size(0f, intrinsic.Height);
        if (!float.IsFinite(intrinsic.Height) || !(intrinsic.Height >= 0f)) intrinsic = new Size(intrinsic.Width, 0f);

        // Without a valid root viewBox, the view box is the intrinsic size placed at the origin,
        // so content units map one to one at the intrinsic size.
        var viewBox = rootViewBox ?? new Rect(0f, 0f, intrinsic.Width, intrinsic.Height);
        var builder = new SvgRenderBuilder(idMap, options, diag, viewBox.Size);
        var rootNode = intrinsic.IsEmpty ? null : builder.BuildRoot(root);

        return new SvgDocument(intrinsic, viewBox, rootViewBox != null, rootAspect, rootNode, diag.ToArray());
    }

    private static float? AbsoluteLength(string? text)
    {
        // Percentages and negative values are rejected because they cannot fix an absolute size;
        // what remains is resolved with a default context.
        if (text == null || !SvgLength.TryParse(text, out var l) || l.IsPercent || l.Value < 0f) return null;
        return l.Resolve(default, LengthAxis.Other, 16f);
    }

    /// <summary>Renders the document into <paramref name="destination"/>.</summary>
    public void Draw(DrawingContext context, Rect destination, SvgRenderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        options ??= SvgRenderOptions.Default;
        if (_root == null || destination.IsEmpty || !destination.IsFinite) return;
        float opacity = options.Opacity;
        // The negated comparison stops on NaN opacity as well as on zero or below.
        if (!(opacity > 0f)) return;

        var aspect = options.PreserveAspectRatio ?? PreserveAspectRatio;
        var transform = aspect.GetTransform(ViewBox, destination);

        bool group = opacity < 1f;
        // Partial opacity composites the whole image through one layer created with the
        // destination rectangle, while full opacity only saves state. Either way, the matching pop
        // or restore below undoes the clip and the transform.
        if (group) context.PushLayer(new LayerOptions(opacity, BlendMode.Normal, destination));
        else context.Save();

        // The clip is set before the transform, so it stays in destination coordinates.
        if (options.ClipToViewport) context.ClipRect(destination);

        context.Transform(transform);
        _root.Emit(context, options.CurrentColor, options.TextRenderer);

        if (group) context.PopLayer();
        else context.Restore();
    }

    /// <summary>Records rendering into a display list bounded by <paramref name="destination"/>.</summary>
    public DisplayList ToDisplayList(Rect destination, SvgRenderOptions? options = null)
    {
        using var dc = new DrawingContext(256);
        Draw(dc, destination, options);
        return dc.Finish();
    }

    /// <summary>Records rendering into a display list using <see cref="IntrinsicSize"/>.</summary>
    public DisplayList ToDisplayList(SvgRenderOptions? options = null) =>
        ToDisplayList(new Rect(0f, 0f, IntrinsicSize.Width, IntrinsicSize.Height), options);
}
