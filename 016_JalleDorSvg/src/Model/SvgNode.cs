using System;
using System.Collections.Generic;
using JalleDor.Svg.Xml;

namespace JalleDor.Svg.Model;

internal sealed class SvgNode
{
    /// <summary>
    /// Shared empty list for every leaf node. AddChild replaces it on the first child, so nothing
    /// may ever be added to it directly.
    /// </summary>
    private static readonly List<SvgNode> NoChildren = new List<SvgNode>(0);

    // Only built for long class lists; short ones are scanned directly.
    private readonly HashSet<string>? _classSet;

    public XmlElement Xml { get; }
    public SvgElementKind Kind { get; }
    public string Name => Xml.Name;
    public SvgNode? Parent { get; }
    public List<SvgNode> Children { get; private set; } = NoChildren;
    public int Index { get; }
    public int Offset => Xml.Offset;
    public string? Id { get; }
    public string[] Classes { get; }
    public DeclaredStyle? Style { get; set; }

    public SvgNode(XmlElement xml, SvgElementKind kind, SvgNode? parent, int index)
    {
        Xml = xml;
        Kind = kind;
        Parent = parent;
        Index = index;
        Id = xml.GetAttribute("id");
        var cls = xml.GetAttribute("class");
        Classes = string.IsNullOrEmpty(cls) ? Array.Empty<string>() : SplitClasses(cls);
        // Classes is already de-duplicated here, so the set holds exactly Classes.Length entries.
        if (Classes.Length > 8)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in Classes)
                set.Add(c);
            _classSet = set;
        }
    }

    public bool HasClass(string name)
        => _classSet is null ? Array.IndexOf(Classes, name) >= 0 : _classSet.Contains(name);

    public void AddChild(SvgNode child)
    {
        // This is a reference test, not a Count test: the shared empty list must be replaced,
        // never appended to.
        if (ReferenceEquals(Children, NoChildren))
            Children = new List<SvgNode>();
        Children.Add(child);
    }

    /// The (SVG-namespaced) attribute with the given name, if present.
    public string? Attr(string name) => Xml.GetAttribute(name);

    /// The element's <c>href</c> / <c>xlink:href</c>; the modern, unprefixed form wins.
    public string? Href
    {
        get
        {
            string? legacy = null;
            // Attribute order doesn't matter. An unprefixed href returns at once, and a prefixed
            // one is held back in case an unprefixed one follows.
            for (int i = 0; i < Xml.Attributes.Length; ++i)
            {
                var a = Xml.Attributes[i];
                if (a.Name != "href")
                    continue;
                if (a.Prefix is null)
                    return a.Value;
                // Only the first prefixed href is kept; later ones are ignored.
                legacy ??= a.Value;
            }

            return legacy;
        }
    }

    /// <summary>
    /// Null when the cascade declared no property on this node.
    /// </summary>
    public string? GetStyle(SvgProperty p) => Style?[p];

    private static string[] SplitClasses(string value)
    {
        // Runs of whitespace leave empty entries, which are dropped, so "a  b" gives [a, b].
        var parts = value.Split(
            new[] { ' ', '\t', '\r', '\n', '\f' },
            StringSplitOptions.RemoveEmptyEntries);
        // Duplicates are harmless to matching, but they turn a rule's cost into a DoS lever.
        if (parts.Length < 2)
            return parts;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<string>(parts.Length);
        for (int i = 0; i < parts.Length; ++i)
            if (seen.Add(parts[i]))
                unique.Add(parts[i]);
        // The input array is returned as is when nothing was dropped. Example: "a b a" gives [a,
        // b], keeping first-occurrence order.
        return unique.Count == parts.Length ? parts : unique.ToArray();
    }

    /// The element kinds this kit participates in; <c>Unknown</c> marks the rest.
    public static SvgElementKind KindOf(string name) => name switch
    {
        "svg" => SvgElementKind.Svg,
        "g" => SvgElementKind.G,
        "defs" => SvgElementKind.Defs,
        "symbol" => SvgElementKind.Symbol,
        "use" => SvgElementKind.Use,
        "a" => SvgElementKind.A,
        "switch" => SvgElementKind.Switch,
        "path" => SvgElementKind.Path,
        "rect" => SvgElementKind.Rect,
        "circle" => SvgElementKind.Circle,
        "ellipse" => SvgElementKind.Ellipse,
        "line" => SvgElementKind.Line,
        "polyline" => SvgElementKind.Polyline,
        "polygon" => SvgElementKind.Polygon,
        "linearGradient" => SvgElementKind.LinearGradient,
        "radialGradient" => SvgElementKind.RadialGradient,
        "stop" => SvgElementKind.Stop,
        "clipPath" => SvgElementKind.ClipPath,
        "marker" => SvgElementKind.Marker,
        "text" => SvgElementKind.Text,
        "tspan" => SvgElementKind.TSpan,
        "style" => SvgElementKind.Style,
        "desc" or "title" or "metadata" => SvgElementKind.Descriptive,
        "image" => SvgElementKind.Image,

        // Standardised (or well-established) SVG features this kit doesn't implement. Naming
        // them, rather than letting them fall through as "unknown", keeps a tree parse that
        // declines (for a <filter>, say) from reading as though the file itself were malformed.
        "mask" or "filter" or "pattern" or "font" or "font-face" or "glyph"
            or "textPath" or "foreignObject" or "script" or "animate" or "animateTransform"
            or "animateMotion" or "set" or "hatch" or "meshgradient" or "solidcolor" or "mesh"
            or "cursor" or "view"
            or "feBlend" or "feColorMatrix" or "feComposite"
            or "feDropShadow" or "feFlood" or "feGaussianBlur" or "feImage" or "feMerge"
            or "feMergeNode" or "feMorphology" or "feOffset" or "feTurbulence"
            => SvgElementKind.Unsupported,

        _ => SvgElementKind.Unknown,
    };
}
