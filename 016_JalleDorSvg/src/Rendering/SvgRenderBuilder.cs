using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

using JalleDor.Graphics;
using JalleDor.Svg.Model;
using JalleDor.Svg.Values;
using JalleDor.Svg.Xml;

namespace JalleDor.Svg.Rendering;

/// <summary>
/// Builds a frozen <see cref="RenderNode"/> tree from a validated SVG
/// model: resolves cascade and inheritance, instantiates <c>use</c>
/// references and viewports, walks text spans, and converts geometry to
/// device-independent paths with every limit enforced.
/// </summary>
internal sealed class SvgRenderBuilder
{
    private readonly Dictionary<string, SvgNode> _ids;
    private readonly SvgParseOptions _options;
    private readonly DiagnosticBag _diag;
    private readonly int _maxDepth;
    private readonly Size _rootViewport;
    /// <summary>
    /// Once exhausted the budget sits at -1 and is never refilled, so every later shape that needs
    /// segments is dropped.
    /// </summary>
    private int _segmentBudget;
    /// <summary>
    /// Never refilled. Elements that render nothing are charged too, so a long run of them still
    /// reaches the limit and stops the walk.
    /// </summary>
    private int _nodeBudget;
    /// <summary>
    /// Counts only nodes entered through Enter. The root built by BuildRoot is not counted.
    /// </summary>
    private int _depth;
    private int _useDepth;
    /// <summary>
    /// Size that percentage lengths resolve against. Nested viewports and markers swap it, and
    /// finally blocks restore it.
    /// </summary>
    private Size _viewport;
    private readonly HashSet<SvgNode> _activeUses = new();
    private readonly HashSet<SvgNode> _activeMarkers = new();
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays None outside a marker instance, so context-fill and context-stroke paint nothing
    /// there.
    /// </summary>
    private SvgPaint _contextFill = SvgPaint.None;
    private SvgPaint _contextStroke = SvgPaint.None;
    /// <summary>
    /// One pool shared by curve flattening, clip conversion and gradient stop work. Spending on one
    /// leaves less for the others.
    /// </summary>
    private long _flattenBudget;
    private readonly double _refScale;
    /// <summary>
    /// Keyed by node. An entry is overwritten when the viewport or font size differs, so instances
    /// that alternate between two viewports rebuild every time.
    /// </summary>
    private readonly Dictionary<SvgNode, GeometryEntry> _geometry = new();
    private readonly Dictionary<SvgNode, ComputedStyle> _originalStyles = new();
    private readonly Dictionary<SvgNode, StopInfo[]> _stopCache = new();
    private readonly Dictionary<SvgNode, ClipTemplate> _clipCache = new();

    /// <summary>
    /// Geometry and bounds are measured as if the larger side of the root
    /// viewport were rendered at <see cref="ReferencePixels"/> pixels, so
    /// range checks and flattening budgets do not depend on the coordinate
    /// units a document uses.
    /// </summary>
    internal const double ReferencePixels = 2048;

    /// <summary>
    /// Largest reference-pixel coordinate allowed. Shapes and clips
    /// reaching beyond this are not rendered.
    /// </summary>
    private const double MaxReferenceExtent = 1e9;

    /// <summary>Stops beyond this count are ignored.</summary>
    private const int MaxStops = 256;

    /// <summary>Flattening-budget units charged per gradient stop.</summary>
    private const int GradientStopWork = 8;

    private const float DegToRad = MathF.PI / 180f;
    /// <summary>
    /// Maps the current element's user space to the root. Only budgets and range checks read it;
    /// node transforms are stored on the nodes themselves.
    /// </summary>
    private Matrix3x2 _ctm = Matrix3x2.Identity;
    private long _imagePixels;
    private bool _imageBudgetExhausted;
    /// <summary>
    /// Failed loads are cached as null, so a broken image is attempted once per element, not once
    /// per instance.
    /// </summary>
    private readonly Dictionary<SvgNode, Graphics.Bitmap?> _images = new();

    public SvgRenderBuilder(Dictionary<string, SvgNode> ids, SvgParseOptions options,
        DiagnosticBag diag, Size rootViewport)
    {
        _ids = ids;
        _options = options;
        _diag = diag;
        _maxDepth = options.EffectiveMaxDepth;
        // Negative option values become a zero budget, which rejects all content of that kind.
        _segmentBudget = Math.Max(0, options.MaxPathSegments);
        _nodeBudget = Math.Max(0, options.MaxRenderNodes);
        _rootViewport = rootViewport;
        _viewport = rootViewport;
        _flattenBudget = Math.Max(0, options.MaxFlattenedPoints);
        // Example: a 512×256 root viewport gives extent 512 and a scale of 2048 / 512 = 4. A zero,
        // negative, NaN or infinite extent falls back to scale 1.
        double extent = Math.Max(rootViewport.Width, rootViewport.Height);
        _refScale = extent > 0 && !double.IsInfinity(extent) ? ReferencePixels / extent : 1;
    }

    /// <summary>
    /// Parses <c>transform</c>. An invalid list is reported and skipped;
    /// the element still renders with the identity matrix.
    /// </summary>
    private bool TryElementTransform(SvgNode n, out Matrix3x2 m)
    {
        m = Matrix3x2.Identity;
        string? t = n.Attr("transform");
        if (t is null)
        {
            return true;
        }
        // An unparsable list returns true with the identity, so the element still renders. Only a
        // parsed singular matrix below returns false.
        if (!SvgTransform.TryParse(t, out m))
        {
            Report(SvgDiagnosticCode.InvalidValue,
                $"Invalid transform '{Truncate(t)}' was ignored.", n);
            m = Matrix3x2.Identity;
            return true;
        }
        // A non-invertible transform renders nothing.
        return m.GetDeterminant() != 0;
    }

    private Matrix3x2 PushTransform(in Matrix3x2 local)
    {
        Matrix3x2 old = _ctm;
        // System.Numerics multiplies row vectors, so local is applied first and the parent's CTM
        // after it.
        _ctm = local * _ctm;
        return old;
    }

    public RenderNode? BuildRoot(SvgNode root)
    {
        // The root is not charged to the node budget or the depth.
        ComputedStyle style = ComputedStyle.Compute(
            ComputedStyle.Initial, root, _viewport, _diag);
        if (style.DisplayNone || style.Opacity <= 0)
        {
            return null;
        }
        if (!TryElementTransform(root, out var transform))
        {
            return null;
        }
        var old = PushTransform(transform);
        RenderGroup? content;
        try
        {
            content = BuildChildren(root, style);
        }
        finally
        {
            _ctm = old;
        }
        // The root group gets the same transform, opacity and clip handling as any other element.
        return content is not null ? ApplyCommon(root, style, content, transform) : null;
    }

    /// <summary>
    /// Builds one node; returns <c>null</c> when it renders nothing or
    /// cannot be instantiated. Every structural limit is enforced here so
    /// deep or wide trees are truncated instead of overflowing the stack
    /// or growing without bound.
    /// </summary>
    private RenderNode? BuildNode(SvgNode n, ComputedStyle parent)
    {
        switch (n.Kind)
        {
            case SvgElementKind.Unknown:
                // Non-rendering kinds charge one node without Enter. The budget check happens in
                // the caller before the next sibling.
                _nodeBudget--;
                ReportOnce(SvgDiagnosticCode.UnsupportedElement,
                    "Unknown element <" + n.Name + "> was ignored.", n);
                return null;
            case SvgElementKind.Defs:
            case SvgElementKind.Symbol:
            case SvgElementKind.Style:
            case SvgElementKind.Descriptive:
            case SvgElementKind.LinearGradient:
            case SvgElementKind.RadialGradient:
            case SvgElementKind.Stop:
            case SvgElementKind.ClipPath:
            case SvgElementKind.Marker:
            case SvgElementKind.TSpan:
                _nodeBudget--;
                return null;
            case SvgElementKind.Text when _options.TextRenderer is null:
                _nodeBudget--;
                ReportOnce(SvgDiagnosticCode.UnsupportedElement,
                    "<text> is not supported without SvgParseOptions.TextRenderer and was ignored.", n);
                return null;
            case SvgElementKind.Unsupported:
                _nodeBudget--;
                ReportOnce(SvgDiagnosticCode.UnsupportedElement,
                    "<" + n.Name + "> is not supported and was ignored.", n);
                return null;
        }
        // Enter has to succeed before the try. The finally below undoes the depth increment that
        // only a successful Enter makes.
        if (!Enter(n))
        {
            return null;
        }
        try
        {
            ComputedStyle style = ComputedStyle.Compute(parent, n, _viewport, _diag);
            if (style.DisplayNone || style.Opacity <= 0)
            {
                return null;
            }
            if (!TryElementTransform(n, out var localTransform))
            {
                return null;
            }
            var old = PushTransform(localTransform);
            RenderNode? result;
            try
            {
                // Symbol never reaches this switch, because it returned null above. Referenced
                // symbols are built through BuildReferencedViewport.
                result = n.Kind switch
                {
                    SvgElementKind.G => BuildChildren(n, style),
                    SvgElementKind.A => BuildChildren(n, style),
                    SvgElementKind.Switch => BuildSwitch(n, style),
                    SvgElementKind.Svg => BuildViewport(n, style, null, null),
                    SvgElementKind.Use => BuildUse(n, style),
                    SvgElementKind.Image => BuildImage(n, style),
                    SvgElementKind.Text => BuildText(n, style),
                    _ => BuildShape(n, style),
                };
            }
            finally
            {
                _ctm = old;
            }
            // ApplyCommon runs after _ctm is restored, so it pushes the local transform again
            // itself when it builds a clip.
            return result is null ? null : ApplyCommon(n, style, result, localTransform);
        }
        finally
        {
            _depth--;
        }
    }

    /// <summary>Charges one render node and checks the nesting depth.</summary>
    private bool Enter(SvgNode n)
    {
        // Depth is checked before the node budget. Each limit reports only once per document.
        if (_depth >= _maxDepth)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Render tree nesting exceeds the depth limit; deeper content was dropped.", n);
            return false;
        }
        if (_nodeBudget <= 0)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Render node limit exceeded; remaining content was dropped.", n);
            return false;
        }
        _nodeBudget--;
        _depth++;
        return true;
    }

    /// <summary>
    /// True when another element may be instantiated. Callers use this to
    /// stop iterating a child list for good once the budget is spent.
    /// </summary>
    private bool HasNodeBudget(SvgNode n)
    {
        // Only checks the budget. The charge itself happens in BuildNode or Enter.
        if (_nodeBudget > 0)
        {
            return true;
        }
        ReportOnce(SvgDiagnosticCode.LimitExceeded,
            "Render node limit exceeded; remaining content was dropped.", n);
        return false;
    }

    private RenderGroup? BuildChildren(SvgNode n, ComputedStyle style)
    {
        List<RenderNode>? list = null;
        foreach (SvgNode child in n.Children)
        {
            if (!HasNodeBudget(child))
            {
                // The budget never grows again, so no later sibling could render either.
                break;
            }
            RenderNode? rc = BuildNode(child, style);
            if (rc is not null)
            {
                (list ??= new()).Add(rc);
            }
        }
        // Null when no child rendered, so empty groups are never emitted.
        return list is not null ? MakeGroup(list.ToArray()) : null;
    }

    /// <summary>
    /// <c>switch</c> renders its first child that is renderable and has
    /// no <c>requiredExtensions</c>. The host supports no extensions, so
    /// any listed extension rejects the child.
    /// </summary>
    private RenderNode? BuildSwitch(SvgNode n, ComputedStyle style)
    {
        foreach (SvgNode child in n.Children)
        {
            if (!HasNodeBudget(child))
            {
                break;
            }
            string? ext = child.Attr("requiredExtensions");
            switch (child.Kind)
            {
                case SvgElementKind.Style:
                case SvgElementKind.Descriptive:
                    // Document-head metadata is never rendered and
                    // cannot satisfy the selection.
                    _nodeBudget--;
                    continue;
                default:
                    // A whitespace-only requiredExtensions counts as absent.
                    if (ext is not null && ext.Trim().Length > 0)
                    {
                        // No extensions are supported by the host.
                        _nodeBudget--;
                        continue;
                    }
                    break;
            }
            // The first child not skipped decides the result. Later children are not tried even
            // when this one renders nothing.
            RenderNode? rendered = BuildNode(child, style);
            // The chosen child is wrapped so that the switch's own transform, opacity and clip sit
            // on a container separate from the child's node.
            return rendered is null ? null : MakeGroup(new RenderNode[] { rendered });
        }
        return null;
    }

    /// <summary>
    /// Builds an <c>svg</c> or <c>symbol</c> viewport. For <c>svg</c> the
    /// x/y/width/height attributes are used; for <c>use</c> instances the
    /// explicit reference width/height apply.
    /// </summary>
    private RenderNode? BuildViewport(SvgNode n, ComputedStyle style, float? width, float? height)
    {
        bool symbol = n.Kind == SvgElementKind.Symbol;
        // A symbol ignores x/y; only an svg viewport is offset by them.
        float x = symbol ? 0 : Length(n, "x", LengthAxis.X, 0, style);
        float y = symbol ? 0 : Length(n, "y", LengthAxis.Y, 0, style);
        // With no width or an invalid one, the percent default gives 100% of the current viewport.
        float w = width ?? Length(n, "width", LengthAxis.X, -1, style, 100);
        float h = height ?? Length(n, "height", LengthAxis.Y, -1, style, 100);
        // The negated comparisons also reject NaN sizes.
        if (!(w > 0) || !(h > 0))
        {
            return null;
        }
        Rect? viewBox = null;
        string? vb = n.Attr("viewBox");
        if (vb is not null)
        {
            if (!TryParseViewBox(vb, out var parsed, out bool disable))
            {
                Report(SvgDiagnosticCode.InvalidValue,
                    $"Invalid viewBox '{Truncate(vb)}' was ignored.", n);
            }
            else if (disable)
            {
                // Zero-width or zero-height viewBox disables rendering
                // of this element.
                return null;
            }
            else
            {
                viewBox = parsed;
            }
        }
        SvgPreserveAspectRatio aspect = ParseAspect(n.Attr("preserveAspectRatio"), n);
        var viewport = new Rect(x, y, w, h);
        // With a viewBox the aspect transform maps it onto the viewport rectangle. Without one,
        // children are only offset by x/y.
        Matrix3x2 align = viewBox is { } vr
            ? aspect.GetTransform(vr, viewport)
            : Matrix3x2.CreateTranslation(x, y);
        // A singular or non-finite mapping drops the viewport and all its content.
        if (align.GetDeterminant() == 0 || !SvgTransform.IsFinite(in align))
        {
            return null;
        }
        Size savedViewport = _viewport;
        var old = PushTransform(align);
        // Children resolve percentages against the viewBox size when one is present, otherwise
        // against the viewport's width and height.
        _viewport = viewBox is { } vk ? vk.Size : new Size(w, h);
        RenderGroup? content;
        try
        {
            content = BuildChildren(n, style);
        }
        finally
        {
            _viewport = savedViewport;
            _ctm = old;
        }
        if (content is null)
        {
            return null;
        }
        // The inner group carries the viewBox mapping. The outer group below carries the clip, so
        // the clip rectangle stays in viewport coordinates, before that mapping.
        content.Transform = align;
        Finish(content);
        var group = MakeGroup(new RenderNode[] { content });
        if (!style.OverflowVisible)
        {
            group.ClipRect = viewport;
        }
        return group;
    }

    /// <summary>
    /// Instantiates a <c>use</c> element by building its referenced
    /// subtree at the x/y offset; width/height apply to referenced
    /// <c>svg</c> and <c>symbol</c> viewports. Cycles and the nesting
    /// depth are bounded.
    /// </summary>
    private RenderNode? BuildUse(SvgNode n, ComputedStyle style)
    {
        string? href = n.Href;
        string? id = SvgRef.FragmentId(href);
        // Only a fragment reference into this document can be resolved.
        if (id is null || !_ids.TryGetValue(id, out SvgNode? target))
        {
            Report(SvgDiagnosticCode.MissingReference,
                $"<use> reference '{Truncate(href ?? "")}' was not found.", n);
            return null;
        }
        // _activeUses catches cycles through other use elements. The ancestor walk catches a use
        // inside its own target, even when no use is active yet.
        if (_activeUses.Contains(target) || IsSelfOrAncestor(target, n))
        {
            Report(SvgDiagnosticCode.CircularReference,
                $"<use> reference '#{Truncate(id)}' is circular and was ignored.", n);
            return null;
        }
        if (_useDepth >= _options.MaxUseDepth)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "<use> nesting exceeds the limit; deeper references were dropped.", n);
            return null;
        }
        // x/y/width/height resolve in the use's context, before its offset is pushed.
        float ux = Length(n, "x", LengthAxis.X, 0, style);
        float uy = Length(n, "y", LengthAxis.Y, 0, style);
        float? uw = OptionalLength(n, "width", LengthAxis.X, style);
        float? uh = OptionalLength(n, "height", LengthAxis.Y, style);

        // Added only after every early return, so the finally always pairs this Add with its
        // Remove.
        _activeUses.Add(target);
        _useDepth++;
        // The offset is pushed so budgets and range checks see it while the subtree is built. It
        // is stored on a node again below, because _ctm is not copied into nodes.
        var old = PushTransform(Matrix3x2.CreateTranslation(ux, uy));
        RenderNode? subtree;
        try
        {
            // BuildNode refuses symbols, so referenced svg and symbol elements take the viewport
            // path, which also accepts the use's width and height. Other targets ignore uw and uh.
            subtree = target.Kind is SvgElementKind.Svg or SvgElementKind.Symbol
                ? BuildReferencedViewport(target, style, width: uw, height: uh)
                : BuildNode(target, style);
        }
        finally
        {
            _ctm = old;
            _useDepth--;
            _activeUses.Remove(target);
        }
        if (subtree is null)
        {
            return null;
        }
        // No extra group is created for a zero offset.
        if (ux != 0 || uy != 0)
        {
            RenderGroup offset = MakeGroup(new RenderNode[] { subtree });
            offset.Transform = Matrix3x2.CreateTranslation(ux, uy);
            Finish(offset);
            subtree = offset;
        }
        // The extra group keeps the use's own transform, opacity and clip, applied by ApplyCommon,
        // apart from whatever the referenced node already carries.
        return MakeGroup(new RenderNode[] { subtree });
    }

    private static bool IsSelfOrAncestor(SvgNode target, SvgNode use)
    {
        for (SvgNode? a = use; a is not null; a = a.Parent)
        {
            if (ReferenceEquals(a, target))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a referenced <c>svg</c> or <c>symbol</c> through the shared
    /// viewport pipeline, applying its own style and transform.
    /// </summary>
    private RenderNode? BuildReferencedViewport(SvgNode target, ComputedStyle useStyle,
        float? width, float? height)
    {
        // Same pairing as BuildNode: the finally below undoes only a successful Enter.
        if (!Enter(target))
        {
            return null;
        }
        try
        {
            // The referenced element inherits from the use element, not from its own document
            // parent.
            ComputedStyle style = ComputedStyle.Compute(useStyle, target, _viewport, _diag);
            if (style.DisplayNone || style.Opacity <= 0)
            {
                return null;
            }
            if (target.Kind == SvgElementKind.Symbol)
            {
                // A symbol takes its own width/height, or 100% of the viewport, when the use gives
                // none. For an svg target, null lets BuildViewport read its own attributes.
                width ??= Length(target, "width", LengthAxis.X, -1, style, 100);
                height ??= Length(target, "height", LengthAxis.Y, -1, style, 100);
            }
            if (!TryElementTransform(target, out var localTransform))
            {
                return null;
            }
            var old = PushTransform(localTransform);
            RenderNode? result;
            try
            {
                result = BuildViewport(target, style, width, height);
            }
            finally
            {
                _ctm = old;
            }
            return result is null ? null : ApplyCommon(target, style, result, localTransform);
        }
        finally
        {
            _depth--;
        }
    }

    /// <summary>
    /// Applies transform, opacity and clip-path to a finished node and
    /// derives its bounds. Group opacity is set on container nodes; shapes,
    /// images and text carry it themselves.
    /// </summary>
    private RenderNode? ApplyCommon(SvgNode n, ComputedStyle style, RenderNode r, in Matrix3x2 transform)
    {
        // The element's transform is composed after any transform the node already carries, such
        // as a viewport's alignment.
        if (!transform.IsIdentity)
        {
            r.Transform *= transform;
        }
        // Shapes, images and text have already folded the opacity into their paint or their own
        // Opacity, so setting it again here would apply it twice.
        if (r is not (RenderShape or RenderImage or RenderText) && style.Opacity < 1f)
        {
            r.Opacity = style.Opacity;
        }
        // Masks and filters are reported and the element renders without them.
        if (style.Mask is not null)
        {
            ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                $"Masks are not supported; the mask was ignored.", n);
        }
        if (style.Filter is not null)
        {
            ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                $"Filters are not supported; the filter was ignored.", n);
        }
        if (style.ClipPath is not null)
        {
            if (SvgRef.TryParseUrl(style.ClipPath, out string? id, out _))
            {
                if (_ids.TryGetValue(id, out SvgNode? clip) && clip.Kind == SvgElementKind.ClipPath)
                {
                    // The clip shares the element's user space. Pushing the transform lets the
                    // flattening cost and range check see it.
                    var old = PushTransform(transform);
                    VectorPath? clipPath;
                    bool clipAll;
                    // The clip is sized against LocalBBox, which is in the element's local space
                    // before its transform. r.Clip is stored in that same space.
                    try { clipPath = BuildClip(clip, r.LocalBBox, out clipAll); }
                    finally { _ctm = old; }
                    // An element clipped away entirely is dropped.
                    if (clipAll)
                    {
                        return null;
                    }
                    r.Clip = clipPath;
                }
                else
                {
                    Report(SvgDiagnosticCode.MissingReference,
                        $"clip-path reference '#{Truncate(id)}' was not found.", n);
                }
            }
            else
            {
                ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                    $"Only url(#id) clip paths are supported; '{Truncate(style.ClipPath)}' was ignored.", n);
            }
        }
        Finish(r);
        return r;
    }

    /// <summary>
    /// Resolves <c>image/@href</c> through the host-supplied
    /// <see cref="SvgImageResolver"/> and builds the draw node. Bitmaps
    /// are decoded once per element and shared by every instance pass;
    /// the hosted drawing is never disposed here.
    /// </summary>
    private RenderNode? BuildImage(SvgNode n, ComputedStyle style)
    {
        Graphics.Bitmap? image = ResolveImage(n);
        // A disposed bitmap or one without pixels is skipped without a report.
        if (image is null || image.IsDisposed || image.Width <= 0 || image.Height <= 0)
        {
            return null;
        }
        // The intrinsic size is the bitmap's pixel size.
        float iw = image.Width;
        float ih = image.Height;
        float x = Length(n, "x", LengthAxis.X, 0, style);
        float y = Length(n, "y", LengthAxis.Y, 0, style);
        float? w = OptionalNonNegative(n, "width", LengthAxis.X, style);
        float? h = OptionalNonNegative(n, "height", LengthAxis.Y, style);
        // When one size is auto and the other specified, the auto
        // dimension uses the intrinsic aspect ratio; with neither
        // specified the intrinsic pixel size applies.
        float dw = w ?? (h is { } hh ? hh * iw / ih : iw);
        float dh = h ?? (w is { } ww ? ww * ih / iw : ih);
        if (!(dw > 0) || !(dh > 0)
            || !SvgNumber.IsFinite(dw) || !SvgNumber.IsFinite(dh)
            || !SvgNumber.IsFinite(x) || !SvgNumber.IsFinite(y))
        {
            return null;
        }
        SvgPreserveAspectRatio aspect = ParseAspect(n.Attr("preserveAspectRatio"), n);
        var placement = new Rect(x, y, dw, dh);
        var intrinsic = new Rect(0, 0, iw, ih);
        Matrix3x2 align = aspect.GetTransform(intrinsic, placement);
        // Only a mapping with positive scale is accepted. The slice inversion below divides by M11
        // and M22.
        if (!(align.M11 > 0) || !(align.M22 > 0) || !SvgTransform.IsFinite(in align))
        {
            return null;
        }
        var source = intrinsic;
        var destination = intrinsic.TransformBounds(ref align);
        // Example: a 100×50 bitmap sliced xMidYMid into 100×100 scales by 2 to 200×100 at offset
        // (−50, 0). show is (0,0)–(100,100), so the source becomes (25,0)–(75,50).
        if (aspect.Slice)
        {
            Rect show = destination.Intersect(placement);
            if (show.IsEmpty)
            {
                return null;
            }
            // Maps the visible rectangle back into bitmap pixels by inverting align's scale and
            // translation terms.
            source = Rect.FromLTRB(
                (show.Left - align.M31) / align.M11,
                (show.Top - align.M32) / align.M22,
                (show.Right - align.M31) / align.M11,
                (show.Bottom - align.M32) / align.M22).Intersect(intrinsic);
            destination = show;
            if (source.IsEmpty)
            {
                return null;
            }
        }
        ImageSampling sampling = style.PixelatedImages
            ? ImageSampling.NearestNeighbor : ImageSampling.Linear;
        // The opacity is clamped to [0, 1] before it reaches the node.
        float opacity = Math.Max(0, Math.Min(1, style.Opacity));
        return new RenderImage(image, source, destination, sampling, opacity)
        {
            LocalBBox = placement,
        };
    }

    /// <summary>
    /// Decoded image for an <c>image</c> element, cached (including
    /// failures) so every render instance reuses one decode.
    /// </summary>
    private Graphics.Bitmap? ResolveImage(SvgNode n)
    {
        if (_images.TryGetValue(n, out Graphics.Bitmap? cached))
        {
            return cached;
        }
        Graphics.Bitmap? bitmap = null;
        try
        {
            bitmap = LoadImage(n);
        }
        finally
        {
            // The result is stored in a finally, so even when LoadImage throws, null is recorded
            // and the element is not tried again.
            _images[n] = bitmap;
        }
        return bitmap;
    }

    /// <summary>
    /// Decodes a data URI in process or hands any other reference to the
    /// host resolver, charging the decoded pixels to the image budget.
    /// </summary>
    private Graphics.Bitmap? LoadImage(SvgNode n)
    {
        string? href = n.Href;
        if (href is null || href.Trim().Length == 0)
        {
            return null;
        }
        SvgImageResolver? resolver = _options.ImageResolver;
        if (resolver is null)
        {
            ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                "<image> requires SvgParseOptions.ImageResolver; the image was ignored.", n);
            return null;
        }
        // Checked before decoding so nothing more is decoded once the budget is used up. The real
        // pixel count is charged after decoding.
        if (_imageBudgetExhausted || _imagePixels >= _options.MaxImagePixels)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                ImageBudgetMessage, n);
            return null;
        }
        Graphics.Bitmap? bitmap;
        try
        {
            if (SvgDataUri.IsDataUri(href))
            {
                if (!SvgDataUri.TryDecode(href, out string? media, out byte[]? payload))
                {
                    Report(SvgDiagnosticCode.InvalidValue,
                        "Invalid data: URI in <image> was ignored.", n);
                    return null;
                }
                // An SVG payload is refused instead of being decoded as a bitmap. The comparison
                // is case-sensitive.
                if (media.StartsWith("image/svg", StringComparison.Ordinal))
                {
                    ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                        "SVG documents inside <image> are not supported and were ignored.", n);
                    return null;
                }
                bitmap = resolver.Decode(payload, media);
            }
            else
            {
                bitmap = resolver.ResolveExternal(href.Trim());
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Report(SvgDiagnosticCode.InvalidValue,
                $"<image> could not be decoded ({Truncate(ex.Message)}) and was ignored.", n);
            return null;
        }
        if (bitmap is null)
        {
            Report(SvgDiagnosticCode.InvalidValue,
                $"<image> '{Truncate(href)}' could not be loaded and was ignored.", n);
            return null;
        }
        // The product is computed in long: 65536 × 65536 overflows int.
        long pixels = (long)bitmap.Width * bitmap.Height;
        // One oversized image closes the budget for the rest of the document, even for smaller
        // images that would still fit.
        if (_imagePixels + pixels > _options.MaxImagePixels)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                ImageBudgetMessage, n);
            _imageBudgetExhausted = true;
            return null;
        }
        _imagePixels += pixels;
        return bitmap;
    }

    private const string ImageBudgetMessage =
        "Images exceed SvgParseOptions.MaxImagePixels; the rest were ignored.";

    private RenderNode? BuildShape(SvgNode n, ComputedStyle style)
    {
        if (!style.Visible)
        {
            return null;
        }
        GeometryEntry? geometry = Geometry(n, style);
        if (geometry?.Path is null || geometry.Path.IsEmpty)
        {
            return null;
        }
        VectorPath path = geometry.Path;
        Rect bbox = geometry.BBox;

        // A line never gets a fill.
        RenderPaint? fill = n.Kind == SvgElementKind.Line
            ? null : BuildPaint(style.Fill, style.FillOpacity, style, bbox, n);
        Stroke? stroke = MakeStroke(style, path, n);
        RenderPaint? strokePaint = stroke is not null
            ? BuildPaint(style.Stroke, style.StrokeOpacity, style, bbox, n) : null;
        if (fill is null && strokePaint is null)
        {
            return null;
        }

        // The paints before any opacity is folded in, used when markers share a group with the shape.
        RenderPaint? plainFill = fill, plainStroke = strokePaint;
        // alphaScale stays 1 unless both fill and stroke are painted.
        float alphaScale = 1;
        if (style.Opacity < 1)
        {
            // A single painted layer takes the opacity into its paint;
            // with both fill and stroke it is applied to the shape.
            if (strokePaint is null)
            {
                // Example: fill-opacity 0.5 with opacity 0.5 rebuilds the fill at 0.25 alpha. With
                // both layers, the shape's Opacity is used so the overlap of fill and stroke is
                // not blended twice.
                fill = BuildPaint(style.Fill, style.FillOpacity * style.Opacity, style, bbox, n);
            }
            else if (fill is null)
            {
                strokePaint = BuildPaint(style.Stroke, style.StrokeOpacity * style.Opacity, style, bbox, n);
            }
            else
            {
                alphaScale = style.Opacity;
            }
            // A rebuilt paint can come back null, leaving nothing to draw.
            if (fill is null && strokePaint is null)
            {
                return null;
            }
        }
        // Without a stroke paint the stroke is discarded, so its outset no longer widens the range
        // check or the bounds.
        if (strokePaint is null)
        {
            stroke = null;
        }
        // Reject geometry whose device footprint would force
        // unsatisfiable bitmap or flattening work even when the source
        // coordinates are small (hostile unit values, huge ctm scale).
        Rect coordinateRange = path.Bounds.Inflate(stroke?.Outset ?? 0);
        if (!InReferenceRange(coordinateRange))
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Shapes with coordinates or stroke widths far out of range were not rendered.", n);
            return null;
        }
        // Each painted layer flattens the path separately, so fill plus stroke charges the work
        // twice.
        path = SpendFlattening(path, (fill is not null ? 1 : 0) + (strokePaint is not null ? 1 : 0), n)!;
        if (path is null)
        {
            return null;
        }
        // The fill rule is applied per instance because the geometry cache is keyed only by
        // viewport and font size, not by style.
        var shape = new RenderShape(path.WithFillRule(style.FillRule), fill, strokePaint, stroke,
            style.StrokeFirst)
        {
            LocalBBox = bbox,
            Opacity = alphaScale,
        };
        bool markable = style.HasMarkers
            && n.Kind is SvgElementKind.Path or SvgElementKind.Line or SvgElementKind.Polyline or SvgElementKind.Polygon;
        if (markable)
        {
            // Vertices are taken from the path after SpendFlattening, which may already have
            // replaced its curves with chords.
            List<RenderNode>? markers = BuildMarkers(n, style, path);
            if (markers is not null && markers.Count > 0)
            {
                // The shape goes first so markers draw over it. It needs Finish now because
                // MakeGroup reads each child's Bounds, and this shape never passes through
                // ApplyCommon.
                var group = new RenderNode[markers.Count + 1];
                if (style.Opacity < 1)
                {
                    // The group carries the opacity for the shape and its markers together.
                    shape = new RenderShape(path.WithFillRule(style.FillRule), plainFill, plainStroke, stroke,
                        style.StrokeFirst)
                    {
                        LocalBBox = bbox,
                        Opacity = 1,
                    };
                }
                group[0] = shape;
                Finish(shape);
                for (int i = 0; i < markers.Count; i++)
                {
                    group[i + 1] = markers[i];
                }
                return MakeGroup(group);
            }
        }
        return shape;
    }

    /// <summary>
    /// Instantiates every marker applying to the given shape's vertices,
    /// one per vertex, taking marker-start, marker-mid or marker-end by
    /// the vertex kind. Missing and circular marker references are
    /// reported and skipped.
    /// </summary>
    private List<RenderNode>? BuildMarkers(SvgNode shapeNode, ComputedStyle shapeStyle, VectorPath path)
    {
        List<PathGeometry.MarkerVertex> vertices = PathGeometry.ExtractMarkerVertices(path);
        if (vertices.Count == 0)
        {
            return null;
        }
        List<RenderNode>? markers = null;
        foreach (PathGeometry.MarkerVertex vertex in vertices)
        {
            string? reference = vertex.Kind switch
            {
                PathGeometry.MarkerVertexKind.Start => shapeStyle.MarkerStart,
                PathGeometry.MarkerVertexKind.Mid => shapeStyle.MarkerMid,
                PathGeometry.MarkerVertexKind.End => shapeStyle.MarkerEnd,
                _ => null,
            };
            if (reference is null)
            {
                continue;
            }
            // Marker properties hold a bare id that is looked up directly in the id table.
            if (!_ids.TryGetValue(reference, out SvgNode? marker) || marker.Kind != SvgElementKind.Marker)
            {
                Report(SvgDiagnosticCode.MissingReference,
                    $"Marker reference '#{Truncate(reference)}' was not found.", shapeNode);
                continue;
            }
            // Add fails while the same marker is already being expanded, which happens when marker
            // content draws a shape that uses that marker.
            if (!_activeMarkers.Add(marker))
            {
                Report(SvgDiagnosticCode.CircularReference,
                    $"Circular <marker> reference '#{Truncate(reference)}' was ignored.", shapeNode);
                continue;
            }
            try
            {
                RenderNode? m = BuildMarkerInstance(marker, shapeStyle, vertex);
                if (m is not null)
                {
                    (markers ??= new()).Add(m);
                }
            }
            finally
            {
                _activeMarkers.Remove(marker);
            }
        }
        return markers;
    }

    /// <summary>
    /// Builds one marker expansion at a vertex: resolves the marker
    /// viewport, applies the size/orient/marker-units transform and
    /// composes that on top of the current transform (the shape's own
    /// transform is already baked into the path).
    /// </summary>
    private RenderNode? BuildMarkerInstance(SvgNode marker, ComputedStyle shapeStyle,
        in PathGeometry.MarkerVertex vertex)
    {
        if (!Enter(marker))
        {
            return null;
        }
        Size savedViewport = _viewport;
        SvgPaint savedFill = _contextFill;
        SvgPaint savedStroke = _contextStroke;
        try
        {
            // Computed from the initial style, so nothing inherits from the referencing shape.
            // Only the context paints carry over from it.
            ComputedStyle style = ComputedStyle.Compute(
                ComputedStyle.Initial, marker, _viewport, _diag);
            if (style.DisplayNone || style.Opacity <= 0)
            {
                return null;
            }
            // markerWidth and markerHeight default to 3.
            float markerWidth = Length(marker, "markerWidth", LengthAxis.X, 3, style);
            float markerHeight = Length(marker, "markerHeight", LengthAxis.Y, 3, style);
            if (!(markerWidth > 0) || !(markerHeight > 0))
            {
                return null;
            }
            // The match is case-sensitive. Any other value scales by the shape's stroke width.
            bool userSpace = string.Equals(marker.Attr("markerUnits")?.Trim(),
                "userSpaceOnUse", StringComparison.Ordinal);
            // Example: stroke-width 2 with the default units makes the 3×3 marker box cover 6×6
            // user units.
            float unit = userSpace ? 1 : shapeStyle.StrokeWidth;
            if (!(unit > 0) || !SvgNumber.IsFinite(unit))
            {
                return null;
            }
            float angle = ResolveMarkerOrient(marker.Attr("orient"), vertex);

            Rect? viewBox = null;
            string? vb = marker.Attr("viewBox");
            if (vb is not null)
            {
                if (!TryParseViewBox(vb, out var parsed, out bool disable))
                {
                    Report(SvgDiagnosticCode.InvalidValue,
                        $"Invalid viewBox '{Truncate(vb)}' on <marker> was ignored.", marker);
                }
                else if (disable)
                {
                    // A zero extent disables rendering.
                    return null;
                }
                else
                {
                    viewBox = parsed;
                }
            }
            SvgPreserveAspectRatio aspect = ParseAspect(marker.Attr("preserveAspectRatio"), marker);
            Rect contentBox = viewBox ?? new Rect(0, 0, markerWidth, markerHeight);
            // Marker content resolves percentages against the viewBox, or against the marker box
            // when there is no viewBox.
            _viewport = contentBox.Size;

            // refX/refY are in the marker content's coordinates, so they
            // go through the same viewBox mapping as its children.
            float refX = ParseMarkerRef(marker.Attr("refX"), contentBox, LengthAxis.X, style);
            float refY = ParseMarkerRef(marker.Attr("refY"), contentBox, LengthAxis.Y, style);
            Matrix3x2 align = viewBox is { } vr ? aspect.GetTransform(vr, new Rect(0, 0, markerWidth, markerHeight)) : Matrix3x2.Identity;
            // A content point goes through, in order: the viewBox alignment, the shift that brings
            // the aligned ref point to the origin, the unit scale, the orient rotation, and the move
            // to the vertex.
            Matrix3x2 markerLocal = align * Matrix3x2.CreateTranslation(-Vector2.Transform(new Vector2(refX, refY), align));
            if (unit != 1)
            {
                markerLocal *= Matrix3x2.CreateScale(unit);
            }
            if (angle != 0)
            {
                markerLocal *= Matrix3x2.CreateRotation(angle);
            }
            markerLocal *= Matrix3x2.CreateTranslation(vertex.Position.X, vertex.Position.Y);

            // context-fill and context-stroke inside the marker resolve
            // to the referring shape's paints.
            _contextFill = shapeStyle.Fill switch
            {
                ContextFillPaint => savedFill,
                ContextStrokePaint => savedStroke,
                _ => shapeStyle.Fill,
            };
            _contextStroke = shapeStyle.Stroke switch
            {
                ContextFillPaint => savedFill,
                ContextStrokePaint => savedStroke,
                _ => shapeStyle.Stroke,
            };
            // Composed on the shape's CTM, which already includes the shape's transform, so
            // flattening cost reflects the final device scale.
            var old = PushTransform(markerLocal);
            RenderGroup? content;
            try
            {
                content = BuildChildren(marker, style);
            }
            finally
            {
                _ctm = old;
            }
            if (content is null)
            {
                return null;
            }
            content.Transform = markerLocal;
            // The clip is in content coordinates, before markerLocal, and is applied only when a
            // viewBox is given.
            if (!style.OverflowVisible && viewBox is { } vbox)
            {
                content.ClipRect = vbox;
            }
            if (style.Opacity < 1)
            {
                content.Opacity = style.Opacity;
            }
            Finish(content);
            return content;
        }
        finally
        {
            // Everything the marker changed is restored here, including on early returns.
            _viewport = savedViewport;
            _contextFill = savedFill;
            _contextStroke = savedStroke;
            _depth--;
        }
    }

    /// <summary>
    /// Resolves refX/refY against the marker content box: the keywords
    /// left/center/right and top/center/bottom pick its edges or middle,
    /// lengths and percentages resolve against its size. Parse failures
    /// fall back to 0.
    /// </summary>
    private static float ParseMarkerRef(string? text, Rect box, LengthAxis axis, ComputedStyle style)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // Only the keyword comparison uses the lowercased text. The length parse below sees the
        // original.
        string keyword = text.Trim().ToLowerInvariant();
        if (axis == LengthAxis.X)
        {
            if (keyword == "left")
            {
                return box.Left;
            }
            if (keyword == "center")
            {
                return box.Left + box.Width / 2;
            }
            if (keyword == "right")
            {
                return box.Right;
            }
        }
        else
        {
            if (keyword == "top")
            {
                return box.Top;
            }
            if (keyword == "center")
            {
                return box.Top + box.Height / 2;
            }
            if (keyword == "bottom")
            {
                return box.Bottom;
            }
        }
        // Percentages resolve against the content box size and em units against the marker's font
        // size. A parse failure gives 0 without a report.
        return SvgLength.TryParse(text, out SvgLength l) ? l.Resolve(box.Size, axis, style.FontSize) : 0;
    }

    /// <summary>
    /// Resolves an <c>orient</c> value to a rotation in radians:
    /// <c>auto</c> uses the vertex angle, <c>auto-start-reverse</c> flips
    /// it at the start vertex, and angles accept deg/rad/grad/turn units.
    /// Unknown values give no rotation.
    /// </summary>
    private static float ResolveMarkerOrient(string? orient, in PathGeometry.MarkerVertex vertex)
    {
        if (string.IsNullOrWhiteSpace(orient))
        {
            return 0;
        }
        string value = orient.Trim();
        // Keywords match case-insensitively, and units do too after lowercasing.
        if (value.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return vertex.Angle;
        }
        if (value.Equals("auto-start-reverse", StringComparison.OrdinalIgnoreCase))
        {
            return vertex.Kind == PathGeometry.MarkerVertexKind.Start
                ? vertex.Angle + MathF.PI
                : vertex.Angle;
        }
        string lower = value.ToLowerInvariant();
        if (lower.EndsWith("deg", StringComparison.Ordinal)
            && SvgNumber.TryParse(lower[..^3], out float degrees))
        {
            return degrees * DegToRad;
        }
        if (lower.EndsWith("rad", StringComparison.Ordinal)
            && SvgNumber.TryParse(lower[..^3], out float radians))
        {
            return radians;
        }
        // "grad" also ends in "rad", so a grad value reaches this branch only after the rad branch
        // fails to parse the remaining text, such as "50g".
        if (lower.EndsWith("grad", StringComparison.Ordinal)
            && SvgNumber.TryParse(lower[..^4], out float gradians))
        {
            // Example: 100grad = π/2 and 0.25turn = π/2.
            return gradians * (MathF.PI / 200f);
        }
        if (lower.EndsWith("turn", StringComparison.Ordinal)
            && SvgNumber.TryParse(lower[..^4], out float turns))
        {
            return turns * (MathF.PI * 2f);
        }
        // A bare number is in degrees.
        return SvgNumber.TryParse(lower, out float bare) ? bare * DegToRad : 0;
    }

    private RenderNode? BuildText(SvgNode n, ComputedStyle style)
    {
        if (!style.Visible)
        {
            return null;
        }
        // Root x/y/dx/dy default to 0.
        float x = FirstLength(n, "x", LengthAxis.X, style) ?? 0;
        float y = FirstLength(n, "y", LengthAxis.Y, style) ?? 0;
        float dx = FirstLength(n, "dx", LengthAxis.X, style) ?? 0;
        float dy = FirstLength(n, "dy", LengthAxis.Y, style) ?? 0;

        bool preserve = string.Equals(GetXmlSpace(n), "preserve", StringComparison.OrdinalIgnoreCase);
        var spans = new List<RenderTextSpan>();
        // The root's position is passed in but not attached to its spans; the root origin goes on
        // the RenderText node instead.
        CollectTextSpans(n, style, x + dx, y + dy, isRoot: true, preserve, spans);
        if (spans.Count == 0)
        {
            return null;
        }
        // Renderer-independent estimated bounds, large enough for an
        // anchored text of the collected length.
        float em = style.FontSize;
        int characters = 0;
        foreach (RenderTextSpan s in spans)
        {
            if (s.FontSize > em)
            {
                em = s.FontSize;
            }
            characters += s.Text.Length;
        }
        // Example: em 16, 10 characters, 1 span → width max(160, 32) = 160 and height 16 × max(2,
        // 1.6) = 32, so the box is (x−160, y−32, 320, 64). It is centered on x so start, middle
        // and end anchoring all stay inside.
        float width = Math.Max(em * Math.Max(1, characters), em * 2);
        float height = em * Math.Max(2, spans.Count * 1.6f);
        var bounds = new Rect(x - width, y - height, width * 2, height * 2);
        // The text origin is passed to the node rather than folded into
        // its transform.
        return new RenderText(x + dx, y + dy, spans.ToArray(), _options.TextRenderer!)
        {
            LocalBBox = bounds,
            Opacity = style.Opacity,
        };
    }

    /// <summary>
    /// Flattens a <c>text</c> element and nested <c>tspan</c> content
    /// into spans, resolving per-element positions and paint. An
    /// element's x/y/dx/dy apply to its first content only.
    /// </summary>
    private void CollectTextSpans(SvgNode node, ComputedStyle style,
        float? inheritedX, float? inheritedY, bool isRoot, bool preserveSpace,
        List<RenderTextSpan> spans)
    {
        List<XmlContentItem>? content = node.Xml.Content;
        if (content is null || content.Count == 0)
        {
            return;
        }
        bool first = true;
        // Root spans carry no position of their own, since the RenderText origin already includes
        // the root x/y/dx/dy.
        float? x = isRoot ? null : inheritedX;
        float? y = isRoot ? null : inheritedY;
        float dx = isRoot ? 0 : (FirstLength(node, "dx", LengthAxis.X, style) ?? 0);
        float dy = isRoot ? 0 : (FirstLength(node, "dy", LengthAxis.Y, style) ?? 0);

        for (int i = 0; i < content.Count; i++)
        {
            XmlContentItem item = content[i];
            if (item.Value is string raw)
            {
                // Leading space is trimmed only before the very first span of the whole text
                // element. Trailing space is trimmed only in the root's last content item. Text
                // inside a tspan keeps a single separating space.
                string text = NormalizeSvgText(raw, preserveSpace,
                    trimStart: spans.Count == 0 && first,
                    trimEnd: i == content.Count - 1 && isRoot);
                if (text.Length == 0)
                {
                    continue;
                }
                // Spans have no bounding box, so objectBoundingBox gradients on text paint
                // nothing.
                RenderPaint? fill = BuildPaint(style.Fill, style.FillOpacity, style, Rect.Empty, node!);
                Stroke? stroke = style.Stroke.HasValue && style.StrokeWidth > 0
                    ? new Stroke(style.StrokeWidth, style.StrokeCap, style.StrokeJoin,
                        style.StrokeMiterLimit, style.StrokeDashes, style.StrokeDashOffset)
                    : null;
                RenderPaint? strokePaint = stroke is not null
                    ? BuildPaint(style.Stroke, style.StrokeOpacity, style, Rect.Empty, node!) : null;
                if (strokePaint is null)
                {
                    stroke = null;
                }
                // Only the element's first content takes its position.
                spans.Add(new RenderTextSpan(text,
                    first ? x : null, first ? y : null,
                    first ? dx : 0, first ? dy : 0,
                    style.FontFamily, style.FontSize, style.FontWeight, style.FontStyle,
                    style.TextAnchor, style.DominantBaseline, style.LetterSpacing,
                    style.TextDecoration, fill, strokePaint, stroke,
                    isRoot ? 1f : style.Opacity));
                first = false;
                // Position is consumed by this element's first content.
                x = y = null;
                dx = dy = 0;
            }
            else if (item.Value is XmlElement xe)
            {
                // Only tspan children contribute text.
                SvgNode? child = null;
                // Content items hold XML elements, so the matching SvgNode is found by reference
                // among the children.
                foreach (SvgNode c in node.Children)
                {
                    if (ReferenceEquals(c.Xml, xe))
                    {
                        child = c;
                        break;
                    }
                }
                if (child is null || child.Kind != SvgElementKind.TSpan)
                {
                    continue;
                }
                ComputedStyle childStyle = ComputedStyle.Compute(style, child, _viewport, _diag);
                // A hidden or undisplayed tspan drops all of its descendants with it.
                if (childStyle.DisplayNone || !childStyle.Visible || childStyle.Opacity <= 0)
                {
                    continue;
                }
                float? childX = FirstLength(child, "x", LengthAxis.X, childStyle);
                float? childY = FirstLength(child, "y", LengthAxis.Y, childStyle);
                // xml:space of the tspan applies to its own descendants
                // and otherwise inherits from the enclosing element.
                string? childSpace = GetXmlSpace(child);
                // Any explicit value other than "preserve" switches the tspan to default handling.
                bool childPreserve = childSpace is not null
                    ? string.Equals(childSpace, "preserve", StringComparison.OrdinalIgnoreCase)
                    : preserveSpace;
                CollectTextSpans(child, childStyle, childX, childY, isRoot: false, childPreserve, spans);
            }
        }
    }

    /// <summary>
    /// Resolves the first length of a list attribute, or null when it is
    /// absent or invalid.
    /// </summary>
    private float? FirstLength(SvgNode n, string attr, LengthAxis axis, ComputedStyle style)
    {
        string? v = n.Attr(attr);
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }
        // Multi-item lists use their first item.
        ReadOnlySpan<char> span = v.AsSpan().Trim();
        int pos = 0;
        // Scanning stops after the first length, so the rest of the list is never parsed.
        if (SvgLength.TryScan(span, ref pos, out SvgLength len))
        {
            return len.Resolve(_viewport, axis, style.FontSize);
        }
        return null;
    }

    private static string? GetXmlSpace(SvgNode n)
    {
        foreach (XmlAttr a in n.Xml.Attributes)
        {
            // An unprefixed "space" attribute is accepted the same way as xml:space.
            if (a.Name == "space" && (a.Prefix == "xml" || a.Prefix is null))
            {
                return a.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Applies SVG's character handling: in the default mode TAB, CR and
    /// LF become spaces, consecutive spaces collapse, and leading/trailing
    /// spaces around the whole text element (trimEnd only there) are
    /// removed. xml:space="preserve" keeps every character and replaces
    /// only tab/CR/LF with spaces.
    /// </summary>
    private static string NormalizeSvgText(string text, bool preserve, bool trimStart, bool trimEnd)
    {
        if (text.Length == 0)
        {
            return string.Empty;
        }
        // Example: "a\r\n b" becomes "a   b". CR and LF each turn into a space and nothing
        // collapses.
        if (preserve)
        {
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c == '\t' || c == '\n' || c == '\r')
                {
                    chars[i] = ' ';
                }
            }
            return new string(chars);
        }
        // Example: "  a\n\t b  " with both trims becomes "a b". Each run of tabs, spaces and line
        // breaks becomes one space.
        var sb = new StringBuilder(text.Length);
        bool previousSpace = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\n' || c == '\r')
            {
                // Line breaks produce at most one space together with
                // the whitespace around them.
                if (!previousSpace)
                {
                    sb.Append(' ');
                    previousSpace = true;
                }
            }
            else if (c == '\t' || c == ' ')
            {
                if (!previousSpace)
                {
                    sb.Append(' ');
                    previousSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                previousSpace = false;
            }
        }
        int start = 0;
        int end = sb.Length;
        if (trimStart)
        {
            while (start < end && sb[start] == ' ')
            {
                start++;
            }
        }
        if (trimEnd)
        {
            while (end > start && sb[end - 1] == ' ')
            {
                end--;
            }
        }
        return start == 0 && end == sb.Length
            ? sb.ToString() : sb.ToString(start, end - start);
    }

    /// <summary>
    /// Resolves stroke attributes into a renderer stroke. A dash pattern
    /// that would produce too many segments, or whose cycle is negligible
    /// against the path's coordinates, is dropped and the stroke is drawn
    /// solid.
    /// </summary>
    private Stroke? MakeStroke(ComputedStyle style, VectorPath path, SvgNode n)
    {
        if (!style.Stroke.HasValue)
        {
            return null;
        }
        float width = style.StrokeWidth;
        if (!(width > 0) || !SvgNumber.IsFinite(width))
        {
            return null;
        }
        float[]? dashes = style.StrokeDashes;
        if (dashes is not null)
        {
            // Example: dashes [5] have an odd count, so cycle 5 doubles to 10 and patternLength
            // becomes 2. A path length bound of 1000 then estimates 1000 / 10 × 2 = 200 segments.
            double cycle = 0;
            foreach (float d in dashes)
            {
                cycle += d;
            }
            int patternLength = dashes.Length;
            if (patternLength % 2 == 1)
            {
                // An odd list repeats once to form the on/off pattern.
                cycle *= 2;
                patternLength *= 2;
            }
            // Upper bound of the dash segments along the path (double
            // precision: the counts can be far beyond float).
            double estimated = cycle > 0
                ? PathGeometry.LengthUpperBound(path) / cycle * patternLength
                : double.PositiveInfinity;
            var pathBounds = path.Bounds;
            // Example: a dash cycle of 0.001 allows coordinates up to 0.001 × 1e6 = 1000. A path
            // reaching 10000 is stroked solid.
            double farthest = Math.Max(
                Math.Max(Math.Abs(pathBounds.Left), Math.Abs(pathBounds.Right)),
                Math.Max(Math.Abs(pathBounds.Top), Math.Abs(pathBounds.Bottom)));
            // The negated comparisons also send NaN estimates and a zero cycle, which gives
            // infinity, to the solid stroke.
            if (!(estimated <= _options.MaxDashSegments)
                || !(farthest <= cycle * 1e6))
            {
                // Zero-length cycles, dashes negligible against the
                // coordinates and runaway counts all degrade to an
                // undashed stroke.
                ReportOnce(SvgDiagnosticCode.LimitExceeded,
                    "Dash pattern would produce too many segments; the stroke was drawn solid.", n);
                dashes = null;
            }
        }
        return new Stroke(width, style.StrokeCap, style.StrokeJoin,
            style.StrokeMiterLimit, dashes, style.StrokeDashOffset);
    }

    /// <summary>
    /// Cached geometry of a shape, keyed by viewport and font size,
    /// because percentages and em-based lengths resolve against both.
    /// </summary>
    private sealed class GeometryEntry
    {
        public readonly Size Viewport;
        public readonly float FontSize;
        public readonly VectorPath? Path;
        public readonly Rect BBox;

        public GeometryEntry(Size viewport, float fontSize, VectorPath? path, Rect bbox)
        {
            Viewport = viewport;
            FontSize = fontSize;
            Path = path;
            BBox = bbox;
        }
    }

    /// <summary>
    /// Returns the shape's geometry and tight bounding box, rebuilding it
    /// when the viewport or font size changed since it was cached.
    /// </summary>
    private GeometryEntry? Geometry(SvgNode n, ComputedStyle style)
    {
        // A cache hit charges no segment budget again. Only rebuilds pay, while flattening is
        // charged per instance.
        if (_geometry.TryGetValue(n, out GeometryEntry? entry)
            && entry.Viewport == _viewport && entry.FontSize == style.FontSize)
        {
            return entry;
        }
        VectorPath? path = BuildGeometry(n, style);
        entry = new GeometryEntry(_viewport, style.FontSize, path,
            path is null ? Rect.Empty : PathGeometry.TightBounds(path));
        _geometry[n] = entry;
        return entry;
    }

    private VectorPath? BuildGeometry(SvgNode n, ComputedStyle style)
    {
        switch (n.Kind)
        {
            case SvgElementKind.Path:
            {
                // Path data charges the segment budget as it is parsed.
                string? data = n.Attr("d");
                if (string.IsNullOrEmpty(data))
                {
                    return null;
                }
                var b = new PathBuilder();
                // The parser charges the budget and may leave it below zero when it stops at the
                // limit.
                string? error = SvgPathData.Parse(data.AsSpan(), b, ref _segmentBudget);
                if (error is not null)
                {
                    // The budget's sign tells a hit limit apart from a syntax error, so both are
                    // not reported.
                    if (_segmentBudget < 0)
                    {
                        ReportOnce(SvgDiagnosticCode.LimitExceeded,
                            "Path segment limit exceeded; remaining path data was dropped.", n);
                    }
                    else
                    {
                        Report(SvgDiagnosticCode.PathDataError, error, n);
                    }
                }
                // Segments parsed before an error or the limit are kept.
                return b.ToPath();
            }
            case SvgElementKind.Rect:
            {
                float x = Length(n, "x", LengthAxis.X, 0, style);
                float y = Length(n, "y", LengthAxis.Y, 0, style);
                float w = Length(n, "width", LengthAxis.X, 0, style);
                float h = Length(n, "height", LengthAxis.Y, 0, style);
                if (w < 0 || h < 0)
                {
                    Report(SvgDiagnosticCode.InvalidValue, "<rect> with a negative size was not rendered.", n);
                }
                // Zero sizes are dropped silently; only negative sizes are reported. Each rect
                // charges a fixed 5 segments.
                if (!(w > 0) || !(h > 0) || !Spend(5, n))
                {
                    return null;
                }
                float? rx = OptionalNonNegative(n, "rx", LengthAxis.X, style);
                float? ry = OptionalNonNegative(n, "ry", LengthAxis.Y, style);
                // A missing radius copies the other one.
                float rxv = rx ?? ry ?? 0;
                float ryv = ry ?? rx ?? 0;
                // Example: width 10 with rx 8 clamps rx to 5.
                rxv = Math.Min(rxv, w / 2);
                ryv = Math.Min(ryv, h / 2);
                var rect = new Rect(x, y, w, h);
                var b = new PathBuilder();
                if (rxv > 0 && ryv > 0)
                {
                    var radius = new Size(rxv, ryv);
                    var roundRect = new RoundRect(rect, radius, radius, radius, radius);
                    b.AddRoundRect(ref roundRect);
                }
                else
                {
                    b.AddRect(rect);
                }
                return b.ToPath();
            }
            case SvgElementKind.Circle:
            {
                float cx = Length(n, "cx", LengthAxis.X, 0, style);
                float cy = Length(n, "cy", LengthAxis.Y, 0, style);
                float r = Length(n, "r", LengthAxis.Other, 0, style);
                if (!(r > 0) || !Spend(5, n))
                {
                    return null;
                }
                var b = new PathBuilder();
                b.AddCircle(new Point(cx, cy), r);
                return b.ToPath();
            }
            case SvgElementKind.Ellipse:
            {
                float cx = Length(n, "cx", LengthAxis.X, 0, style);
                float cy = Length(n, "cy", LengthAxis.Y, 0, style);
                float? rx = OptionalNonNegative(n, "rx", LengthAxis.X, style);
                float? ry = OptionalNonNegative(n, "ry", LengthAxis.Y, style);
                float rxv = rx ?? ry ?? 0;
                float ryv = ry ?? rx ?? 0;
                if (!(rxv > 0) || !(ryv > 0) || !Spend(5, n))
                {
                    return null;
                }
                var b = new PathBuilder();
                b.AddEllipse(new Rect(cx - rxv, cy - ryv, rxv * 2, ryv * 2));
                return b.ToPath();
            }
            case SvgElementKind.Line:
            {
                if (!Spend(2, n))
                {
                    return null;
                }
                var b = new PathBuilder();
                b.MoveTo(Length(n, "x1", LengthAxis.X, 0, style), Length(n, "y1", LengthAxis.Y, 0, style));
                b.LineTo(Length(n, "x2", LengthAxis.X, 0, style), Length(n, "y2", LengthAxis.Y, 0, style));
                return b.ToPath();
            }
            case SvgElementKind.Polyline:
            case SvgElementKind.Polygon:
            {
                string? points = n.Attr("points");
                if (string.IsNullOrEmpty(points))
                {
                    return null;
                }
                // The list is read no further than the remaining segment
                // budget allows.
                float[] p = SvgNumber.ParseList(points, out bool error, Math.Max(0, _segmentBudget) * 2 + 2);
                int vertexCount = p.Length / 2;
                // An odd trailing number is dropped because vertexCount rounds down.
                if (error || p.Length % 2 == 1)
                {
                    Report(SvgDiagnosticCode.InvalidValue,
                        "The points list has an error; only the points before it are used.", n);
                }
                // Fewer than two points draw nothing. Every point charges one segment.
                if (vertexCount < 2 || !Spend(vertexCount, n))
                {
                    return null;
                }
                var b = new PathBuilder();
                b.MoveTo(p[0], p[1]);
                for (int i = 1; i < vertexCount; i++)
                {
                    b.LineTo(p[2 * i], p[2 * i + 1]);
                }
                if (n.Kind == SvgElementKind.Polygon)
                {
                    b.Close();
                }
                return b.ToPath();
            }
        }
        return null;
    }

    /// <summary>
    /// Charges the flattening work of drawing a path the given number of
    /// times at the current device scale. Returns null when even the
    /// straight-segment form exceeds the budget; when only the curves do,
    /// they are replaced by chords.
    /// </summary>
    private VectorPath? SpendFlattening(VectorPath path, int passes, SvgNode n)
    {
        // Zero passes charge nothing.
        if (passes <= 0)
        {
            return path;
        }
        // Computed in long so a large verb count times passes cannot overflow.
        long verbs = (long)path.Verbs.Length * passes;
        if (verbs > _flattenBudget)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Rendering work budget exhausted; remaining shapes were not rendered.", n);
            return null;
        }
        // Example: a CTM scaling by 3 with reference scale 4 flattens at scale 12. The cap keeps
        // the cost estimate finite for extreme transforms.
        double scale = Math.Min(1e30, MatrixExtensions.MaxScale(ref _ctm) * _refScale);
        long cost = PathGeometry.FlattenCost(path, scale) * passes;
        if (cost > _flattenBudget)
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Curve flattening budget exceeded; remaining curves were drawn as straight segments.", n);
            path = PathGeometry.ToChords(path);
            // The chord form is charged at its verb count, which already includes the passes.
            cost = verbs;
        }
        _flattenBudget -= cost;
        return path;
    }

    /// <summary>
    /// True when the local rectangle, mapped through the current
    /// transform, stays within <see cref="MaxReferenceExtent"/> reference
    /// pixels of the origin.
    /// </summary>
    private bool InReferenceRange(Rect local)
    {
        Rect device = local.TransformBounds(ref _ctm);
        double farthest = Math.Max(
            Math.Max(Math.Abs((double)device.Left), Math.Abs((double)device.Right)),
            Math.Max(Math.Abs((double)device.Top), Math.Abs((double)device.Bottom)));
        // Example: with reference scale 4, a device coordinate of 3e8 becomes 1.2e9 and is
        // rejected. NaN bounds fail the comparison and are rejected as well.
        return farthest * _refScale <= MaxReferenceExtent;
    }

    /// <summary>Charges the shared rendering work budget if it suffices.</summary>
    private bool SpendRenderWork(long cost)
    {
        if (cost > _flattenBudget)
        {
            return false;
        }
        _flattenBudget -= cost;
        return true;
    }

    /// <summary>
    /// Charges the path segment budget. Once exhausted it stays exhausted
    /// and every further request fails.
    /// </summary>
    private bool Spend(int segments, SvgNode n)
    {
        // A failed request still takes what was left. After budget 3 and Spend(5), even Spend(1)
        // fails.
        _segmentBudget -= segments;
        if (_segmentBudget >= 0)
        {
            return true;
        }
        // Saturate so repeated charges cannot underflow the budget.
        _segmentBudget = -1;
        ReportOnce(SvgDiagnosticCode.LimitExceeded,
            "Path segment limit exceeded; remaining shapes were dropped.", n);
        return false;
    }

    /// <summary>
    /// Resolves a paint to a backend paint. Missing or unsupported
    /// references draw the <c>url()</c> fallback paint or, when absent,
    /// nothing. An <c>objectBoundingBox</c> gradient on zero-area
    /// geometry draws nothing.
    /// </summary>
    private RenderPaint? BuildPaint(SvgPaint paint, float opacity, ComputedStyle style, Rect bbox, SvgNode n)
    {
        bool aa = style.AntiAlias;
        // Context paints resolve with the paint's own opacity and bounding box. Outside a marker
        // they are None and paint nothing.
        RenderPaint? result = paint switch
        {
            Color c => Solid(c, opacity, aa),
            CurrentColorPaint => CurrentColor(style, opacity, aa),
            ContextFillPaint => _contextFill.HasValue ? BuildPaint(_contextFill, opacity, style, bbox, n) : null,
            ContextStrokePaint => _contextStroke.HasValue ? BuildPaint(_contextStroke, opacity, style, bbox, n) : null,
            UrlPaint url => BuildUrlPaint(url, opacity, style, bbox, n, aa),
            _ => null,
        };
        return result;
    }

    private RenderPaint? BuildUrlPaint(UrlPaint url, float opacity, ComputedStyle style, Rect bbox, SvgNode n, bool aa)
    {
        bool resolved = _ids.TryGetValue(url.Id, out SvgNode? server);
        if (resolved && server!.Kind is SvgElementKind.LinearGradient or SvgElementKind.RadialGradient)
        {
            return BuildGradient(server, opacity, bbox, aa, style);
        }
        if (!resolved)
        {
            Report(SvgDiagnosticCode.MissingReference,
                $"Paint reference '#{Truncate(url.Id)}' was not found.", n);
        }
        else
        {
            ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                $"Paint server <{server!.Name}> is not supported; the fallback was used.", n);
        }
        // Only a solid or currentColor fallback is used. A missing gradient never falls back to
        // another server.
        return url.Fallback switch
        {
            Color c => Solid(c, opacity, aa),
            CurrentColorPaint => CurrentColor(style, opacity, aa),
            _ => null,
        };
    }

    /// <summary>
    /// Solid paint with the opacity multiplied into the color's alpha.
    /// Zero opacity draws nothing at all.
    /// </summary>
    private static RenderPaint? Solid(Color c, float opacity, bool aa)
    {
        // Example: color alpha 0.8 with opacity 0.5 draws at 0.4. The negated check also drops
        // NaN.
        float alpha = c.A * opacity;
        if (!(alpha > 0))
        {
            return null;
        }
        return new RenderPaint(new Paint(c.WithAlpha(Math.Min(1, alpha)), BlendMode.SrcOver, aa));
    }

    /// <summary>
    /// currentColor paint: a fixed color when the style knows it,
    /// otherwise a paint resolved from the color supplied at draw time.
    /// </summary>
    private static RenderPaint? CurrentColor(ComputedStyle style, float opacity, bool aa)
    {
        if (style.CurrentColor is { } c)
        {
            return Solid(c, opacity, aa);
        }
        if (!(opacity > 0))
        {
            return null;
        }
        // With no color known at build time, the paint is produced per draw from the supplied
        // color.
        return new RenderPaint(cc => new Paint(
            cc.WithAlpha(Math.Max(0f, Math.Min(1f, cc.A * opacity))), BlendMode.SrcOver, aa));
    }

    /// <summary>
    /// Builds a renderer gradient, resolving stop propagation through an
    /// <c>href</c> chain (bounded against cycles), the gradientTransform,
    /// the gradientUnits coordinate space and the spreadMethod.
    /// </summary>
    private RenderPaint? BuildGradient(SvgNode gradient, float opacity, Rect bbox, bool aa,
        ComputedStyle referenceStyle)
    {
        // Attributes absent on this gradient are taken from the gradients
        // it references.
        List<SvgNode> chain = new();
        // The chain starts with the gradient itself, so Attr returns the nearest definition first.
        for (SvgNode? node = gradient; node is not null; )
        {
            if (chain.Contains(node))
            {
                Report(SvgDiagnosticCode.CircularReference, "Gradient href chain is circular.", gradient);
                break;
            }
            // A chain is capped at 16 gradients, which also bounds the Contains scan.
            if (chain.Count >= 16)
            {
                ReportOnce(SvgDiagnosticCode.LimitExceeded, "Gradient href chain is too long.", gradient);
                break;
            }
            chain.Add(node);
            string? refId = SvgRef.FragmentId(node.Href);
            if (refId is null)
            {
                break;
            }
            if (_ids.TryGetValue(refId, out SvgNode? next)
                && next.Kind is SvgElementKind.LinearGradient or SvgElementKind.RadialGradient)
            {
                node = next;
                continue;
            }
            Report(SvgDiagnosticCode.MissingReference,
                $"Gradient href '#{Truncate(refId)}' was not found.", node);
            break;
        }
        string? Attr(string name, SvgElementKind? only = null)
        {
            foreach (SvgNode c in chain)
            {
                // Kind-specific geometry attributes are inherited only from gradients of the same
                // kind.
                if (only is { } k && c.Kind != k)
                {
                    continue;
                }
                string? v = c.Attr(name);
                if (v is not null)
                {
                    return v;
                }
            }
            return null;
        }
        bool isLinear = gradient.Kind == SvgElementKind.LinearGradient;

        // First stop collection in chain order (stop children only).
        StopInfo[] stops = Array.Empty<StopInfo>();
        // Stops come from the nearest gradient that has any; stops are never merged from several
        // gradients.
        foreach (SvgNode c in chain)
        {
            stops = StopsOf(c);
            if (stops.Length != 0)
            {
                break;
            }
        }
        if (stops.Length == 0)
        {
            // A gradient without stops paints nothing.
            return null;
        }

        bool userSpace = string.Equals(Attr("gradientUnits")?.Trim(), "userSpaceOnUse",
            StringComparison.Ordinal);
        bool obb = !userSpace;
        // A degenerate box returns null rather than the url() fallback.
        if (obb && !(bbox.Width > 0 && bbox.Height > 0))
        {
            // Without a usable bounding box nothing is painted.
            return null;
        }
        Matrix3x2 gradientTransform = Matrix3x2.Identity;
        string? gradientTransformAttr = Attr("gradientTransform");
        if (gradientTransformAttr is not null
            && !SvgTransform.TryParse(gradientTransformAttr, out gradientTransform))
        {
            Report(SvgDiagnosticCode.InvalidValue, "Invalid gradientTransform was ignored.", gradient);
            gradientTransform = Matrix3x2.Identity;
        }
        SpreadMode spread = Attr("spreadMethod")?.Trim() switch
        {
            "reflect" => SpreadMode.Reflect,
            "repeat" => SpreadMode.Repeat,
            _ => SpreadMode.Clamp,
        };
        // In objectBoundingBox units the unit square maps onto the
        // bounding box.
        Matrix3x2 matrix = obb
            ? gradientTransform
                * new Matrix3x2(bbox.Width, 0, 0, bbox.Height, bbox.X, bbox.Y)
            : gradientTransform;
        if (matrix.GetDeterminant() == 0 || !SvgTransform.IsFinite(in matrix))
        {
            return null;
        }
        // Every stop charges the shared rendering work budget; once it is
        // spent only the last stop color is used.
        int gradientWork = stops.Length * GradientStopWork;
        // Example: 10 stops charge 80 units of the shared budget.
        if (!SpendRenderWork(gradientWork))
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Rendering work budget exhausted; remaining gradients were drawn with their last stop color.", gradient);
            // A single remaining stop makes the paint below a solid color.
            stops = new[] { stops[stops.Length - 1] };
        }
        var resolved = new List<StopInfo>(stops.Length);
        // Each stop's alpha is multiplied by the fill or stroke opacity.
        foreach (StopInfo s in stops)
        {
            resolved.Add(new StopInfo(s.Offset, s.Color, s.Alpha * opacity));
        }
        bool single = resolved.Count == 1;

        // A gradient coordinate: a bounding-box fraction in
        // objectBoundingBox units, otherwise a user-space length.
        float Ax(string name, string fallback, LengthAxis axis, SvgElementKind kind)
        {
            string text = Attr(name, kind) ?? fallback;
            if (obb)
            {
                // In bounding-box units a plain number and a percentage are both fractions: "50%"
                // → 0.5. An invalid value uses the default fraction.
                return SvgNumber.TryParseNumberOrPercent(text, out float fraction)
                    ? fraction : FallbackFraction(fallback);
            }
            // In user space an absent attribute resolves its percentage default against the
            // viewport, so x2 defaults to the viewport width. An invalid value gives 0.
            return SvgLength.TryParse(text, out SvgLength length)
                ? length.Resolve(_viewport, axis, referenceStyle.FontSize) : 0;
        }
        static float FallbackFraction(string s)
        {
            return SvgNumber.TryParseNumberOrPercent(s, out float v) ? v : 0;
        }

        Func<Color, Paint> func;
        if (isLinear)
        {
            SvgElementKind kind = SvgElementKind.LinearGradient;
            Point p1 = new(
                Ax("x1", "0%", LengthAxis.X, kind),
                Ax("y1", "0%", LengthAxis.Y, kind));
            Point p2 = new(
                Ax("x2", "100%", LengthAxis.X, kind),
                Ax("y2", "0%", LengthAxis.Y, kind));
            // Coincident endpoints paint the last stop's color.
            if (single || p1 == p2)
            {
                func = cc => SolidPaint(resolved[resolved.Count - 1], cc, aa);
            }
            else
            {
                func = cc => new Paint(
                    new LinearGradientBrush(p1, p2, Resolve(resolved, cc), spread, matrix),
                    BlendMode.SrcOver, aa);
            }
        }
        else
        {
            SvgElementKind kind = SvgElementKind.RadialGradient;
            Point center = new(
                Ax("cx", "50%", LengthAxis.X, kind),
                Ax("cy", "50%", LengthAxis.Y, kind));
            float r = Ax("r", "50%", LengthAxis.Other, kind);
            // A zero radius is allowed here and handled below as a solid paint.
            if (r < 0)
            {
                // A negative radius paints nothing.
                return null;
            }
            // fx/fy default to the center, and only this radial chain is searched for them.
            float focalX = Attr("fx", kind) is not null
                ? Ax("fx", "50%", LengthAxis.X, kind)
                : center.X;
            float focalY = Attr("fy", kind) is not null
                ? Ax("fy", "50%", LengthAxis.Y, kind)
                : center.Y;
            float focalR = Attr("fr", kind) is not null
                ? Ax("fr", "0%", LengthAxis.Other, kind)
                : 0;
            // The negated comparison also catches NaN.
            if (!(focalR >= 0) || float.IsInfinity(focalR))
            {
                // A negative or non-finite focal radius is treated as 0.
                Report(SvgDiagnosticCode.InvalidValue,
                    "Negative or invalid focal radius 'fr' was treated as 0.", gradient);
                focalR = 0;
            }
            if (!SvgNumber.IsFinite(focalX) || !SvgNumber.IsFinite(focalY))
            {
                // A non-finite focal point falls back to the center.
                focalX = center.X;
                focalY = center.Y;
            }
            // Example: center (0,0), r 10, focal (20,0) → length 20 > 9.99, so the focal point
            // moves to (9.99,0).
            if (_options.Svg11FocalPoint && r > 0)
            {
                // SVG 1.1 keeps the focal point inside the circle: one
                // outside it is moved just inside the boundary.
                double dx = (double)focalX - center.X, dy = (double)focalY - center.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                double maxLen = r * 0.999;
                if (len > maxLen)
                {
                    focalX = (float)(center.X + dx * maxLen / len);
                    focalY = (float)(center.Y + dy * maxLen / len);
                }
            }
            Point focal = new(focalX, focalY);
            // Without a focal offset or focal radius, the plain radial brush is used.
            bool focalOffset = focalX != center.X || focalY != center.Y || focalR > 0;
            if (single || r == 0)
            {
                func = cc => SolidPaint(resolved[resolved.Count - 1], cc, aa);
            }
            else if (focalOffset)
            {
                func = cc => new Paint(
                    new RadialGradientBrush(center, r, focal, focalR, Resolve(resolved, cc), spread, matrix),
                    BlendMode.SrcOver, aa);
            }
            else
            {
                func = cc => new Paint(
                    new RadialGradientBrush(center, r, Resolve(resolved, cc), spread, matrix),
                    BlendMode.SrcOver, aa);
            }
        }

        // Stops that use currentColor need the paint resolved per draw.
        bool perDraw = false;
        foreach (StopInfo s in resolved)
        {
            // A null color means a currentColor stop whose color is only known at draw time.
            if (s.Color is null)
            {
                perDraw = true;
                break;
            }
        }
        if (perDraw)
        {
            return new RenderPaint(func);
        }
        // Otherwise the paint is resolved once; fully transparent stops
        // paint nothing.
        bool anyAlpha = false;
        foreach (StopInfo s in resolved)
        {
            if (s.Alpha > 0)
            {
                anyAlpha = true;
                break;
            }
        }
        // Every stop has its own color here, so the color passed to func is never read.
        return anyAlpha ? new RenderPaint(func(Color.Black)) : null;
    }

    /// <summary>
    /// The stops of one gradient element, read once and cached. Offsets
    /// are clamped to [0, 1]; colors and opacities come from each stop's
    /// own cascaded style.
    /// </summary>
    private StopInfo[] StopsOf(SvgNode gradient)
    {
        if (_stopCache.TryGetValue(gradient, out StopInfo[]? cached))
        {
            return cached;
        }
        var list = new List<StopInfo>();
        foreach (SvgNode child in gradient.Children)
        {
            if (child.Kind != SvgElementKind.Stop)
            {
                continue;
            }
            // Checked before adding, so at most MaxStops stops are kept.
            if (list.Count >= MaxStops)
            {
                ReportOnce(SvgDiagnosticCode.LimitExceeded,
                    "Gradient has more than 256 stops; the rest were ignored.", gradient);
                break;
            }
            // Example: "150%" clamps to 1. A missing or invalid offset gives 0.
            float offset = SvgNumber.TryParseNumberOrPercent(child.Attr("offset"), out float o)
                ? Math.Max(0f, Math.Min(1f, o)) : 0f;
            // Stop style does not depend on the referencing element, which keeps this per-gradient
            // cache valid for every use.
            ComputedStyle stopStyle = OriginalStyle(child);
            Color? color = stopStyle.StopColorIsCurrent ? stopStyle.CurrentColor : stopStyle.StopColor;
            // An unresolved currentColor stop keeps only stop-opacity here. The color's alpha is
            // multiplied in at draw time.
            float alpha = (color is { } c ? c.A : 1f) * stopStyle.StopOpacity;
            list.Add(new StopInfo(offset, color, alpha));
        }
        StopInfo[] stops = list.ToArray();
        _stopCache[gradient] = stops;
        return stops;
    }

    /// <summary>
    /// Solid paint of a single stop; a currentColor stop takes the
    /// supplied color.
    /// </summary>
    private static Paint SolidPaint(StopInfo s, Color current, bool aa)
    {
        Color c = s.Color ?? current;
        // A currentColor stop scales the supplied color's alpha by the stop alpha.
        float a = s.Color is not null ? s.Alpha : current.A * s.Alpha;
        return new Paint(c.WithAlpha(Math.Max(0, Math.Min(1, a))), BlendMode.SrcOver, aa);
    }

    private readonly struct StopInfo
    {
        public StopInfo(float offset, Color? color, float alpha)
        {
            Offset = offset; Color = color; Alpha = alpha;
        }
        public float Offset { get; }
        public Color? Color { get; }
        public float Alpha { get; }
    }

    private static GradientStop[] Resolve(List<StopInfo> stops, Color current)
    {
        var result = new GradientStop[stops.Count];
        for (int i = 0; i < result.Length; i++)
        {
            StopInfo s = stops[i];
            Color c = s.Color ?? current;
            // A currentColor stop takes the supplied color, its alpha
            // scaled by the stop's alpha.
            float a = s.Color is not null ? s.Alpha : current.A * s.Alpha;
            result[i] = new GradientStop(s.Offset, c.WithAlpha(Math.Max(0, Math.Min(1, a))));
        }
        return result;
    }

    /// <summary>
    /// The style of an element cascaded from the document root alone,
    /// independent of the element referencing it. Stops and clip paths
    /// take their properties from here.
    /// </summary>
    private ComputedStyle OriginalStyle(SvgNode n)
    {
        if (_originalStyles.TryGetValue(n, out ComputedStyle? cached))
        {
            return cached;
        }
        // Compute root-to-node so inheritance resolves against each
        // parent's computed style.
        var pending = new List<SvgNode>();
        // The walk stops at the first ancestor already cached. Working iteratively keeps deep
        // trees off the call stack.
        for (SvgNode? c = n; c is not null && !_originalStyles.ContainsKey(c); c = c.Parent)
        {
            pending.Add(c);
        }
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            SvgNode c = pending[i];
            ComputedStyle p = c.Parent is null ? ComputedStyle.Initial : _originalStyles[c.Parent];
            // Resolved against the root viewport with no diagnostics, so the result is the same
            // whichever element triggered it, and nothing is reported twice.
            _originalStyles[c] = ComputedStyle.Compute(p, c, _rootViewport, null);
        }
        return _originalStyles[n];
    }

    /// <summary>
    /// Builds the clip path for one reference and reports whether the
    /// element is clipped away entirely: a clip without shapes, an
    /// objectBoundingBox clip on an empty box, out-of-range geometry or an
    /// exhausted work budget clip everything.
    /// </summary>
    private VectorPath? BuildClip(SvgNode clip, Rect bbox, out bool clipAll)
    {
        clipAll = false;
        ClipTemplate template = ClipTemplateOf(clip);
        if (template.Path is null)
        {
            // A <clipPath> with no valid clip shape contributes nothing:
            // the referencing element does not render.
            clipAll = true;
            return null;
        }
        Matrix3x2 unit = template.Transform;
        if (template.BoundingBoxUnits)
        {
            if (!(bbox.Width > 0 && bbox.Height > 0))
            {
                // No bounding box in effect: nothing is visible.
                clipAll = true;
                return null;
            }
            // Bounding-box mapping first, then the clip element's transform.
            unit = new Matrix3x2(bbox.Width, 0, 0, bbox.Height, bbox.X, bbox.Y) * unit;
        }

        VectorPath path = template.Path;
        // Example: bbox (10,20,100,50) sends unit point (1,1) to (110,70) before the clip
        // transform is applied.
        if (!InReferenceRange(path.Bounds.TransformBounds(ref unit)))
        {
            ReportOnce(SvgDiagnosticCode.LimitExceeded,
                "Shapes with coordinates or stroke widths far out of range were not rendered.", clip);
            clipAll = true;
            return null;
        }
        if (!unit.IsIdentity)
        {
            // The verb count is checked before the path is copied, so no copy is made that the
            // budget could not pay for.
            if (path.Verbs.Length > _flattenBudget)
            {
                ReportOnce(SvgDiagnosticCode.LimitExceeded,
                    "Rendering work budget exhausted; remaining shapes were not rendered.", clip);
                clipAll = true;
                return null;
            }
            // The clip path is stored in concrete user units.
            var concrete = new PathBuilder { FillRule = path.FillRule };
            PathGeometry.AppendTransformed(concrete, path, in unit);
            path = concrete.ToPath();
        }
        // A clip is flattened once, at the CTM pushed by ApplyCommon.
        VectorPath? flattened = SpendFlattening(path, 1, clip);
        if (flattened is null)
        {
            clipAll = true;
        }
        return flattened;
    }

    /// <summary>
    /// Combines the shapes of a <c>clipPath</c>, including shapes
    /// referenced by <c>use</c> children, in the clip's user space, with
    /// the clip's own transform and clipPathUnits. Cached per viewport.
    /// </summary>
    private ClipTemplate ClipTemplateOf(SvgNode clip)
    {
        if (_clipCache.TryGetValue(clip, out ClipTemplate? cached)
            && cached.Viewport == _viewport)
        {
            return cached;
        }
        // Clip shapes inherit from the clip element's own document context, not from the element
        // being clipped.
        ComputedStyle clipStyle = OriginalStyle(clip);
        Matrix3x2 transform = Matrix3x2.Identity;
        string? transformAttr = clip.Attr("transform");
        if (transformAttr is not null
            && !SvgTransform.TryParse(transformAttr, out transform))
        {
            Report(SvgDiagnosticCode.InvalidValue,
                "Invalid transform on <clipPath> was ignored.", clip);
            transform = Matrix3x2.Identity;
        }
        bool boundingBox = string.Equals(clip.Attr("clipPathUnits")?.Trim(),
            "objectBoundingBox", StringComparison.Ordinal);
        if (clipStyle.ClipPath is not null)
        {
            // Nested clip references are not supported; ignore them.
            ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                "clip-path on <clipPath> is not supported and was ignored.", clip);
        }

        var builder = new PathBuilder();
        int shapes = 0;
        FillRule rule = FillRule.NonZero;
        bool evenOdd = false;
        foreach (SvgNode child in clip.Children)
        {
            // Every child charges one segment, even non-shapes, so very long child lists still end
            // at the limit.
            if (!Spend(1, child))
            {
                break;
            }
            SvgNode shapeNode = child;
            ComputedStyle shapeStyle = ComputedStyle.Compute(clipStyle, child, _viewport, null);
            Matrix3x2 local = Matrix3x2.Identity;
            if (child.Kind == SvgElementKind.Use)
            {
                string? id = SvgRef.FragmentId(child.Href);
                // A use inside a clip may reference only a basic shape directly, not a group.
                if (id is null || !_ids.TryGetValue(id, out SvgNode? target) || !IsShape(target.Kind))
                {
                    continue;
                }
                string? useTransform = child.Attr("transform");
                // An unparsable transform on a use, or on a shape here, is skipped without a
                // report.
                if (useTransform is not null
                    && SvgTransform.TryParse(useTransform, out Matrix3x2 m))
                {
                    local = m;
                }
                float ux = Length(child, "x", LengthAxis.X, 0, shapeStyle), uy = Length(child, "y", LengthAxis.Y, 0, shapeStyle);
                // Combined order: target transform, then the use's x/y, then the use's transform.
                local = Matrix3x2.CreateTranslation(ux, uy) * local;
                // A use with display none contributes nothing.
                if (shapeStyle.DisplayNone)
                {
                    continue;
                }
                // Presentation applies in the target's own context.
                shapeStyle = ComputedStyle.Compute(shapeStyle, target, _viewport, null);
                shapeNode = target;
            }
            else if (child.Kind == SvgElementKind.Image || child.Kind == SvgElementKind.Unsupported)
            {
                ReportOnce(SvgDiagnosticCode.UnsupportedElement,
                    $"<{child.Name}> inside <clipPath> is not supported and was ignored.", child);
                continue;
            }
            else if (!IsShape(child.Kind))
            {
                continue;
            }

            // Hidden or undisplayed shapes leave no contribution.
            if (shapeStyle.DisplayNone || !shapeStyle.Visible)
            {
                continue;
            }

            string? childLocal = shapeNode.Attr("transform");
            if (childLocal is not null
                && SvgTransform.TryParse(childLocal, out Matrix3x2 cm))
            {
                local = cm * local;
            }

            // Shares the geometry cache with rendered shapes, under the same viewport and
            // font-size key.
            GeometryEntry? g = Geometry(shapeNode, shapeStyle);
            if (g?.Path is null || g.Path.IsEmpty)
            {
                continue;
            }
            // Charged on every template rebuild, on top of the segment cost paid when the geometry
            // was built.
            if (!Spend(g.Path.Verbs.Length, shapeNode))
            {
                break;
            }
            PathGeometry.AppendTransformed(builder, g.Path, in local);
            if (shapeStyle.ClipRule == FillRule.EvenOdd)
            {
                evenOdd = true;
            }
            // With a single shape, that shape's clip-rule is used.
            rule = shapeStyle.ClipRule;
            shapes++;
        }

        if (shapes > 1)
        {
            if (evenOdd)
            {
                ReportOnce(SvgDiagnosticCode.UnsupportedFeature,
                    "clip-rule=evenodd with several clip shapes is approximated by a nonzero union.", clip);
            }
            // Several clip shapes combine by union; even-odd among them
            // is approximated by nonzero.
            rule = FillRule.NonZero;
        }
        builder.FillRule = rule;
        // No contributing shape leaves Path null, which clips the referencing element away
        // entirely.
        VectorPath? combined = shapes == 0 ? null : builder.ToPath();
        if (combined is not null && combined.IsEmpty)
        {
            combined = null;
        }
        // Templates are cached even when empty, so an empty clip is not rebuilt for the same
        // viewport.
        var template = new ClipTemplate(_viewport, combined, transform, boundingBox);
        _clipCache[clip] = template;
        return template;
    }

    /// <summary>
    /// One clip's combined shapes in its user space, the clip element's
    /// own transform and its clipPathUnits, cached per viewport because
    /// percentage lengths depend on it.
    /// </summary>
    private sealed class ClipTemplate
    {
        public readonly Size Viewport;
        public readonly VectorPath? Path;
        public readonly Matrix3x2 Transform;
        public readonly bool BoundingBoxUnits;
        public ClipTemplate(Size viewport, VectorPath? path, Matrix3x2 transform, bool boundingBoxUnits)
        {
            Viewport = viewport;
            Path = path;
            Transform = transform;
            BoundingBoxUnits = boundingBoxUnits;
        }
    }

    private static bool IsShape(SvgElementKind k)
    {
        return k is SvgElementKind.Rect or SvgElementKind.Circle or SvgElementKind.Ellipse
            or SvgElementKind.Line or SvgElementKind.Polyline or SvgElementKind.Polygon
            or SvgElementKind.Path;
    }

    private static RenderGroup MakeGroup(RenderNode[] children)
    {
        var group = new RenderGroup(children);
        Rect bounds = Rect.Empty;
        bool any = false;
        foreach (RenderNode c in children)
        {
            // LocalBBox ignores strokes and clips. It is the object bounding box that gradients
            // and clips use, while Bounds covers what is drawn.
            Rect cb = c.LocalBBox.TransformBounds(ref c.Transform);
            bounds = any
                ? Rect.FromLTRB(
                    MathF.Min(bounds.Left, cb.Left), MathF.Min(bounds.Top, cb.Top),
                    MathF.Max(bounds.Right, cb.Right), MathF.Max(bounds.Bottom, cb.Bottom))
                : cb;
            any = true;
        }
        group.LocalBBox = bounds;
        // Bounds is cached on the node. Any later change to Transform, Clip or ClipRect needs
        // another Finish.
        Finish(group);
        return group;
    }

    /// <summary>
    /// Sets the node's bounds in its parent's space: its geometry (with
    /// the stroke outset) or its children's bounds, intersected with its
    /// clips, then transformed.
    /// </summary>
    private static void Finish(RenderNode r)
    {
        Rect local;
        if (r is RenderShape sh)
        {
            local = sh.Path.Bounds;
            if (sh.StrokeStyle is { } st)
            {
                local = local.Inflate(st.Outset);
            }
        }
        else if (r is RenderImage image)
        {
            // The destination box is the image's geometry.
            local = image.Destination;
        }
        else if (r is RenderText text)
        {
            local = text.LocalBBox;
        }
        else
        {
            local = Rect.Empty;
            foreach (RenderNode c in ((RenderGroup)r).Children)
            {
                // Child bounds are already in this node's local space, since Finish maps each one
                // into its parent's space.
                local = local.Union(c.Bounds);
            }
        }
        if (r.ClipRect is { } cr)
        {
            local = local.Intersect(cr);
        }
        if (r.Clip is not null)
        {
            local = local.Intersect(r.Clip.Bounds);
        }
        // Bounds are in the parent's space. This runs again whenever the node's transform or clips
        // change.
        r.Bounds = local.TransformBounds(ref r.Transform);
    }

    private float Length(SvgNode n, string attr, LengthAxis axis, float fallback, ComputedStyle style,
        float? percentDefault = null)
    {
        string? v = n.Attr(attr);
        if (v is null)
        {
            // The percent default also replaces an invalid value; the plain fallback is used only
            // when there is no percent default.
            return percentDefault is float pd
                ? new SvgLength(pd, SvgUnit.Percent).Resolve(_viewport, axis, style.FontSize)
                : fallback;
        }
        if (SvgLength.TryParse(v, out SvgLength l))
        {
            return l.Resolve(_viewport, axis, style.FontSize);
        }
        if (!v.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // 'auto' falls back silently; everything else invalid falls
            // back after reporting.
            Report(SvgDiagnosticCode.InvalidValue,
                $"Invalid length '{Truncate(v)}' for '{attr}' was ignored.", n);
        }
        return percentDefault is float pd2
            ? new SvgLength(pd2, SvgUnit.Percent).Resolve(_viewport, axis, style.FontSize)
            : fallback;
    }

    private float? OptionalLength(SvgNode n, string attr, LengthAxis axis, ComputedStyle style)
    {
        string? v = n.Attr(attr);
        // "auto" counts as absent, without a report.
        if (v is null || v.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (SvgLength.TryParse(v, out SvgLength l))
        {
            return l.Resolve(_viewport, axis, style.FontSize);
        }
        Report(SvgDiagnosticCode.InvalidValue,
            $"Invalid length '{Truncate(v)}' for '{attr}' was ignored.", n);
        return null;
    }

    private float? OptionalNonNegative(SvgNode n, string attr, LengthAxis axis, ComputedStyle style)
    {
        float? v = OptionalLength(n, attr, axis, style);
        if (v is < 0)
        {
            Report(SvgDiagnosticCode.InvalidValue,
                $"Negative '{attr}' was ignored.", n);
            return null;
        }
        return v;
    }

    /// <summary>
    /// Parses a <c>viewBox</c> value: exactly four numbers, with
    /// non-negative width and height. A zero extent disables the element
    /// instead.
    /// </summary>
    internal static bool TryParseViewBox(string text, out Rect viewBox, out bool disable)
    {
        viewBox = Rect.Empty;
        disable = false;
        // Reading at most five numbers is enough to reject an over-long list without parsing all
        // of it.
        float[] numbers = SvgNumber.ParseList(text, out bool error, 5);
        if (error || numbers.Length != 4)
        {
            return false;
        }
        if (numbers[2] < 0 || numbers[3] < 0)
        {
            return false;
        }
        // Example: "0 0 100 0" disables rendering, while "0 0 100 -1" is invalid and is ignored.
        if (numbers[2] == 0 || numbers[3] == 0)
        {
            disable = true;
            return true;
        }
        viewBox = new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
        return viewBox.IsFinite;
    }

    private SvgPreserveAspectRatio ParseAspect(string? text, SvgNode n)
    {
        if (text is null)
        {
            return SvgPreserveAspectRatio.Default;
        }
        if (TryParseAspect(text, out SvgPreserveAspectRatio parsed))
        {
            return parsed;
        }
        Report(SvgDiagnosticCode.InvalidValue,
            $"Invalid preserveAspectRatio '{Truncate(text)}' was ignored.", n);
        return SvgPreserveAspectRatio.Default;
    }

    /// <summary>
    /// Parses <c>[defer] &lt;align&gt; [meet|slice]</c>. The optional defer
    /// keyword is accepted and ignored.
    /// </summary>
    internal static bool TryParseAspect(string text, out SvgPreserveAspectRatio result)
    {
        result = SvgPreserveAspectRatio.Default;
        // Commas count as separators too. Keywords are case-sensitive.
        string[] tokens = text.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
        int i = 0;
        if (tokens.Length > 0 && tokens[0] == "defer")
        {
            i++;
        }
        if (i >= tokens.Length)
        {
            return false;
        }
        SvgAlign? align = tokens[i++] switch
        {
            "none" => SvgAlign.None,
            "xMinYMin" => SvgAlign.XMinYMin,
            "xMidYMin" => SvgAlign.XMidYMin,
            "xMaxYMin" => SvgAlign.XMaxYMin,
            "xMinYMid" => SvgAlign.XMinYMid,
            "xMidYMid" => SvgAlign.XMidYMid,
            "xMaxYMid" => SvgAlign.XMaxYMid,
            "xMinYMax" => SvgAlign.XMinYMax,
            "xMidYMax" => SvgAlign.XMidYMax,
            "xMaxYMax" => SvgAlign.XMaxYMax,
            _ => (SvgAlign?)null,
        };
        if (align is null)
        {
            return false;
        }
        bool slice = false;
        if (i < tokens.Length)
        {
            if (tokens[i] == "slice")
            {
                slice = true;
            }
            else if (tokens[i] != "meet")
            {
                return false;
            }
            i++;
        }
        if (i != tokens.Length)
        {
            return false;
        }
        result = new SvgPreserveAspectRatio(align.Value, slice);
        return true;
    }

    private static string Truncate(string s)
    {
        // Values are cut to 40 characters so a very long attribute cannot flood the diagnostics.
        return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
    }

    private void Report(SvgDiagnosticCode code, string message, SvgNode n)
    {
        _diag.Add(code, message, n.Offset);
    }

    private void ReportOnce(SvgDiagnosticCode code, string message, SvgNode n)
    {
        // Deduplicated by message text alone: messages that embed a value report once per distinct
        // text, and only the first node's offset is recorded.
        if (_reported.Add(message))
        {
            _diag.Add(code, message, n.Offset);
        }
    }
}
